using System;
using System.Collections.Generic;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Encapsulation of a DICOM Annotation I(0070, 0001), SOP Common Module (Structured Reporting Instances).
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// Gets or sets the Brush used to fill text display areas of the label
        /// </summary>
        public Brush Brush
        {
            set 
            {
                // Brushes are compared by reference, so a different Brush object with the same
                // colour still counts as a change.
                if (value != fillBrush)
                    Modify(() => fillBrush = value);
            }
            get { return fillBrush; }
        }


        /// <summary>
        /// Gets or sets the Brush used to draw the label text
        /// </summary>
        public Brush TextBrush
        {
            set 
            {
                if (value != textBrush)
                    Modify(() => textBrush = value);
            }
            get { return textBrush; }
        }

        /// <summary>
        /// Gets or sets the Pen used to draw the label
        /// </summary>
        public Pen Pen
        {
            // Unlike the other setters there is no equality check, so assigning the same Pen still
            // goes through Modify.
            set { Modify(() => pen = value); }
            get { return pen; }
        }

        /// <summary>
        /// Gets or sets the SelectPen used to draw the label when it is selected
        /// </summary>
        public Pen SelectPen
        {
            set 
            {
                if (value != selectPen)
                    Modify(() => selectPen = value);
            }
            get { return selectPen; }
        }


        /// <summary>
        /// Gets or sets the label's Font. Fonts are managed within the DicomLabel class as shared objects and callers should not dispose of the Font objects themselves
        /// </summary>
        public Font Font
        {
            set
            {
                // Fonts are shared objects kept by the class, so reassigning one only swaps the
                // reference and never disposes the old Font.
                if (value != m_Font)
                    Modify(() => m_Font = value);
            }
            get { return m_Font; }
        }

        #region Area stuff
        /// <summary>
        /// Get/set the order of the bounding area of the label (actually a grab handle area for interactive draggin of the label)
        /// </summary>
        public RectangleF Area
        {
            set
            {
                // The incoming value is checked, so a NaN area is refused before it is stored.
                if (float.IsNaN(value.Left))
                    throw new Exception("NAN");
                Refresh();
                if (value != m_Area)
                {
                    Modify(() => m_Area = value);
                }
            }
            get { return m_Area; }
        }
        void Refresh()
        {
        }
        /// <summary>
        /// Gets or sets the left order of the bounding area of the label (actually a grab handle area for interactive draggin of the label) 
        /// </summary>
        public float Left
        {
            set 
            {
                Refresh();
                // Edits the X field of the stored rectangle in place, so Width stays the same and
                // the right edge moves with it.
                if (value != m_Area.Left)
                    Modify(() => m_Area.X = value);
            }
            get {return m_Area.Left; }
        }

        /// <summary>
        /// Gets or sets the top order of the bounding area of the label (actually a grab handle area for interactive draggin of the label)
        /// </summary>
        public float Top
        {
            set 
            {
                Refresh();
                if (value != m_Area.Top)
                    Modify(() => m_Area.Y = value);
            }
            get { return m_Area.Top; }
        }

        /// <summary>
        /// Gets or sets the width of the bounding area of the label (actually a grab handle area for interactive draggin of the label)
        /// </summary>
        public float Width
        {
            set
            {
                Refresh();
                if (value != m_Area.Width)
                    Modify(() => m_Area.Width = value);
            }
            get { return m_Area.Width; }
        }

        /// <summary>
        /// Gets or sets the height of the bounding area of the label (actually a grab handle area for interactive draggin of the label)
        /// </summary>
        public float Height
        {
            set
            {
                Refresh();
                if (value != m_Area.Height)
                    Modify(() => m_Area.Height = value);
            }
            get { return m_Area.Height; }
        }
        #endregion

        /// <summary>
        /// Gets or sets the points of the label - points for the label are relative to the anchor position
        /// </summary>
        public PointF[] Points
        {
            set
            {
                Refresh();
                // This compares array references, not contents; changing elements of the array
                // already held and assigning it back counts as no change and skips Modify.
                if (value != m_Points)
                    Modify(() =>
                    {
                        m_Points = value;
                    });
            }
            get { return m_Points; }
        }

        /// <summary>
        /// Gets or sets the anchor point for the label
        /// </summary>
        public PointF Anchor
        {
            set
            {
                if (m_Anchor != value)
                    Modify(() =>
                    {

                        // we use the anchor to determine the x or y offset of the rectangle area
                        RectangleF area = Area;
                        // The area is shifted by the anchor's change, not placed at the new
                        // anchor: moving the anchor from (10,10) to (15,8) moves an area at
                        // X=40,Y=20 to X=45,Y=18, keeping the grab area in the same place relative
                        // to the anchor.
                        area.X += value.X - m_Anchor.X;
                        area.Y += value.Y - m_Anchor.Y;
                        // Goes through the Area setter, so a nested Modify call runs inside this
                        // one and the NaN check applies here too; the anchor is written only after
                        // this succeeds, so a throw leaves both area and anchor unchanged.
                        Area = area;
                        m_Anchor = value;
                    });

            }
            get { return m_Anchor; }
        }

        /// <summary>
        /// Gets or sets whether the label is selected for interactive modification
        /// </summary>
        public SelectMode SelectMode
        {
            set
            {
                if (m_SelectMode != value)
                    Modify(() => m_SelectMode = value);
            }
            get { return m_SelectMode; }
        }

        /// <summary>
        /// Runs once per type before first use, so the font list, Random and Align table are shared
        /// by every label.
        /// </summary>
        static DicomLabel()
        {
            m_ImportedLabelType = typeof(DicomLabel);
            rand = new Random();
            m_Fonts = new List<Font>();
            Align = new string[] { "LEFT", "CENTER", "RIGHT" };
        }
        /// <summary>
        /// Gets whether the transform between this label and the image is reversible. Used when reading back from the image. 
        /// </summary>
        public bool Reversible
        {
            set
            {
                if (m_reversible != value)
                    Modify(() => m_reversible = value);
            }
            get { return m_reversible; }
        }

    }

}

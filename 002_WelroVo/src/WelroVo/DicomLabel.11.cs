using System;
using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    /// <summary>
    /// Represents an annotation ("Label") that can be viewed in the Viewer.
    /// </summary>
    public partial class DicomLabel
    {
        /// <summary>
        /// Gets or sets the shadow of the label.
        /// </summary>
        public short Shadow
        {
            get 
            {
                return m_Shadow; 
            }
            set 
            {
                // Each setter compares before calling UpdateWith, so assigning the value a
                // property already holds changes nothing and skips the shared update.
                if (m_Shadow != value)
                {
                    // Every change goes through UpdateWith, which is handed the assignment as a
                    // delegate, so the shared update routine sees each change.
                    UpdateWith(() => m_Shadow = value);
                };
            }
        }

        /// <summary>
        /// Gets or sets the colour of the label's shadow.
        /// </summary>
        public Color ShadowColor
        {
            get 
            {
                return m_ShadowColor;
            }
            set 
            {
                // Color equality also compares the colour's name and kind, so a named colour and
                // the same ARGB value built with Color.FromArgb count as different and cause an
                // update.
                if (m_ShadowColor != value)
                {
                    UpdateWith(() => m_ShadowColor = value);
                }
            }
        }
       
        /// <summary>
        /// Represents the string format that specifies the parameters of the label text.
        /// </summary>
        public StringFormat StringFormat
        {
            get 
            {
                return stringFormat;
            }
            set 
            {
                // StringFormat is a reference type without overloaded equality, so this compares
                // references: a different instance with identical settings still counts as a
                // change.
                if (stringFormat != value)
                {
                    UpdateWith(() => stringFormat = value);
                }
            }
        }
       
        /// <summary>
        /// Gets or sets the mode to use when a label is anchored to an image.
        /// </summary>
        public WelroVo.Enums.ScaleMode AnchorScaleMode
        {
            get 
            {
                return m_AnchorScaleMode; 
            }
            set
            {
                if (m_AnchorScaleMode != value)
                {
                    UpdateWith(() => m_AnchorScaleMode = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the angle of the label.
        /// </summary>
        public float Angle
        {
            get 
            { 
                return m_Angle; 
            }
            set 
            {
                // Floats are compared exactly, so any difference at all in the angle, however
                // small, triggers an update.
                if (m_Angle != value)
                {
                    UpdateWith(() => m_Angle = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the type of the label.
        /// </summary>
        public WelroVo.Enums.LabelType LabelType
        {
            get 
            {
                return m_LabelType; 
            }
            set
            {
                if (m_LabelType != value)
                {
                    UpdateWith(() => m_LabelType = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the mode to use for scaling the label.
        /// </summary>
        public WelroVo.Enums.ScaleMode ScaleMode
        {
            get 
            {
                return m_ScaleMode; 
            }
            set 
            {
                if (m_ScaleMode != value)
                {
                    if (value == ScaleMode.Image3D)
                    {
                        // Setting Image3D always throws before anything is stored, so the label
                        // keeps its previous scale mode. The check runs only when the value
                        // differs, so assigning Image3D while it is already current does not
                        // throw.
                        throw new DicomException((DataElementCodec)null, 718);
                    }
                    UpdateWith(() => m_ScaleMode = value);
                }
            }
        }
       
        /// <summary>
        /// Gets or sets the margin between the label text and its outline.
        /// </summary>
        public int Margin
        {
            get 
            {
                return m_Margin; 
            }
            set 
            {
                if (m_Margin != value)
                {
                    UpdateWith(() => m_Margin = value);
                }
            }
        }
       
        /// <summary>
        /// Gets or sets a value that indicates whether to scale the font size based on the the relationship between image size and control size.
        /// </summary>
        public bool ScaleFontSize
        {
            get 
            {
                return m_ScaleFontSize; 
            }
            set 
            {
                if (m_ScaleFontSize != value)
                {
                    UpdateWith(() => m_ScaleFontSize = value);
                }
            }
        }
       
        /// <summary>
        /// Gets or sets a value that inicates whether to show the anchor (line and circle).
        /// </summary>
        public bool ShowAnchor
        {
            get 
            {
                return m_ShowAnchor; 
            }
            set 
            {
                if (m_ShowAnchor != value)
                {
                    UpdateWith(() => m_ShowAnchor = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets a value that indicates whether to show the outline (text box) of the label.
        /// </summary>
        public bool ShowTextBox
        {
            get 
            {
                return m_ShowTextBox;
            }
            set 
            {
                if (m_ShowTextBox != value)
                {
                    UpdateWith(() => m_ShowTextBox = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the text that is diplayed on the label.
        /// </summary>
        public string Text
        {
            get 
            {
                return m_Text; 
            }
            set 
            {
                // String equality compares content, so setting the same text again does not
                // trigger an update; null and the empty string count as different values.
                if (m_Text != value)
                {
                    UpdateWith(() => m_Text = value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the ruler options.
        /// </summary>
        public WelroVo.Enums.RulerOptions RulerOptions
        {
            get 
            {
                return m_RulerOptions;
            }
            set 
            {
                if (m_RulerOptions != value)
                {
                    UpdateWith(() => m_RulerOptions = value);
                }
            }
        }
        
        /// <summary>
        /// Callers that measure or draw the text can use this so that a null Text is treated as an
        /// empty string and never passed on as null.
        /// </summary>
        internal String NonNullText { get { return Text ?? ""; } }

        /// <summary>
        /// Gets or sets a value that indicates if the label is visible.
        /// </summary>
        public bool Visible
        {
            get 
            { 
                return m_Visible; 
            }
            set 
            {
                if (m_Visible != value)
                {
                    UpdateWith(() => m_Visible = value);
                }
            }
        }
        
        /// <summary>
        /// Gets or sets the font.
        /// </summary>
        public Font Font
        {
            get 
            {
                return m_Font; 
            }
            set 
            {
                // Font is compared with the != operator on the two references, so a new Font
                // object built with the same settings still goes through UpdateWith.
                if (m_Font != value)
                {
                    UpdateWith(() => m_Font = value);
                }
            }
        }
        
        /// <summary>
        /// Gets the brush to use when drawing the label.
        /// </summary>
        public Brush Brush
        {
            get 
            {
                return brush;
            }
            set 
            {
                // Brushes are compared by reference, so changing a property on the brush already
                // assigned does not pass through this setter or UpdateWith.
                if (brush != value)
                {
                    UpdateWith(() => brush = value);
                }
            }
        }
        
        /// <summary>
        /// Gets the brush to use when drawing the text of the label.
        /// </summary>
        public Brush TextBrush
        {
            get 
            {
                return textBrush; 
            }
            set 
            {
                // Like Brush, only assigning a different TextBrush instance goes through
                // UpdateWith; changes made to the current brush object bypass it.
                if (textBrush != value)
                {
                    UpdateWith(() => textBrush = value);
                }
            }
        }
        
        /// <summary>
        /// Gets the system pen that is used for drawing the label.
        /// </summary>
        public Pen Pen
        {
            get 
            {
                return pen;
            }
            set
            {
                // Unlike the other setters, this has no equality check, so assigning the same pen
                // still goes through UpdateWith every time.
                UpdateWith(delegate
                {
                    pen = value;
                });
            }
        }
        
        /// <summary>
        /// Gets the system pen that is used for drawing a selected label.
        /// </summary>
        public Pen SelectPen
        {
            get 
            {
                return selectPen;
            }
            set 
            {
                // Pens are compared by reference, so changing the current SelectPen object
                // directly does not pass through this setter or UpdateWith.
                if (selectPen != value)
                {
                    UpdateWith(() => selectPen = value);
                }
            }
        }
    }
}

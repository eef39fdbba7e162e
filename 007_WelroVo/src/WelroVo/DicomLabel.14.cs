using System.Drawing;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomLabel
    {
        /// <summary>
        /// Gets or sets the shadow distance. Use zero for no shadow, 1 for 1 pixel and so on.
        /// </summary>
        public short Shadow
        {
            get
            {
                return m_Shadow;
            }
            set
            {
                // Each setter skips BatchUpdate when the value is unchanged, so assigning the same
                // value does not start an update.
                if (m_Shadow != value)
                    BatchUpdate(() =>
                        m_Shadow = value);
            }
        }

        /// <summary>
        /// Gets or sets the color for shadowing the text if Shadow is greater than 0.
        /// </summary>
        public Color ShadowColor
        {
            get
            {
                return m_ShadowColor;
            }
            set
            {
                if (m_ShadowColor != value)
                    BatchUpdate(() =>
                        m_ShadowColor = value);
            }
        }

        /// <summary>
        /// StringFormat defines no equality operator, so this compares references. Changing the
        /// current instance in place does not go through BatchUpdate.
        /// </summary>
        public StringFormat StringFormat
        {
            get
            {
                return formatCache;
            }
            set
            {
                if (formatCache != value)
                    BatchUpdate(() =>
                        formatCache = value);
            }
        }

        /// <summary>
        /// Gets or sets the scaling mode for the anchor.
        /// </summary>
        public ScaleMode AnchorScaleMode
        {
            get
            {
                return m_AnchorScaleMode;
            }
            set
            {
                if (m_AnchorScaleMode != value)
                    BatchUpdate(() =>
                        m_AnchorScaleMode = value);
            }
        }

        /// <summary>
        /// Gets or sets the text angle.
        /// </summary>
        public float Angle
        {
            get
            {
                return m_Angle;
            }
            set
            {
                // Float comparison with != means assigning NaN always counts as a change, because
                // NaN never equals itself.
                if (m_Angle != value)
                    BatchUpdate(() =>
                        m_Angle = value);
            }
        }

        /// <summary>
        /// Gets or sets how the label behaves when its anchor moves.
        /// </summary>
        public LabelType LabelType
        {
            get
            {
                return m_LabelType;
            }
            set
            {
                if (m_LabelType != value)
                    BatchUpdate(() =>
                        m_LabelType = value);
            }
        }

        /// <summary>
        /// Gets or sets the scaling mode of the label.
        /// </summary>
        public ScaleMode ScaleMode
        {
            get
            {
                return m_ScaleMode;
            }
            set
            {
                if (m_ScaleMode != value)
                {
                    // Image3D is rejected before any batched update starts, so a failed assignment
                    // leaves the current scale mode unchanged. The check only runs when the value
                    // differs, so assigning the current value never throws.
                    if (value == ScaleMode.Image3D)
                        throw new DicomException((ErrorCode)null, 718);
                    BatchUpdate(() =>
                        m_ScaleMode = value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the margin distance.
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
                    BatchUpdate(() =>
                        m_Margin = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the font size should be automatically scaled when the image is zoomed.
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
                    BatchUpdate(() =>
                        m_ScaleFontSize = value);
            }
        }

        /// <summary>
        /// Gets or sets whether the anchor should be shown.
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
                    BatchUpdate(() =>
                        m_ShowAnchor = value);
            }
        }

        /// <summary>
        /// Determines whether the label should be shown with a background.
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
                    BatchUpdate(() =>
                        m_ShowTextBox = value);
            }
        }

        /// <summary>
        /// The text to be shown.
        /// </summary>
        public string Text
        {
            get
            {
                return m_Text;
            }
            set
            {
                // Strings compare by value, so null and an empty string count as different and
                // switching between them starts an update.
                if (m_Text != value)
                    BatchUpdate(() =>
                        m_Text = value);

            }
        }

        /// <summary>
        /// Gets or sets the ruler options of the label.
        /// </summary>
        public RulerOptions RulerOptions
        {
            get
            {
                return m_RulerOptions;
            }
            set
            {
                if (m_RulerOptions != value)
                    BatchUpdate(() =>
                        m_RulerOptions = value);
            }
        }

        internal string NonNullText
        {
            get
            {
                // Gives drawing and measuring code a string that is never null.
                return Text ?? "";
            }
        }

        /// <summary>
        /// Gets or sets whether the label is visible.
        /// </summary>
        public bool Visible
        {
            get { return m_Visible; }
            set
            {
                if (m_Visible != value)
                    BatchUpdate(() =>
                        m_Visible = value);
            }
        }

        /// <summary>
        /// Gets or sets the font used to display the label.
        /// </summary>
        public Font Font
        {
            get { return m_Font; }
            set
            {
                // Font defines no equality operator, so this compares references. An equal font in
                // a new instance still starts an update.
                if (m_Font != value)
                    BatchUpdate(() =>
                        m_Font = value);
            }
        }

        /// <summary>
        /// This brush is stored as the label's background brush. It is separate from the text
        /// brush.
        /// </summary>
        public Brush Brush
        {
            get { return backgroundBrush; }
            set
            {
                if (backgroundBrush != value)
                    BatchUpdate(() =>
                        backgroundBrush = value);
            }
        }

        /// <summary>
        /// The text brush has its own backing field, so it can differ from the background Brush.
        /// </summary>
        public Brush TextBrush
        {
            get { return backgroundBrush2; }
            set
            {
                if (backgroundBrush2 != value)
                    BatchUpdate(() =>
                        backgroundBrush2 = value);
            }
        }

        private string ResolveUnits(DicomImage image, DicomViewer viewer, int index)
        {
            float pixelWidth;
            float pixelHeight;
            string pixelPlotter;

            // For Image3D the units are always millimetres, and neither the image nor the viewer
            // is used, so both may be null on this path.
            if (ScaleMode == ScaleMode.Image3D)
                return "mm";

            // The area is taken from the viewer before the image fallback, so the viewer must be
            // non-null on every other path, even when an image is passed in.
            Rectangle area = GetAreaRectangle(viewer, index);
            // A null image means the image shown at this viewer index is used.
            if (image == null)
                image = viewer.Images[index];

            // Only the units string is returned. The pixel width and height this call also gives
            // back are not used here.
            image.DataSet.GetPixelSize(out pixelWidth, out pixelHeight, out pixelPlotter,
                                       (RectangleF)area, image.Frame);
            return pixelPlotter;
        }
    }
}

/*
 * Copies four layout settings of a System.Drawing StringFormat into readonly fields at
 * construction and builds an equivalent StringFormat from them on each read of the StringFormat
 * property, so the settings can be serialized through this class.
 */
namespace WelroVo
{
    using System;
    using System.Security.Permissions;
    using System.Drawing;

    /// <summary>A serialization class for StringFormat.</summary>
    [Serializable]
    internal class StringFormatSerialization
    {
        private readonly StringAlignment Alignment;
        private readonly StringFormatFlags FormatFlags;
        private readonly StringAlignment LineAlignment;
        private readonly StringTrimming Trimming;

        public StringFormatSerialization(StringFormat format)
        {
            this.Alignment = format.Alignment;
            this.FormatFlags = format.FormatFlags;
            this.LineAlignment = format.LineAlignment;
            this.Trimming = format.Trimming;
        }

        /// <summary>Gets the <see cref="StringFormat"/>.</summary>
        public StringFormat StringFormat
        {
            get
            {
                // Each read creates a new StringFormat that the caller owns and should dispose;
                // settings other than these four keep their StringFormat defaults.
                return new StringFormat()
                {
                    Alignment = this.Alignment,
                    FormatFlags = this.FormatFlags,
                    LineAlignment = this.LineAlignment,
                    Trimming = this.Trimming
                };
            }
        }
    }
}

/*
 * Serializable snapshot of a StringFormat's alignment, flags, line alignment and trimming. The
 * snapshot is taken at construction, and each read of StringFormat builds a new object from these
 * four values, so no other settings of the source format are carried over.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    [Serializable]
    internal class StringFormatSerialization
    {
        public StringFormatSerialization(StringFormat format)
        {
            this.Alignment = format.Alignment;
            this.FormatFlags = format.FormatFlags;
            this.LineAlignment = format.LineAlignment;
            this.Trimming = format.Trimming;
        }

        public StringFormat StringFormat
        {
            get
            {
                return new StringFormat
                {
                    Alignment = this.Alignment,
                    FormatFlags = this.FormatFlags,
                    LineAlignment = this.LineAlignment,
                    Trimming = this.Trimming
                };
            }
        }

        private readonly StringAlignment Alignment;

        private readonly StringFormatFlags FormatFlags;

        private readonly StringAlignment LineAlignment;

        private readonly StringTrimming Trimming;
    }
}

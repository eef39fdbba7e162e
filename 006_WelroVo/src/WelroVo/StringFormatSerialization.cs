/*
 * Saves the alignment, flags, line alignment and trimming of a StringFormat in a serializable
 * object, and rebuilds an equivalent StringFormat from those four values on request.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    [Serializable]
    internal class StringFormatSerialization
    {
        private readonly StringAlignment Alignment;
        private readonly StringFormatFlags FormatFlags;
        private readonly StringAlignment LineAlignment;
        private readonly StringTrimming Trimming;

        /// <summary>
        /// Only these four settings are copied, so tab stops and hotkey prefix are lost; a null
        /// argument throws on the first read.
        /// </summary>
        public StringFormatSerialization(StringFormat stringFormat)
        {
            this.Alignment = stringFormat.Alignment;
            this.FormatFlags = stringFormat.FormatFlags;
            this.LineAlignment = stringFormat.LineAlignment;
            this.Trimming = stringFormat.Trimming;
        }

        public StringFormat StringFormat
        {
            get
            {
                // Each read builds a fresh instance, so two reads never share one object and the
                // caller owns and disposes each.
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

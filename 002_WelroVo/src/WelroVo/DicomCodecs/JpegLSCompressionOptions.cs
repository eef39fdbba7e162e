/*
 * Holds four adjustable settings as a plain mutable object that callers can copy through
 * ICloneable: three integer thresholds and a byte-sized Near value.
 */
using System;

namespace WelroVo.DicomCodecs
{
    public class JpegLSCompressionOptions : ICloneable
    {
        /// <summary>
        /// All four fields start at zero, and the setters store any value without checking it, so
        /// Near is held within 0 to 255 only by its byte type.
        /// </summary>
        int threshold1;
        int threshold2;
        int threshold3;
        byte near;

        public int Threshold1
        {
            get
            {
                return this.threshold1;
            }
            set
            {
                this.threshold1 = value;
            }
        }

        public int Threshold2
        {
            get
            {
                return this.threshold2;
            }
            set
            {
                this.threshold2 = value;
            }
        }

        public int Threshold3
        {
            get
            {
                return this.threshold3;
            }
            set
            {
                this.threshold3 = value;
            }
        }

        public byte Near
        {
            get
            {
                return this.near;
            }
            set
            {
                this.near = value;
            }
        }

        #region ICloneable Members

        /// <summary>
        /// MemberwiseClone copies every field, and all four are value types, so the copy shares
        /// nothing with its source and later edits to one never show in the other.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        #endregion
    }
}

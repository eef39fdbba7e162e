/*
 * Stores a pen's color and width in serializable fields and builds a new pen from them whenever
 * Pen is read.
 */
using System;
using System.Drawing;
using System.CodeDom.Compiler;
using System.Drawing.Imaging;
using System.Web;
using System.Diagnostics.CodeAnalysis;


namespace WelroVo
{
    [Serializable]
    internal class PenSerialization
    {
        private readonly Color Color;
        private readonly float Width;

        public PenSerialization(Pen pen)
        {
            Color = pen.Color;
            Width = pen.Width;
        }

        /// <summary>
        /// Each read returns a separate Pen, which the caller owns and disposes.
        /// </summary>
        public Pen Pen { get { return new Pen(Color, Width); } }
    }
}

/*
 * Copies a pen's color and width into plain fields so they can be serialized, then rebuilds a pen
 * from them when read.
 */
#region Using directives
using System;
using System.Drawing;
#endregion
namespace WelroVo
{
	[Serializable]
	internal class PenSerialization
	{
		Color Color;
		float Width;
		public PenSerialization(Pen pen)
		{
			this.Color = pen.Color;
			this.Width = pen.Width;
		}
		public Pen Pen
		{
			get
			{
				// Each read creates a new Pen from only the stored color and width.
				return new Pen(Color, Width);
			}
		}
	}
}

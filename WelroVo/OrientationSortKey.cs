/*
 * Orders direction labels by absolute distance, largest first; each label is picked from
 * DicomGlobal.DirectionStrings by index and by the sign of a value.
 */
using WelroVo;
using System;
using System.Drawing;
using System.Drawing.Drawing2D;

internal class OrientationSortKey : IComparable
{
	internal string DirectionLabel;

	internal double Distance;

	internal OrientationSortKey(DicomAttribute attribute, int index, Matrix matrix)
	{
		SizeF size = new SizeF(DicomHelpers.ParseFloatInvariant(attribute.GetValueAt(index + 1)), DicomHelpers.ParseFloatInvariant(attribute.GetValueAt(index + 4)));
		size = MatrixExtensions.TransformSize(matrix, size);
		float width = size.Width;
		// Each index owns two entries: index 1 with a positive width picks entry 3, and otherwise
		// entry 2.
		DirectionLabel = DicomGlobal.DirectionStrings[index * 2 + ((width > 0f) ? 1 : 0)];
		Distance = Math.Abs(width);
	}

	internal OrientationSortKey(double value, int index)
	{
		DirectionLabel = DicomGlobal.DirectionStrings[index * 2 + ((value > 0.0) ? 1 : 0)];
		Distance = Math.Abs(value);
	}

	public int CompareTo(object obj)
	{
		double own = Math.Abs(Distance);
		// Comparing a 0.5 key to a 0.8 key gives (0.8 - 0.5) * 100000 = 30000, so 0.5 sorts later;
		// gaps under 0.00001 truncate to 0 and count as equal.
		return (int)((Math.Abs(((OrientationSortKey)obj).Distance) - own) * 100000.0);
	}
}

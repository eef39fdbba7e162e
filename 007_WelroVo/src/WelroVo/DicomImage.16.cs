/*
 * Builds the text for an image edge or corner label. FRAME and ZOOM return the frame number and
 * the zoom factor of A_2. LEFT, BOTTOM, RIGHT and TOP turn a screen direction into patient
 * direction letters. When screen points can be mapped to world space, the letters come from the
 * world-space direction vector. Otherwise they come from the PatientOrientation attribute, with
 * each code flipped when the edge points the opposite way.
 */
#pragma warning disable IDE1006
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using WelroVo.Enums;

namespace WelroVo;

/// <summary>
/// A class to read and manipulate DICOM image data.
/// </summary>

public partial class DicomImage : IDisposable {
	internal string GetOrientationText (string A_0, ScaleMode A_1, Matrix A_2, Size A_3) {
	// Matching ignores case; any other name returns an empty string.
	A_0 = A_0.ToUpper();
	if (A_0 == "FRAME") {
		return Frame.ToString();
	}
	if (A_0 == "ZOOM") {
		return InvariantFormatExtensions.ToInvariantString(DicomGlobal.Zoom(A_2), "");
	}
	// With the default of 1 degree, limit is tan(1°) ≈ 0.0175, so smaller components are dropped
	// as noise.
	var limit = Math.Tan(DicomGlobal.GetRegWord("AngleThreshold", 1) * Math.PI / 180);
	Matrix m;
	// Each matrix turns screen vector (1,0) toward its edge: LEFT gives (-1,0), BOTTOM (0,1),
	// RIGHT (1,0), TOP (0,-1).
	if (A_0 == "LEFT") {
		m = new Matrix(-1, 0, 0, 1, 0, 0);
	} else if (A_0 == "BOTTOM") {
		m = new Matrix(0, 1, -1, 0, 0, 0);
	} else if (A_0 == "RIGHT") {
		m = new Matrix(1, 0, 0, 1, 0, 0);
	} else if (A_0 == "TOP") {
		m = new Matrix(0, -1, 1, 0, 0, 0);
	} else {
		return "";
	}
	// Only in this mode does the image matrix A_2 also rotate the probe direction.
	if (A_1 == ScaleMode.doLabelScaleImage) {
		m.Multiply(A_2, MatrixOrder.Append);
	}

	// This call only checks whether a world mapping exists; null sends the code to the attribute
	// fallback.
	var destination = ScreenToWorld(new PointF(1, 1), A_3);
	if (destination.HasValue) {
		destination = ScreenToWorld(MatrixExtensions.TransformVector(m, new PointF(1, 0)), A_3);
		var x = destination.Value;
		// Subtracting the world origin turns the mapped point into a direction vector.
		destination = ScreenToWorld(PointF.Empty, A_3);
		var point = x - destination.Value;
		point.Normalize();

		var vectors = new AxisComponent[3];
		vectors[0] = new AxisComponent(point.X, 0);
		vectors[1] = new AxisComponent(point.Y, 1);
		vectors[2] = new AxisComponent(point.Z, 2);
		Array.Sort(vectors);

		var orientation = "";
		var axis = 0;
		while (axis <= 2) {
			// An oblique direction passes the limit on several axes and yields several letters.
			if (Math.Abs(vectors[axis].Value) > limit)
				orientation += vectors[axis].Orientation;
			axis += 1;
		}
		return orientation;
	}

	var orientationCode = DataSet.CopyOrDefault(Keyword.PatientOrientation);
	if (!orientationCode.ExistsWithValue) return "";
	// The inverse of A_2 takes the screen direction back into image pixel axes.
	m.Multiply(MatrixExtensions.GetGdiInverse(A_2), MatrixOrder.Append);
	var imageDirSize = MatrixExtensions.TransformSize(m, new SizeF(1, 0));
	int index;
	int direction;
	// The larger component picks the row or column value; a negative sign sets direction to 1.
	if (Math.Abs(imageDirSize.Width) > Math.Abs(imageDirSize.Height)) {
		index = 1;
		direction = imageDirSize.Width < 0f ? 1 : 0;
	} else {
		index = 2;
		direction = imageDirSize.Height < 0f ? 1 : 0;
	}
	var orientationDirection = orientationCode.GetValueAt(index);
	var str2 = "";
	// Codes not listed below are skipped.
	foreach (var str3 in SplitByPrefixes(orientationDirection)) {
		switch (str3) {
			case "R":
				// XOR with 1 swaps each even/odd table pair. With LEFT and identity A_2, the width
				// is -1 and direction is 1, so "R" reads entry 1.
				str2 += DicomGlobal.DirectionStrings[0 ^ direction];
				break;
			case "L":
				str2 += DicomGlobal.DirectionStrings[1 ^ direction];
				break;
			case "A":
				str2 += DicomGlobal.DirectionStrings[2 ^ direction];
				break;
			case "P":
				str2 += DicomGlobal.DirectionStrings[3 ^ direction];
				break;
			case "F":
				str2 += DicomGlobal.DirectionStrings[4 ^ direction];
				break;
			case "H":
				str2 += DicomGlobal.DirectionStrings[5 ^ direction];
				break;
			case "LE":
				str2 += DicomGlobal.QuadrupedDirectionStrings[0 ^ direction];
				break;
			case "RT":
				str2 += DicomGlobal.QuadrupedDirectionStrings[1 ^ direction];
				break;
			case "PR":
				str2 += DicomGlobal.QuadrupedDirectionStrings[2 ^ direction];
				break;
			case "DI":
				str2 += DicomGlobal.QuadrupedDirectionStrings[3 ^ direction];
				break;
			case "PA":
				str2 += DicomGlobal.QuadrupedDirectionStrings[4 ^ direction];
				break;
			case "PL":
				str2 += DicomGlobal.QuadrupedDirectionStrings[5 ^ direction];
				break;
			case "CR":
				str2 += DicomGlobal.QuadrupedDirectionStrings[6 ^ direction];
				break;
			case "CD":
				str2 += DicomGlobal.QuadrupedDirectionStrings[7 ^ direction];
				break;
			case "DD":
				str2 += DicomGlobal.QuadrupedDirectionStrings[8 ^ direction];
				break;
			case "VV":
				str2 += DicomGlobal.QuadrupedDirectionStrings[9 ^ direction];
				break;
			case "RR":
				str2 += DicomGlobal.QuadrupedDirectionStrings[10 ^ direction];
				break;
			case "MM":
				str2 += DicomGlobal.QuadrupedDirectionStrings[12 ^ direction];
				break;
			case "LL":
				str2 += DicomGlobal.QuadrupedDirectionStrings[13 ^ direction];
				break;
		}
	}
	return str2;
}
}

#pragma warning restore IDE1006

/*
 * Static helpers for drawing geometry, image formats, pixel buffers and DICOM identifier strings.
 * Matrix helpers re-anchor translations and map points in place. Conversion helpers turn float
 * geometry into integer geometry by truncation. Buffer helpers allocate typed arrays or reorder
 * colour channels in place. None of the helpers share state, and they can be called in any order.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using WelroVo;

internal static partial class DicomUtilities {
    /// <summary>
    /// Each matrix is cloned, so the inputs are never changed. Its own translation is subtracted
    /// and then Offset is appended, so only the linear part survives. For example, a clone with
    /// offset (10,5) and Offset (3,4) ends with offset (3,4).
    /// </summary>
    static internal Matrix[] OffsetMatrices(Matrix[] Matrices, PointF Offset) {
			Matrix[] aM = new Matrix[Matrices.Length];
			for(int i = 0; i < Matrices.Length; i++) {
				aM[i] = Matrices[i].Clone();
				aM[i].Translate(-aM[i].OffsetX, -aM[i].OffsetY, MatrixOrder.Append);
				aM[i].Translate(Offset.X, Offset.Y, MatrixOrder.Append);
			}
			return aM;
    }

    static internal ImageFormat GetImageFormat(string Extension) {
      // The extension is matched case-insensitively and without a leading dot. Any value not
      // listed throws DicomException 554.
      switch(Extension.ToLower()) {
        case "bmp": return ImageFormat.Bmp;
        case "icon": return ImageFormat.Icon;
        case "exif": return ImageFormat.Exif;
        case "gif": return ImageFormat.Gif;
        case "jpg":
        case "jpeg": return ImageFormat.Jpeg;
        case "png": return ImageFormat.Png;
        case "tif":
        case "tiff": return ImageFormat.Tiff;
        case "emf": return ImageFormat.Emf;
        case "wmf": return ImageFormat.Wmf;
        default: throw new DicomException(554, Extension);
      }
    }

    static internal byte[] CreateByteArray(long Length) {
			return new byte[Length];
    }

    static internal short[] CreateShortArray(long Length) {
      return new short[Length];
    }

    static internal ushort[] CreateUShortArray(long Length) {
      return new ushort[Length];
    }

    static internal float[] CreateFloatArray(long Length) {
      return new float[Length];
    }

    static internal uint[] CreateUIntArray(long Length) {
      return new uint[Length];
    }

    static internal int[] CreateIntArray(long Length) {
      return new int[Length];
    }

    static internal T[] CreateArray<T>(long Length) {
      return new T[Length];
    }

    static internal string NormalizeNumericString(string Input) {
			// Every character that is not a digit or a dot becomes "1", so "1.2a" becomes "1.21".
			Input = Regex.Replace(Input, @"[^0-9.]", "1");
      // more than 1 consecutive '.' is illegal so reduce any strings of dots to
      // a single dot
      Input = Regex.Replace(Input, @"\.+", ".");
      // don't allow parts to start with 0
      Input = Regex.Replace(Input, @"\.0+([^\.])", ".$1");
      // Characters are trimmed from the end one at a time until the string matches UidPattern and
      // has at most 64 characters.
      while(!DicomAttribute.UidPattern.IsMatch(Input) || Input.Length > 64) {
        Input = Input.Substring(0, Input.Length - 1);
      }
      return Input;
    }

    static internal int MinutesSince2000() {
      // This uses local time, and the cast truncates partial minutes.
      TimeSpan ts = DateTime.Now.Subtract(new DateTime(2000, 1, 1));
      return (int)ts.TotalMinutes;
    }

    static internal RSACryptoServiceProvider CreateRsaProvider() {
      return new RSACryptoServiceProvider();
    }

		static internal void TransformPoints(Matrix Matrix, PointF[] Points) {
			float[] e = Matrix.Elements;

			for(int i = 0; i < Points.Length; i++) {
				PointF pt = Points[i];

				// Elements holds m11, m12, m21, m22, dx and dy in that order. For example, a pure
				// translation of (5,2) maps (1,1) to (6,3). The array is overwritten in place.
				float xTransformed = (pt.X * e[0] + pt.Y * e[2]) + e[4];
				float yTransformed = (pt.X * e[1] + pt.Y * e[3]) + e[5];

				Points[i].X = xTransformed;
				Points[i].Y = yTransformed;
			}
    }

    static internal void SwapChannelOrder(byte[] bytes, int bytesPerChannel, int length) {
      // With one byte per channel, bytes 0 and 2 of each 3-byte pixel are swapped. Otherwise the
      // 2-byte channels at offsets 0 and 4 of each 6-byte pixel are swapped. Trailing bytes that
      // do not fill a whole pixel are left untouched.
      if(bytesPerChannel == 1) {
        for(int i = 0; i < length - 2 ; i+=3) {
          byte temp = bytes[i+2];
          bytes[i+2] = bytes[i];
          bytes[i] = temp;
        }
      } else {
        for(int i = 0; i < length - 5 ; i+=6) {
          byte temp0 = bytes[i+4];
          byte temp1 = bytes[i+5];
          bytes[i+4] = bytes[i];
          bytes[i+5] = bytes[i+1];
          bytes[i] = temp0;
          bytes[i+1] = temp1;
        }
      }
    }

    static public PointF[] ToCorners(this RectangleF rect) {
      // The corners are returned in the order top-left, top-right, bottom-right, bottom-left.
      return new PointF[] { rect.Location, 
                            new PointF(rect.Right, rect.Top), 
                            new PointF(rect.Right, rect.Bottom), 
                            new PointF(rect.Left, rect.Bottom)};
    }

    static public Point GetBottomRight(this Rectangle rect) {
      return new Point(rect.Right, rect.Bottom);
    }

    static public PointF GetBottomRightF(this RectangleF rect) {
      return new PointF(rect.Right, rect.Bottom);
    }

		static public byte ClampToByte(int value) {
			// For example, 300 gives 255, -4 gives 0 and 128 is unchanged.
			if(value > 255) {
				return 255;
			} else if(value < 0) {
				return 0;
			} else {
				return (byte)value;
			}
		}

    static public DicomUid NormalizeSopClass(DicomUid uid) {
      // Any UID whose value begins with the GeneralPurposeWorklist value is replaced by a new UID
      // holding exactly that value.
      if(DicomUid.GetValue(uid).StartsWith((string)DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist)) {
        return DicomUid.Create(DicomUIDs.MetaSOPClasses.GeneralPurposeWorklist.Value);
      }
      return uid;
    }

    static public Font CloneFont(Font font) {
      return new Font(font.Name, font.Size, font.Style);
    }

    static public Point ToPoint(PointF point) {
      // The casts truncate toward zero, so -1.7 becomes -1 and 2.9 becomes 2.
      return new Point((int)point.X, (int)point.Y);
    }

    static public Size ToSize(SizeF size) {
      return new Size((int)size.Width, (int)size.Height);
    }

    static public Rectangle ToRectangle(this RectangleF rectF) {
      return new Rectangle((int)rectF.X, (int)rectF.Y, (int)rectF.Width, (int)rectF.Height);
    }

    static public float RoundTo(float num, int percision) {
      // Math.Round uses banker's rounding by default, so 2.5 rounded to 0 digits gives 2.
      return (float)Math.Round(num, percision);
    }
}

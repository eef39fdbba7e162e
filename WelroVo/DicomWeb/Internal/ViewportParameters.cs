/*
 * Holds a target viewport width and height plus an optional source rectangle (x, y, width,
 * height), all nullable. FromQueryString splits a comma-separated string by position into these
 * six values and passes them to the constructor. Any missing or non-integer piece becomes null.
 */
using System;

namespace WelroVo.DicomWeb.Internal
{
	public class ViewportParameters
	{
		int? mViewportWidth;
		int? mViewportHeight;
		int? mSourceX;
		int? mSourceY;
		int? mSourceWidth;
		int? mSourceHeight;

		public int? ViewportWidth { get => mViewportWidth; set => mViewportWidth = value; }
		public int? ViewportHeight { get => mViewportHeight; set => mViewportHeight = value; }
		public int? SourceX { get => mSourceX; set => mSourceX = value; }
		public int? SourceY { get => mSourceY; set => mSourceY = value; }
		public int? SourceWidth { get => mSourceWidth; set => mSourceWidth = value; }
		public int? SourceHeight { get => mSourceHeight; set => mSourceHeight = value; }

		public ViewportParameters(
		  int? vw
		, int? vh
		, int? sx = null
		, int? sy = null
		, int? sw = null
		, int? sh = null
		)
		{
			// Mandatory
			ViewportWidth = vw;
			ViewportHeight = vh;

			// Optional
			SourceX = sx;
			SourceY = sy;
			SourceWidth = sw;
			SourceHeight = sh;
		}

		public static ViewportParameters FromQueryString(string viewportParam)
		{
			// Null, empty or whitespace input gives all six values null instead of throwing.
			if (string.IsNullOrWhiteSpace(viewportParam))
				return new ViewportParameters(null, null, null, null, null, null);

			var values = viewportParam.Split(',');
			// Each position is parsed on its own, so a bad piece only nulls its own slot. For
			// example, "512,abc,0,0" gives width 512, height null, source x and y 0, and source
			// width and height null. Entries past the sixth are ignored.
			var vw = values.Length < 1 || !int.TryParse(values[0], out var vw_) ? (int?)null : vw_;
			var vh = values.Length < 2 || !int.TryParse(values[1], out var vh_) ? (int?)null : vh_;
			var sx = values.Length < 3 || !int.TryParse(values[2], out var sx_) ? (int?)null : sx_;
			var sy = values.Length < 4 || !int.TryParse(values[3], out var sy_) ? (int?)null : sy_;
			var sw = values.Length < 5 || !int.TryParse(values[4], out var sw_) ? (int?)null : sw_;
			var sh = values.Length < 6 || !int.TryParse(values[5], out var sh_) ? (int?)null : sh_;
			return new ViewportParameters(vw, vh, sx, sy, sw, sh);
		}
	}
}

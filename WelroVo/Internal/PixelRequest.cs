/*
 * Describes a request for image pixels: an area given as fractions of the image width and height,
 * a zoom, a frame and a component count. Each request owns an unsignalled ManualResetEvent and has
 * an ExceptionHolder slot for an error. IsCompatibleWith decides whether pixels fetched for one
 * request can also serve another. ApplyTransform derives the area from a view transform, and
 * GetScaledSize and GetScaledBounds convert the request into pixel sizes for a data set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using WelroVo.Enums;

namespace WelroVo.Internal
{
	public class PixelRequest
	{
		internal static RectangleF UnitBounds = new RectangleF( 0f, 0f, 1f, 1f );
		private readonly ManualResetEvent readyEvent = new ManualResetEvent( false );
		internal ExceptionHolder ImageSource;
		private RectangleF area;
		private float zoom;
		private int components;
		private int frame;
		private RequestType synchronous;

		public PixelRequest( RectangleF Area, float Zoom, RequestType Sync, int Frame, int Components )
		{
			this.Area = Area;
			this.Zoom = Zoom;
			this.Frame = Frame;
			this.Components = Components;
			Synchronous = Sync;
		}

		internal float Zoom
		{
			get { return zoom; }
			set { zoom = value; }
		}

		internal RectangleF Area
		{
			get { return area; }
			// Clipping keeps Area inside the unit square; a rectangle that misses it entirely
			// becomes RectangleF.Empty.
			set { area = RectangleF.Intersect( value, UnitBounds ); }
		}

		internal int Components
		{
			get { return components; }
			set { components = value; }
		}

		internal int Frame
		{
			get { return frame; }
			set { frame = value; }
		}

		internal RequestType Synchronous
		{
			get { return synchronous; }
			set { synchronous = value; }
		}

		internal ManualResetEvent Event
		{
			get { return readyEvent; }
		}

		internal int Level
		{
			// Level follows from the zoom through DicomHelpers.ReciprocalLog2, so changing Zoom
			// also changes Level.
			get { return DicomHelpers.ReciprocalLog2( Zoom ); }
		}

		public override string ToString()
		{
			return string.Format( "{0}/{1}/{2}/{3}/{4}",
			                      Area, Zoom, Synchronous, Frame, Components );
		}

		/// <summary>
		/// True when this request covers the other: same frame, an area containing the other's, at
		/// least as many components and at least as much zoom. For example, (0,0,1,1) at zoom 1
		/// with 3 components covers (0.25,0.25,0.5,0.5) at zoom 0.5 with 1 component.
		/// </summary>
		internal bool IsCompatibleWith( PixelRequest other )
		{
			if ( !Area.Contains( other.Area ) )
			{
				return false;
			}
			if ( Frame != other.Frame )
			{
				return false;
			}
			if ( Components < other.Components )
			{
				return false;
			}
			return Zoom >= other.Zoom;
		}

		internal Size GetScaledSize( DicomDataSet dataSet )
		{
			Size size = dataSet.Size;
			// Rounding up: a 513x512 image at zoom 0.5 gives 257x256.
			return Size.Ceiling( new SizeF( size.Width*Zoom, size.Height*Zoom ) );
		}

		internal Rectangle GetScaledBounds( DicomDataSet dataSet )
		{
			Size size = dataSet.Size;
			// Left and top round down and right and bottom round up, so partly covered pixels are
			// kept: width 100 with Left 0.125 and Right 0.555 gives 12 to 56.
			return Rectangle.FromLTRB( (int)Math.Floor( size.Width*Area.Left )
			                           , (int)Math.Floor( size.Height*Area.Top ), (int)Math.Ceiling( size.Width*Area.Right )
			                           , (int)Math.Ceiling( size.Height*Area.Bottom ) );
		}

		internal void ApplyTransform( Size imageSize, Size viewSize, Matrix transform )
		{
			// The inverse maps view coordinates back to image pixels, and the appended scale turns
			// pixels into unit fractions before the view rectangle is mapped.
			Matrix matrix = MatrixExtensions.GetInverse( transform );
			matrix.Scale( 1f/imageSize.Width, 1f/imageSize.Height, MatrixOrder.Append );
			RectangleF area = MatrixExtensions.TransformRectangleF( matrix, new RectangleF( PointF.Empty, viewSize ), false );
			Area = area;
		}
	}

	/// <summary>
	/// Carries an error raised while a request was served in the background, for the requester to rethrow.
	/// </summary>
	internal class ExceptionHolder
	{
		public Exception Error;
	}

	public static class DicomLog
	{
		public static void Log( Loggable Source, LogLevel Level, string Text )
		{
			// A Source that is not an ILoggable reaches the logger as null.
			Logger.LogMessage( Source as ILoggable, Level, Text );
		}
	}
}

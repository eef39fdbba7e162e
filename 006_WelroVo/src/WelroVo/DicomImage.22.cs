/*
 * Builds the lookup tables and parameters that turn stored DICOM pixels into displayed values,
 * fetches a frame's pixels for rendering, and defines small helper types used elsewhere in the
 * class. Each of the three Build methods first runs the data set through ApplyPresentationState
 * and treats a result different from the image's own DataSet as coming from a presentation state.
 * Each then loads a table from that state, from an explicit table or from the data set. If no
 * table values come back, it returns null and fills its out parameters with linear settings
 * instead.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using WelroVo.Enums;
using System.Windows.Media.Media3D;

namespace WelroVo
{
	/// <summary>
	/// Class for displaying DICOM images.
	/// </summary>
	public partial class DicomImage : IDisposable
	{
		internal class ImageGeometry
		{
			public double Spacing2;
			public double Thickness;
			public Point3D Origin;
			public SizeF Size3;
			public bool IsVisible;
			public Vector3D Axis;
			public Vector3D Direction;

			/// <summary>
			/// Order matters: Axis × Direction gives the opposite vector to Direction × Axis.
			/// </summary>
			public Vector3D ComputeNormal()
			{
				return Vector3D.CrossProduct( this.Axis , this.Direction );
			}
		}

		internal class CacheEntry
		{
			internal Point[] Points;
			internal int[] Indices;
			internal DateTime Stamp;
			internal Matrix Transform;
			internal Point[] Anchors;
			internal int[] Offsets;
			internal string Key = "";
		}

		/// <summary>
		/// Dispose removes the temporary file at TempFilePath before the base browser is disposed;
		/// File.Exists returns false for a null path, so an unset path is skipped.
		/// </summary>
		internal class CdaViewer : System.Windows.Forms.WebBrowser
		{
			internal string TempFilePath;

			protected override void Dispose( bool disposing )
			{
				if ( File.Exists( this.TempFilePath ) )
					File.Delete( this.TempFilePath );
				base.Dispose( disposing );
			}
		}

		internal enum DrawOptions
		{
			Level0 = 0,
			Level1 = 1,
			Level2 = 2,
			Level3 = 3,
			Level4 = 4,
		}

		private enum Alignment2
		{
			High = 2,
			Medium = 1,
			Low = 0,
		}

		internal delegate void CineTimerHandle( object oSender , DicomImage oImage , RectangleF rText , DicomLabel l , bool bKeepAspect , bool bPixelScale );

		/// <summary>
		/// This base version returns the image itself; overrides may return a different image for
		/// the label.
		/// </summary>
		internal virtual DicomImage LabelImage( DicomLabel l )
		{
			return this;
		}

		/// <summary>
		/// The outer finally disposes the context even if Attach or the viewport calls throw. The
		/// inner finally runs the matching calls after drawing, whether or not DrawOverlay or
		/// DrawBorder fail.
		/// </summary>
		void DrawWithState( PageViewport viewport, IViewerRenderer renderer, Rectangle bounds, Matrix transform )
		{
			viewport.Source().ca();
			RenderContext context = renderer.Owner();
			try
			{
				renderer.Attach( context );
				viewport.Source().b8( bounds );
				viewport.Source().b2( transform );
				try
				{
					// DrawOverlay gets a clone, so changes it makes to the matrix do not alter the
					// viewport's own transform.
					Matrix clone = viewport.Transform().Clone();
					this.DrawOverlay( viewport, viewport.Source(), clone );
					this.DrawBorder( viewport, bounds );
				}
				finally
				{
					viewport.Source().b9();
					renderer.Detach( context );
					viewport.Source().cb();
				}
			}
			finally
			{
				if ( context != null )
					( ( IDisposable ) context ).Dispose();
			}
		}

		internal LutData BuildModalityLut( DicomDataSet dataSet , out float slope , out float intercept )
		{
			// Identity defaults; they stay in place when a table is returned and are only replaced
			// by the data set's rescale values when no table loads.
			slope = 1;
			intercept = 0;
			DicomDataSet m = this.ApplyPresentationState( dataSet , PresentationStateFeatures.ModalityTransform );
			bool fromPresentationState = this.HasValidData() && m != this.DataSet;
			LutData lut = new LutData();
			if ( fromPresentationState && this.HasFeature( PresentationStateFeatures.ModalityTransform ) )
				lut.LoadFromDataSet( m , Keyword.ModalityLUTSequence , this.ModalityLUT );
			else if ( ExplicitModalityLUT != null )
				lut.LoadFromLookupTable( ExplicitModalityLUT );
			else
				lut.LoadFromDataSet( m , Keyword.ModalityLUTSequence , this.ModalityLUT );
			if ( lut.Values != null )
				return lut;
			m.GetRescale( out slope , out intercept , true , Frame );
			return null;
		}

		internal LutData BuildVoiLut( DicomDataSet dataSet , float minimum , float maximum , out float width , out float center , out VoiLUTFunction function )
		{
			width = center = 0;
			function = VoiLUTFunction.Linear;
			DicomDataSet m = this.ApplyPresentationState( dataSet , PresentationStateFeatures.VoiTransform );
			// Setting the AllowColourPSWindowing registry word above zero lets a presentation
			// state apply even when HasValidData is false.
			bool fromPresentationState = ( this.HasValidData() || DicomGlobal.GetRegWord( "AllowColourPSWindowing" ) > 0 ) && m != this.DataSet;
			LutData lut = new LutData();
			DicomDataSet voiDataSet = m;
			if ( fromPresentationState )
			{
				DicomAttribute softcopy = m.GetAttributeByKeyword( Keyword.SoftcopyVOILUTSequence );
				// The VOI item comes from the softcopy VOI LUT sequence and may be null, in which
				// case no table loads from the data set and the window fallback below is used.
				voiDataSet = this.FindDataSet( softcopy , false );
			}
			if ( fromPresentationState && voiDataSet != null )
				lut.LoadFromDataSet( voiDataSet , Keyword.VOILUTSequence , Math.Max( 1 , VoiLUT ) );
			else if ( ExplicitVOILUT != null )
				lut.LoadFromLookupTable( ExplicitVOILUT );
			else if ( voiDataSet != null )
				lut.LoadFromDataSet( voiDataSet , Keyword.VOILUTSequence , VoiLUT );
			if ( lut.Values != null )
				return lut;

			function = VoiLUTFunction.Linear;
			if ( !fromPresentationState )
			{
				// Without a presentation state, the image's own window and VOILUTFunction are
				// used.
				this.TryGetWindow( out center , out width , true );
				function = VOILUTFunction;
				return null;
			}
			if ( voiDataSet != null )
			{
				DicomAttribute dicomAttribute = voiDataSet.GetAttributeByKeyword( Keyword.WindowCenter );
				DicomAttribute dicomAttribute1 = voiDataSet.GetAttributeByKeyword( Keyword.WindowWidth );
				function = voiDataSet.VoiLUTFunction;
				if ( dicomAttribute.ExistsWithValue && dicomAttribute1.ExistsWithValue )
				{
					center = ImageUtilities.ParseFloat( dicomAttribute.GetValueAt( 1 ) );
					width = ImageUtilities.ParseFloat( dicomAttribute1.GetValueAt( 1 ) );
				}
			}
			// Width is still 0 when the state had no usable window or gave a zero width.
			if ( width == 0 )
			{
				if ( DicomGlobal.GetRegWord( "UseImageWLIfMissingFromPS" , 0 ) > 0 )
				{
					this.TryGetWindow( out center , out width , true );
				}
				else
				{
					// Falls back to the full given range, e.g. minimum 0 and maximum 4095 give
					// width 4095 and center 2047.5; Abs keeps the width positive if the bounds are
					// swapped.
					width = Math.Abs( maximum - minimum );
					center = ( maximum + minimum ) / 2f;
				}
			}
			return null;
		}

		private float ScaleToPixels( float value )
		{
			return value / this.ColorPresets;
		}

		internal LutData BuildPresentationLut( DicomDataSet dataSet, out bool invert )
		{
			DicomDataSet o = this.ApplyPresentationState( dataSet , PresentationStateFeatures.PresentationTransform );
			bool fromPresentationState = ( this.HasValidData() || DicomGlobal.GetRegWord( "AllowColourPSInvert" ) > 0 ) && o != this.DataSet;
			LutData x = new LutData();
			if ( fromPresentationState && this.HasFeature( PresentationStateFeatures.PresentationTransform ) )
				x.LoadFromDataSet( o , Keyword.PresentationLUTSequence , this.PresentationLUT );
			else if ( ExplicitPresentationLUT != null )
				x.LoadFromLookupTable( ExplicitPresentationLUT );
			else
				x.LoadFromDataSet( o , Keyword.PresentationLUTSequence , this.PresentationLUT );

			// When a table loads, inversion follows only the Invert property.
			if ( x.Values != null )
			{
				invert = Invert;
				return x;
			}

			if ( fromPresentationState && this.HasFeature( PresentationStateFeatures.PresentationTransform ) )
			{
				DicomAttribute dicomAttribute = o.GetAttributeByKeyword( Keyword.PresentationLUTShape );
				invert = dicomAttribute.ExistsWithValue && dicomAttribute.String == "INVERSE";
			}
			else
			{
				// XOR makes the two inversions cancel: Invert true on a MONOCHROME1 image gives
				// false.
				invert = Invert ^ ( this.DataSet.EffectivePhotometricInterpretation == "MONOCHROME1" );
			}
			return null;
		}

		/// <summary>
		/// Returns null when there is no pixel decoder, when the viewer draws through the texture
		/// cache, or when the frame cannot be fetched.
		/// </summary>
		internal PixelImageData RenderImage( DicomViewer viewer )
		{
			PixelDataDecoder z = this.DataSet.Pixels;
			if ( z == null || this.UsesDirectRendering( viewer ) )
				return null;

			PixelImageData image;
			if ( z.TryGetFrame( Frame , out image , null , this.DataSet ) )
			{
				return image;
			}
			return null;
		}

		/// <summary>
		/// True only in DirectX mode with texture caching enabled.
		/// </summary>
		internal bool UsesDirectRendering( DicomViewer viewer )
		{
			if (viewer.ViewerMode == ViewerMode.DirectX)
			{
				return this.UsesTextureCache();
			}
			return false;
		}

		internal bool UsesTextureCache()
		{
			return EnumHelper.a( CacheMode , CacheTypes.Texture );
		}
	}
}

using System.Drawing;
using System.Windows.Media.Media3D;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// DICOM image from which voxel data can be extracted
	/// </summary>
	public abstract class DicomImage3DVolume : DicomImage3D
	{
		#region Private/internal memeber variables
		private RenderType renderMode;
		private int minVal;
		private float step;
		#endregion

		/// <summary>
		/// Clears the 3D lookup tables held by the volume
		/// </summary>
		protected override void Clear3DLUTs()
		{
			// This removes only the Beta option from the volume. The volume data itself is left
			// unchanged.
			Volume.RemoveOption(DicomVolume.ImageFlags.Beta);
		}

		/// <summary>
		/// Create a new image from a volume
		/// </summary>
		/// <param name="Volume">The volume object</param>
		/// <remarks>This is internal as users are not supposed to inherit from here.</remarks>
		internal DicomImage3DVolume(DicomVolume Volume, VolumeSlicer Render) 
			: base(Volume, Render)
		{
			// Both setters call Update, so the image refreshes during construction. Step starts at
			// 1 and the mode at ShearWarp.
			Step = 1f;
			RenderMode = WelroVo.Enums.RenderType.ShearWarp;
		}

		/// <summary>
		/// Gets/sets the render mode for the image (see the RenderType enum for details).
		/// </summary>
		public RenderType RenderMode
		{
			get
			{
				return renderMode;
			}
			set
			{
				// Every setter on this class stores the value and then calls Update. It does not
				// compare against the current value, so assigning the same value still refreshes
				// the image.
				renderMode = value;
				Update();
			}
		}

		/// <summary>
		/// Gets or sets the minimum value for projection.
		/// </summary>
		/// <remarks>Default is 0</remarks>
		public int MinVal
		{
			get
			{
				return minVal;
			}
			set
			{
				minVal = value;
				Update();
			}
		}

		/// <summary>
		/// does nothing for images of this type
		/// </summary>
		/// <returns></returns>
		public override Plane3D? ImagePlane(int Frame1)
		{
			// Projected volume views have no single image plane, so callers must handle null.
			return null;
		}
		

		/// <summary>
		/// simulated slice thickness when rendering (should be less than reconstructed slice thickness)
		/// </summary>
		/// <remarks>If greater, artefacts will be apparent in the image</remarks>
		public float Step
		{
			get
			{
				return step;
			}
			set
			{
				step = value;
				Update();
			}
		}

		/// <summary>
		/// clips from the label passed into the current image
		/// </summary>
		/// <param name="Label">The label which defines the clip</param>
		/// <param name="DisplayArea">THe area of the screen of the viewport</param>
		/// <remarks>Supports rectangle and line.</remarks>
		public void Clip(DicomLabel Label, Size DisplayArea)
		{
			RectangleF sw;
			SliceVolume clip;
			BoundedVolume polyClip;
			switch (Label.LabelType)
			{
				case LabelType.Rectangle:
					sw = Label.Area;
					clip = new SliceVolume();
					// The rectangle's two corners, with the viewport width and height, define the
					// clip region.
					clip.Build(new float[2, 2] { { sw.Left, sw.Top }, { sw.Right, sw.Bottom } }, this, new int[2] { DisplayArea.Width, DisplayArea.Height });
					Clip(clip);
					break;

				case LabelType.Line:
					sw = Label.Area;
					polyClip = new BoundedVolume(1);
					// A line uses the same corner pair as a rectangle, taken from Label.Area, but
					// builds a BoundedVolume with argument 1 instead of a SliceVolume.
					polyClip.Build(new float[2, 2] { { sw.Left, sw.Top }, { sw.Right, sw.Bottom } }, this, new int[2] { DisplayArea.Width, DisplayArea.Height });
					Clip(polyClip);

					break;

				default:
					// Any label type other than Rectangle or Line is rejected with error 530.
					throw new DicomException(530);
			}
		}

		/// <summary>
		/// Removes the most recently applied clip operation.
		/// </summary>
		public void RemoveLastClip()
		{
			((VolumeSliceLoader)renderer).Release();
			// Clips are held by the renderer, and releasing one takes effect only on the next
			// redraw.
			Update();
		}

		#region Internal/private routines

		void Clip(CameraBase Clip)
		{
			((VolumeSliceLoader)renderer).AddSlice(Clip);
			// The clip is added to the renderer's existing clips, and the image is then redrawn
			// with it applied.
			Update();
		}

		#endregion

		#region Threading

		/// <summary>
		/// Sets the number of threads used for rendering the image
		/// </summary>
		/// <value>The number of threads to use to render the image</value>
		public int Threads
		{
			set
			{
				((VolumeSliceLoader)renderer).SetWorkerCount(value);
			}
		}

		#endregion
	}
}

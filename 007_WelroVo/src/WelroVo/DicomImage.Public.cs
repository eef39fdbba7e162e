/*
 * Serves as the public face of a DICOM image: window width, view settings (rotation, flip, pan,
 * zoom, angle, stretch), patient fields and attribute indexers that forward to DataSet, and
 * loading from file, stream, bytes, URL or the clipboard. Most view setters clear display buffers
 * only when the value changes, but Zoom and Angle clear them on every set. The display rectangle
 * starts as the full image, is swapped for the presentation state's displayed area when that
 * feature is in use, and is then mapped through the caller's matrix.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

using WelroVo.Enums;

namespace WelroVo
{
	public partial class DicomImage : IDisposable
	{
		/// <summary>
		/// Any set, even to the same value, marks the width dirty, so later reads skip
		/// ResolveWindowLevel; lookup tables are cleared only when the value actually differs.
		/// </summary>
		public float Width
		{
			get
			{
				if (!isDirty)
				{
					ResolveWindowLevel(true);
				}

				return cachedWidth;
			}
			set
			{
				isDirty = true;

				if (cachedWidth != value)
				{
					cachedWidth = value;
					ClearLookupTables();
				}
			}
		}

		public Size Size
		{
			get
			{
				return DataSet.Size;
			} 
		}

		public Size DisplaySize(Matrix Matrix)
		{
			Rectangle imageArea = this.GetDisplayRectangle(Matrix);

			return imageArea.Size;
		}
     
		internal Rectangle GetDisplayRectangle(Matrix matrix)
		{
			return Rectangle.Round(this.GetDisplayRectangleF(matrix));
		}

		/// <summary>
		/// Starts from the whole image at the origin in image pixels, so without an active
		/// DisplayArea presentation state the result is just the image size mapped through the
		/// matrix.
		/// </summary>
		internal RectangleF GetDisplayRectangleF(Matrix matrix)
		{
			var presentationState = this.GetPresentationStateFor(Frame);
			var area = (RectangleF)new Rectangle(Point.Empty, Size);

			if (presentationState != null)
			{
				if (IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
					area = ApplyStretch(presentationState);
			}

			area = GeometryHelper.TransformRectangle(matrix, area);

			return area;
		}

		/// <summary>
		/// Returns Rectangle.Empty when there is no presentation state, the DisplayArea feature is
		/// off, or no referenced selection item is found.
		/// </summary>
		internal Rectangle ApplyStretch(DicomDataSet presentationState)
		{
			Rectangle rect = Rectangle.Empty;

			if (presentationState != null)
			{
				if (IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
				{
					// Presentation settings are applied before the displayed-area selection is
					// read from the same presentation state.
					ApplyPresentationSettings(presentationState);

					DicomAttribute selection = presentationState.GetAttributeByKeyword(Keyword.DisplayedAreaSelectionSequence);
					DicomDataSet item = FindReferencedDataSet(selection, false);

					if (item != null)
					{
						int[] topLeft = item.GetAttributeByKeyword(Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
						int[] bottomRight = item.GetAttributeByKeyword(Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];

						rect = Rectangle.FromLTRB(topLeft[0], topLeft[1], bottomRight[0], bottomRight[1]);
						rect = GeometryHelper.Normalize(rect);

						// The corners are inclusive, so the rectangle is moved back one and
						// widened by one: corners (1,1) and (512,512) give 1,1,511,511 from
						// FromLTRB and 0,0,512,512 after these steps.
						rect.X--;
						rect.Y--;
						rect.Width++;
						rect.Height++;
					}
				}
			}

			return rect;
		}

		public RotateState RotateState
		{
			get
			{
				return rotateState;
			}
			set
			{
				if (value != rotateState)
				{
					rotateState = value;
					ClearDisplayBuffers();
				}
			}
		}

		public FlipState FlipState
		{
			get
			{
				return flipState;
			}
			set
			{
				if (value != flipState)
				{
					flipState = value;
					ClearDisplayBuffers();
				}
			}
		}

		public System.Drawing.PointF Scroll
		{
			get
			{
				return panOffset;
			}

			set
			{
				if (panOffset != value)
				{
					panOffset = value;
					ClearDisplayBuffers();
				}
			}
		}

		/// <summary>
		/// A change here resets all caches, which is broader than the display-buffer clear used by
		/// the geometry setters.
		/// </summary>
		public bool ShowUpdates
		{
			get
			{
				return showUpdates;
			}
			set
			{
				if (value != showUpdates)
				{
					showUpdates = value;
					ResetAllCaches();
				}
			}
		}

		/// <summary>
		/// The Point converts to PointF and goes through Scroll, so buffers are cleared only if the
		/// offset changes.
		/// </summary>
		internal void SetScroll(Point point)
		{
			Scroll = point;
		}

		public float Zoom
		{
			get
			{
				return zoom;
			}
			set
			{
				const float minZoom = (float)0.01e0;
				float newZoom;

				// Negative zoom keeps its magnitude and anything below 0.01 is clamped, so -2
				// becomes 2 and 0.005 becomes 0.01.
				newZoom = Math.Abs(value);

				if (newZoom < minZoom)
					newZoom = minZoom;

				this.zoom = newZoom;

				this.ClearDisplayBuffers();
			}
		}

		public float Angle
		{
			get
			{
				return angle;
			}
			set
			{
				angle = value;
				this.ClearDisplayBuffers();
			}
		}

		public StretchModes StretchMode
		{
			get
			{
				return stretchMode;
			}
			set
			{
				if (this.stretchMode != value)
				{
					this.stretchMode = value;
					this.ClearDisplay();
				}
			}
		}

		/// <summary>
		/// The stored mode is overridden only when a presentation state exists for the current
		/// frame and its DisplayArea feature is used.
		/// </summary>
		internal StretchModes StretchModeUsingPS
		{
			get
			{
				var presentationState = GetPresentationStateFor(Frame);

				if (presentationState != null)
				{
					if (IsPresentationFeatureUsed(PresentationStateFeatures.DisplayArea))
						return GetStretchMode(presentationState);
				}
		
				return stretchMode;
			}
		}

		public string Name
		{
			get
			{
				return DataSet.Name;
			}
			set
			{
				DataSet.Name = value;
			}
		}

		public string Sex
		{
			get
			{
				return DataSet.Sex;
			}
			set
			{
				DataSet.Sex = value;
			}
		}

		public DateTime DateOfBirth
		{
			get
			{
				return DataSet.DateOfBirth;
			}
			set
			{
				DataSet.DateOfBirth = value;
			}
		}

		public DicomAttribute this[int Group, int Element]
		{
			get
			{
				return DataSet[Group, Element];
			}
		}

		public DicomAttribute this[Keyword Keyword]
		{
			get
			{
				return DataSet[Keyword];
			}
		}

		public string PatientID
		{
			get
			{
				return DataSet.PatientID;
			}
			set
			{
				DataSet.PatientID = value;
			}
		}

		public String AccessionNumber
		{
			get
			{
				return DataSet.AccessionNumber;
			}
			set
			{
				DataSet.AccessionNumber = value;
			}
		}

		public void Paste()
		{
			Bitmap bitmap = (Bitmap)Clipboard.GetDataObject().GetData(typeof(Bitmap));

			Import(bitmap);
		}

		public Size CellSize(DicomViewer Viewer)
		{
			// The cell is found by this image's position in the viewer's Images list.
			var index = Viewer.Images.IndexOf(this);
			var cell = Viewer.GetCellRectangle(index, this);

			return cell.Size;
		}

		public Point CellLocation(DicomViewer Viewer)
		{
			var index = Viewer.Images.IndexOf(this);
			var cell = Viewer.GetCellRectangle(index, this);

			return cell.Location;
		}

		internal string UncompressedPI
		{
			get
			{
				return DataSet.UncompressedPI;
			}
		}

		internal bool IsUncompressed()
		{
			return DataSet.IsMonochrome();
		}

		/// <summary>
		/// Every Read overload replaces DataSet with a newly built one rather than merging into the
		/// old.
		/// </summary>
		public void Read(string FileName, ReadBehaviours readBehaviours = null)
		{
			DataSet = new DicomDataSet(FileName, readBehaviours);
		}

		public void Read(Stream Stream, ReadBehaviours readBehaviours = null)
		{
			DataSet = new DicomDataSet(Stream, readBehaviours);
		}

		public void ReadURL(string URL)
		{
			// The whole response is downloaded into memory, then read through the byte-array
			// overload with default read behaviours.
			using (var client = new WebClient())
				Read(client.DownloadData(URL));
		}

		public void Read(byte[] Array, ReadBehaviours readBehaviours = null)
		{
			DataSet = new DicomDataSet(Array, readBehaviours);
		}
	}
}

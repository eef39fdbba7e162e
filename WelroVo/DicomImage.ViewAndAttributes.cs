/*
 * Exposes a DicomImage's view settings (zoom, pan, rotation, flip, stretch, displayed area) and
 * forwards patient fields and attribute edits to its DataSet. View setters store the new value and
 * then reset a display, lookup-table or whole cache so the next render picks it up. The
 * displayed-area helpers read the presentation state for the current Frame and turn its corner
 * attributes into a rectangle that GetDisplayRect maps through a transform matrix.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo
{

	public partial class DicomImage : IDisposable
	{
		#region Properties

		public float Width
		{
			get
			{
				// ComputeWindowing(true) runs here only while areaDirty is false, before
				// zoomFactor is returned.
				if (!areaDirty)
					ComputeWindowing(true);

				return zoomFactor;
			}
			set
			{
				// Any assignment sets areaDirty, even an unchanged value; the lookup-table cache
				// is reset only when zoomFactor actually changes.
				areaDirty = true;
				if (zoomFactor != value)
				{
					zoomFactor = value;
					ResetLookupTableCache();
				}
			}
		}

		public Size Size => DataSet.Size;

		internal Rectangle GetRoundedDisplayRect(Matrix M)
		{
			return Rectangle.Round(GetDisplayRect(M));
		}

		internal RectangleF GetDisplayRect(Matrix M)
		{
			var ds = GetPresentationStateFor(Frame);
			// Starts from the full image size; a non-empty displayed area from the presentation
			// state replaces it before the matrix is applied.
			var res = new RectangleF(Point.Empty, Size);
			if (ds != null && IsFeatureUsed(Enums.PresentationStateFeatures.DisplayArea))
			{
				var area = GetDisplayedArea(ds);
				if (!area.IsEmpty) res = area;
			}

			return DicomHelpers.TransformBounds(M, res);
		}

		internal Rectangle GetDisplayedArea(DicomDataSet DS)
		{
			var bounds = Rectangle.Empty;
			if (DS != null && IsFeatureUsed(Enums.PresentationStateFeatures.DisplayArea))
			{
				// ApplyDefaultPresentation runs before the displayed-area sequence is read.
				ApplyDefaultPresentation(DS);

				var atDisplayAreaSelectionSequence = DS.GetAttributeByKeyword(Enums.Keyword.DisplayedAreaSelectionSequence);
				var ds = FindReferencedFrame(atDisplayAreaSelectionSequence, false);
				if (ds != null)
				{
					var tl = ds.GetAttributeByKeyword(Enums.Keyword.DisplayedAreaTopLeftHandCorner).Value as int[];
					var br = ds.GetAttributeByKeyword(Enums.Keyword.DisplayedAreaBottomRightHandCorner).Value as int[];
					// If either corner attribute is missing or not an int[], this line throws.
					bounds = Rectangle.FromLTRB(tl[0], tl[1], br[0], br[1]);
					bounds = DicomHelpers.Normalize(bounds);
					// Turns the 1-based inclusive corners into a 0-based rectangle covering both:
					// corners (1,1) and (512,512) give X=1, Width=511, and, if Normalize leaves
					// that unchanged, end as X=0, Width=512.
					--bounds.X;
					--bounds.Y;
					++bounds.Width;
					++bounds.Height;
				}
			}
			return bounds;
		}

		public Enums.RotateState RotateState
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
					ResetDisplayCache();
				}
			}
		}

		public Enums.FlipState FlipState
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
					ResetDisplayCache();
				}
			}
		}

		public PointF Scroll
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
					ResetDisplayCache();
				}
			}
		}

		public bool ShowUpdates
		{
			get
			{
				return isLoaded;
			}
			set
			{
				if (value != isLoaded)
				{
					isLoaded = value;
					// Toggling this clears every cache, not only the display cache.
					ClearAllCaches();
				}
			}
		}

		internal void SetScroll(Point pt)
		{
			Scroll = pt;
		}

		public float Zoom
		{
			get
			{
				return cineRateValue2;
			}
			set
			{
				// Negative values are mirrored and tiny ones clamped: -2 becomes 2, and 0.005
				// becomes 0.01. The display cache is reset even when the value is unchanged.
				var tmpZoom = Math.Abs(value);
				if (tmpZoom < 0.01F)
					tmpZoom = 0.01F;

				cineRateValue2 = tmpZoom;
				ResetDisplayCache();
			}
		}

		public float Angle //This is the rotation applied to the final image. 
		{
			get
			{
				return offsetY;
			}
			set
			{
				offsetY = value;
				ResetDisplayCache();
			}
		}

		public Enums.StretchModes StretchMode
		{
			get
			{
				return stretchMode;
			}
			set
			{
				if (stretchMode != value)
				{
					stretchMode = value;
					// Unlike the other view setters, this refreshes the display instead of only
					// resetting a cache.
					RefreshDisplay();
				}
			}
		}

		internal Enums.StretchModes StretchModeUsingPS
		{
			get
			{
				// With a presentation state using DisplayArea, its stretch mode takes precedence
				// over the stretchMode field.
				var ds = GetPresentationStateFor(Frame);
				if (ds != null && IsFeatureUsed(Enums.PresentationStateFeatures.DisplayArea))
					return DetermineStretchMode(ds);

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

		public DicomAttribute this[Enums.Keyword Keyword]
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

		public string AccessionNumber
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

		public string OriginalTs
		{
			get
			{
				return DataSet.OriginalTS;
			}
		}

		#endregion Properties

		#region Attribute methods

		public void AddByReference(Enums.Keyword keyword, byte[] Value)
		{
			// Overloads without a VR argument pass an empty VR string to DataSet.
			DataSet.AddByReference(keyword, "", Value);
		}

		public void AddByReference(Enums.Keyword keyword, string VR, byte[] Value)
		{
			DataSet.AddByReference(keyword, VR, Value);
		}

		public void Add(int Group, int Element, object Value)
		{
			DataSet.Add(Group, Element, "", Value);
		}

		public void Add(DicomAttribute attribute)
		{
			DataSet.Add(attribute);
		}

		public void Add(Enums.Keyword Keyword, object Value)
		{
			DataSet.Add(Keyword, "", Value);
		}

		public void Add(IEnumerable<DicomAttribute> attributes)
		{
			DataSet.Add(attributes);
		}

		public void Add(string Keyword, object Value)
		{
			DataSet.Add(Keyword, Value);
		}

		public void Add(Enums.Keyword Keyword, string VR, object Value)
		{
			// The keyword is split into group and element, so this goes through the same
			// DataSet.Add path as the group/element overload.
			DataSet.Add(DicomHelpers.GetGroup(Keyword), DicomHelpers.GetElement(Keyword), VR, Value);
		}

		public void Add(int Group, int Element, string VR, object Value)
		{
			DataSet.Add(Group, Element, VR, Value);
		}

		public void Remove(int group, int element)
		{
			DataSet.Remove(group, element);
		}

		public void Remove(Enums.Keyword keyword)
		{
			DataSet.Remove(keyword);
		}

		#endregion Attribute methods

	}

}

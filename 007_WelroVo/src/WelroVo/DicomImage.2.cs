using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using WelroVo.Enums;

namespace WelroVo
{
	/// <summary>
	/// A DicomImage is a collection of DicomDataSets (at least one), together with a set of features for driving visual display
	/// of the images.
	/// </summary>
	/// <remarks>
	/// A DicomImage will typically correspond to an SOP Instance (for cine or multi-frame images this is the only data set),
	/// but where a presenation state is in use, more than one SOP Instance will be combined to form a single DicomImage.
	/// <para>
	/// A DicomImage is typically used with a DicomViewer control to enable the display of the image. Encapsulated PDF and
	/// CDA documents are shown within the DicomViewer using a hosted control.
	/// </para>
	/// </remarks>
	public partial class DicomImage : IDisposable
	{
		#region event handling

        internal void DetachViewers()
        {
			// When the image is shown in more than one viewer, nothing is detached and every
			// hosted control is kept.
			if (viewerControls.Keys.Where(IsInViewer).Count() > 1)
			{
				return;
			}

            // Entries are collected first and removed afterwards, because removing keys from the
            // dictionary while enumerating it would throw InvalidOperationException.
            var remove = new List<KeyValuePair<DicomViewer, Control>>();

			foreach (var item in viewerControls)
			{
				if (IsInViewer(item.Key))
				{
					continue;
				}

				remove.Add(item);
				item.Key.Controls.Remove(item.Value);
				item.Value.Dispose();
			}

			foreach (var item in remove)
			{
				viewerControls.Remove(item.Key);
			}
		}

		internal Control AttachControl(DicomViewer viewer, bool create)
		{
			Control control = null;

			// The lock keeps lookup, creation and Add together, so two callers for the same viewer
			// cannot both create a control; Dictionary.Add would throw on the second key.
			lock (viewerControls)
			{
                if (viewerControls.ContainsKey(viewer))
                {
                    return viewerControls[viewer];
                }

                // With create false this is a lookup only and never builds a control.
                if (!create)
                {
                    return null;
                }

                control = viewer.c(this);

                // The built-in PDF and CDA hosts are used only when the viewer supplies no
                // control; other SOP classes leave control null and nothing is recorded.
                if (control == null)
                {
                    if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedPDF)
                    {
                        control = CreatePdfControl(viewer);
                    }
                    else if (SOPClass == DicomUIDs.SOPClasses.EncapsulatedCDA)
                    {
                        control = CreateCdaControl(viewer);
                    }
                }

                if (control != null)
                {
                    viewerControls.Add(viewer, control);

                    // The control may already be a child of the viewer, and adding it again is
                    // skipped.
                    if (!viewer.Controls.Contains(control))
                    {
                        viewer.Controls.Add(control);
                    }
				}
			}

			return control;
		}

		private Control CreatePdfControl(DicomViewer viewer)
		{
			return PdfViewerFactory.CreateViewerControl(viewer, this[Keyword.EncapsulatedDocument].ByteArrayData);
		}

		private Control CreateCdaControl(DicomViewer viewer)
		{
			byte[] data = this[Keyword.EncapsulatedDocument].ByteArrayData;
			var temp = Path.GetTempFileName();

			var cda = new CdaBrowser { TempFilePath = temp };

			// doc to dom
			var doc = new XmlDocument();
			// With no resolver, loading does not fetch external DTDs or entities named in the
			// document.
			doc.XmlResolver = null;

			// load, optionally add style, then save to a temp location so that the player can access linked images and external references
			doc.Load(new MemoryStream(data));

			// A null or empty stylesheet leaves the document as loaded.
			if(!String.IsNullOrEmpty(CDAStyleSheet))
			{ 
				var pi = doc.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + CDAStyleSheet + "\"");
				// The stylesheet instruction has to come before the root element for the browser
				// to apply it.
				doc.InsertBefore(pi, doc.DocumentElement);
			}

			// The document is written to a file so that the browser can resolve linked images and
			// relative references; the temp file path stays with the CdaBrowser.
			doc.Save(temp);

			cda.Navigate (temp);

			return cda;
       }

		private readonly Dictionary<DicomViewer, Control> viewerControls = new Dictionary<DicomViewer, Control>();

		#endregion

        #region cda

		private string cdaStyleSheet = "";

		public string CDAStyleSheet
		{
			get
			{
				return cdaStyleSheet;
			}
			set
			{
				cdaStyleSheet = value;
			}
		}

        #endregion

        /// <summary>
        /// The conversion returns the current source data set; converting a null DicomImage throws
        /// NullReferenceException.
        /// </summary>
        public static implicit operator DicomDataSet(DicomImage im) => im.sourceDataSet;

		#region cubic spline

		private float cubicParameter = -0.75f;

		public float CubicSplineAlpha
		{
			get
			{
				return cubicParameter;
			}
			set
			{
				// Update runs only on a real change, which avoids needless redraws.
				if (cubicParameter != value)
				{
					cubicParameter = value;
					Update();
				}
			}
		}

		#endregion

		#region alpha cache

        /// <summary>
        /// Besides returning the new array, this also replaces the shared static lookupTable used
        /// by all instances.
        /// </summary>
        private static float[] BuildLookupTable(int length) => lookupTable = GeometryHelper.CreateFloatArray(length);

        #endregion

        #region invert

		public bool Invert
		{
			get
			{
				return hasUserSmoothing;
			}
			set
			{
				// The lookup tables are cleared only when the value actually changes.
				if (hasUserSmoothing != value)
				{
					hasUserSmoothing = value;
					ClearLookupTables();
				}
			}
		}

		#endregion

		#region over-ride methods

		/// <summary> 
		/// Send the image to an AE (messaging) in accordance with the DICOM protocol.
		/// </summary>
		public int Send(string Node, int Port, string CallingAE, string CalledAE)
		{
			return DataSet.Send(Node, Port, CallingAE, CalledAE);
		}

		/// <summary> 
		/// Send the image to an AE (messaging) in accordance with the DICOM protocol, on the negotiated transfer syntaxes.
		/// </summary>
		public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
		{
			return DataSet.Send(Node, Port, CallingAE, CalledAE, OfferedTS);
		}

		/// <summary>
		/// Create a cloned copy of the DicomImage object. 
		/// </summary>
		/// <param name="Deep">If true, the image state is copied into the clone as well.</param>
		/// <returns>A cloned DicomImage object.</returns>
		public virtual object Clone(bool Deep)
		{
			// MemberwiseClone is shallow, so without Deep the clone shares reference fields such
			// as viewerControls, the data set and the border pen with this image.
			var c = MemberwiseClone() as DicomImage;
			
			if (Deep)
			{
				CopyImageState(this, c);
			}

			return c;
		}

		/// <summary>
		/// Calls Clone(false)
		/// </summary>
		/// <returns></returns>
		public virtual object Clone()
		{
			return Clone(false);
		}

		#endregion

		#region dataset - main representation

		private DicomDataSetCollection dataSets = new DicomDataSetCollection();

		public DicomDataSet DataSet
		{
			get
			{
				return sourceDataSet;
			}
			set
			{
				// The handler is unhooked from the old data set first, so its later updates no
				// longer clear this image's caches.
				if (sourceDataSet != null)
					sourceDataSet.OnUpdate -= OnDataSetUpdated;
				sourceDataSet = value;
				if (sourceDataSet != null)
					sourceDataSet.OnUpdate += OnDataSetUpdated;
			}
		}

		private void OnDataSetUpdated()
		{
			// the dataset has changed, so discard the cached pixel data

			ClearCaches(CacheTypes.PixelData);
		}

		#endregion

		#region area

		private System.Drawing.RectangleF area = RectangleF.Empty;

		public virtual RectangleF Area
		{
			get
			{
				return area;
			}
			set
			{
				if (area != value)
				{
					// The old area is invalidated before it is replaced, so the region the image
					// used to cover gets repainted.
					RaiseInvalidateArea(area);
					area = value;
					ClearDisplay();
				}
			}
		}

		#endregion

		#region labels

		private DicomLabelCollection labels = new DicomLabelCollection();

		#endregion

		#region visual & other properties

		private Pen borderPen = new Pen(Color.Transparent, 0f);

		/// <summary>
		/// When providing borders to objects such as DICOM text objects and graphic objects, or perhaps encapsulated documents, this
		/// value is used to style the border.
		/// </summary>
		public Pen BorderPen
		{
			get
			{
				return borderPen;
			}
			set
			{
				if (borderPen != value)
				{
					// Null is stored as Pens.Transparent, so the getter never returns null.
					borderPen = value ?? Pens.Transparent;
					ClearDisplayBuffers();
				}
			}
		}

		public bool CineSmoothing
		{
			get
			{
				return cineSmoothingEnabled;
			}
			set
			{
				// Display buffers are rebuilt only when the setting actually changes.
				if (cineSmoothingEnabled != value)
				{
					cineSmoothingEnabled = value;
					ClearDisplayBuffers();
				}
			}
		}

		#endregion

		#region display hints (magnification, pixel mapping, colour rendering, annotation display)

		private float contrast = 1.0f;
		private float gamma = 1.0f;
		private float aspectRatio = 0x80;
		private float cachedWidth = 0x100;
		private bool showUpdates = (DicomGlobal.GetRegWord("ShowUpdates", 1) > 0);

		private short modalityLut = DefaultModalityLUT;
		private short renderFlags = DefaultVoiLUT;
		private short presentationLut = DefaultPresentationLUT;

		private int bitDepth = 1;
		private StretchModes stretchMode = StretchModes.StretchCentred;

		private int cachedFrame = -1;
		private PresentationStateFeatures presentationFeatures = PresentationStateFeatures.All;

		private int bitsPerSample = 5;

		private DisplayMode currentDisplayMode = DisplayMode.RGB;
		private float zoom = 1.0f;
		private int activeFrame = -1;

		private bool showShutter = DicomGlobal.GetRegWord("ShowShutter", 1) > 0;

		internal List<CacheEntry> cacheEntries = new List<CacheEntry>();

		#endregion

		#region image page management for animation/cine

		private bool[] overlayFlags = new bool[16];
        private bool realTimeCine = DefaultRealTimeCine;
        #endregion

        #region text section

        private Color[] colourTable = new Color[16]
		{
			Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White,
			Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White, Color.White
		};

		private Color backColour = Color.Black;

		#endregion

		#region display area & rotation

		private float brightness = 1.0f;

		#endregion

		#region mutators/accessors

		private void DocumentControlFactory()
		{
			DataSet = new DicomDataSet(ValidationTypes.Basic | ValidationTypes.CharacterSet);
			Labels = new DicomLabelCollection();
			// Interlocked gives each instance a distinct id even when images are created on
			// several threads.
			instanceId = Interlocked.Increment(ref defaultCacheCount);
			RotationBehaviour = RotationBehaviour.FixedCentrePoint;
		}

		private bool overlayVisible = (DicomGlobal.GetRegWord("ShowLabels", 1) > 0);
		#endregion

		public DicomImage()
		{
			DocumentControlFactory();
		}

		/// <summary>
		/// Allows a .NET bitmap to be used as a DicomImage for display purposes.
		/// </summary>
		/// <param name="Bitmap">The bitmap to import into the DicomImage</param>
		public DicomImage (Bitmap Bitmap)
		{
			DocumentControlFactory();
			// This replaces the default data set set up by DocumentControlFactory, and the
			// OnUpdate handler moves to the new one.
			DataSet = DicomDataSet.CreateBasic();
			Import(Bitmap);
		}
    }
}

using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Xml;
using WelroVo.Enums;

namespace WelroVo
{
    public partial class DicomImage : IDisposable
    {
        /// <summary>
        /// Gets or sets the requested display mode for the image.
        /// </summary>
        public DisplayMode DisplayMode
        {
            get
            {
                return this.displayMode;
            }
            set
            {
                this.displayMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the method used for caching the image.
        /// </summary>
        public DrawCacheMode DrawCacheMode
        {
            get
            {
                return drawCacheMode;
            }
            set
            {
                drawCacheMode = value;
            }
        }

        /// <summary>
        /// Gets or sets the VOI LUT function applied to the pixel values
        /// </summary>
        public VoiLUTFunction VOILUTFunction
        {
            get
            {
                return voiLutFunction;
            }
            set
            {
                voiLutFunction = value;
            }
        }

        /// <summary>
        /// Gets or sets whether cine frames are decoded in real time.
        /// </summary>
        public bool RealTimeCine
        {
            get
            {
                return realTimeCine;
            }
            set
            {
                realTimeCine = value;
            }
        }


        /// <summary>
        /// Gets or sets the stored default for real time cine
        /// </summary>
        public static bool DefaultRealTimeCine
        {
            get
            {
                // Any stored value above zero counts as true; a missing entry falls back to zero,
                // which is false.
                return DicomGlobal.GetRegWord("RealTimeCine", 0) > 0 ? true : false;
            }
            set
            {
                DicomGlobal.SetRegWord("RealTimeCine", value == true ? 1 : 0);
            }
        }


        public RotationBehaviour RotationBehaviour
        {
            get
            {
                return rotationBehaviour;
            }
            set
            {
                rotationBehaviour = value;
            }
        }

        /// <summary>
        /// Gets or sets a value that the consumer can use for storing extra information that related to this particular DicomImage.
        /// </summary>
        public object Tag
        {
            get
            {
                return lockObject;
            }
            set
            {
                lockObject = value;
            }
        }

        /// <summary>
        /// Gets or sets whether the shutter is shown
        /// </summary>
        public bool ShowShutter
        {
            get
            {
                return isVisible;
            }
            set
            {
                isVisible = value;
            }
        }


        internal void RemoveViewerControls()
        {
            // If more than one viewer holding a control still shows this image, leave the controls
            // alone; otherwise the controls of viewers that no longer show it are detached and
            // disposed.
            if (viewerControls.Keys.Count(IsInViewer) > 1)
                return;

            // Entries are collected first and removed afterwards, because removing from the
            // dictionary while enumerating it would throw.
            var remove = new List<KeyValuePair<DicomViewer, Control>>();

            foreach (var viewer in viewerControls)
            {
                // A viewer that still shows this image keeps its control.
                if (IsInViewer(viewer.Key))
                    continue;

                remove.Add(viewer);
                // The control is taken off the viewer before disposal so the viewer never keeps a
                // disposed child.
                viewer.Key.Controls.Remove(viewer.Value);
                viewer.Value.Dispose();
            }

            foreach (var oo in remove)
                viewerControls.Remove(oo.Key);
        }

        internal Control GetViewerControl(DicomViewer viewer, bool create)
        {
            Control fx = null;
            // Lookup, creation and registration happen under one lock, so two callers for the same
            // viewer cannot both create and add a control.
            lock (viewerControls)
            {
                if (viewerControls.ContainsKey(viewer))
                    return viewerControls[viewer];

                if (!create)
                    return null;

                // A control supplied by the viewer takes precedence; the built-in document
                // controls are only used when it returns null.
                fx = viewer.CreateLabelControl(this);
                if (fx == null)
                {
                    // Only encapsulated PDF and CDA SOP classes get a built-in control; any other
                    // class yields null and nothing is registered.
                    if (SOPClass == (string)DicomUIDs.SOPClasses.EncapsulatedPDF)
                        fx = CreateDocumentControl(viewer);
                    else if (SOPClass == (string)DicomUIDs.SOPClasses.EncapsulatedCDA)
                        fx = CdaViewRenderer();
                }

                if (fx != null)
                {
                    viewerControls.Add(viewer, fx);
                    // The viewer may already hold the returned control, so it is only added when
                    // absent to avoid adding it twice.
                    if (!viewer.Controls.Contains(fx))
                        viewer.Controls.Add(fx);
                }
            }

            return fx;
        }


        private Control CreateDocumentControl(DicomViewer viewer)
        {
            return PdfViewerLoader.CreatePdfViewer(viewer, this[Keyword.EncapsulatedDocument].ByteArrayData);
        }


        private Control CdaViewRenderer()
        {
            byte[] byteArrayData = this[Keyword.EncapsulatedDocument].ByteArrayData;
            // GetRandomFileName returns a bare name, so it is placed in the user's temporary
            // folder.
            var path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            // A null resolver stops the loaded XML from fetching external DTDs or entities.
            var xmlDocument = new XmlDocument() { XmlResolver = null };
            xmlDocument.Load(new MemoryStream(byteArrayData));
            // The stylesheet instruction must precede the root element for the browser to apply
            // the transform when the saved file is opened.
            if (!String.IsNullOrEmpty(CDAStyleSheet))
            {
                var xmlStyleSheet = xmlDocument.CreateProcessingInstruction("xml-stylesheet", "type=\"text/xsl\" href=\"" + CDAStyleSheet + "\"");
                xmlDocument.InsertBefore(xmlStyleSheet, xmlDocument.DocumentElement);
            }
            xmlDocument.Save(path);

            // The browser keeps the file path so the file it navigates to can be tracked after the
            // control is created.
            DocumentBrowser navigator = new DocumentBrowser()
            {
                TempPath = path
            };
            navigator.Navigate(path);
            return navigator;
        }


        public string CDAStyleSheet
        {
            get
            {
                return cacheKey;
            }
            set
            {
                cacheKey = value;
            }
        }

        /// <summary>
        /// Implicit conversion to DicomDataSet.
        /// </summary>
        public static implicit operator DicomDataSet(DicomImage im)
        {
            return im.dataSet;
        }

        public float CubicSplineAlpha
        {
            get
            {
                return brightnessLevel;
            }
            set
            {
                // Update only runs on an actual change, so assigning the same alpha repeatedly
                // costs nothing.
                if (brightnessLevel != value)
                {
                    brightnessLevel = value;
                    Update();
                }
            }
        }

        private static float[] BuildLut(int length)
        {
            return DicomHelpers.CreateFloatArray(length);
        }

        public bool Invert
        {
            get
            {
                return cacheEnabled;
            }
            set
            {
                // Changing inversion invalidates cached lookup tables; an unchanged value keeps
                // the cache.
                if (cacheEnabled != value)
                {
                    cacheEnabled = value;
                    ResetLookupTableCache();
                }
            }
        }

        /// <summary>
        /// Send the image to a DICOM peer using the store service.
        /// </summary>
        /// <param name="Node">The DNS or IP address of the peer</param>
        /// <param name="Port">The port number to send to</param>
        /// <param name="CallingAE">The calling application entity title</param>
        /// <param name="CalledAE">The called AE title</param>
        /// <returns></returns>
        public int Send(string Node, int Port, string CallingAE, string CalledAE)
        {
            return DataSet.Send(Node, Port, CallingAE, CalledAE);
        }

        /// <summary>
        /// Send the image to a DICOM peer using the store service.
        /// </summary>
        /// <param name="Node">The DNS or IP address of the peer</param>
        /// <param name="Port">The port number to send to</param>
        /// <param name="CallingAE">The calling application entity title</param>
        /// <param name="CalledAE">The called AE title</param>
        /// <param name="OfferedTS">A list of transfer syntaxes that should be offered to the peer</param>
        /// <returns></returns>
        public int Send(string Node, int Port, string CallingAE, string CalledAE, IEnumerable<string> OfferedTS)
        {
            return DataSet.Send(Node, Port, CallingAE, CalledAE, OfferedTS);
        }

        /// <summary>
        /// A shallow clone shares every reference field, including the dataset and the viewer
        /// controls, with the original; only a deep clone copies state through CopyState.
        /// </summary>
        public virtual object Clone(bool Deep)
        {
            DicomImage im = this.MemberwiseClone() as DicomImage;
            if (Deep)
                CopyState(this, im);

            return im;
        }

        /// <summary>
        /// Defaults to a shallow clone.
        /// </summary>
        public virtual object Clone()
        {
            return Clone(false);
        }

        /// <summary>
        /// Gets the underlying data of the image as a DicomDataSet. All changes made to individual elements in the dataset will be reflected back onto the image.
        /// </summary>
        public DicomDataSet DataSet
        {
            get
            {
                return dataSet;
            }
            set
            {
                // Unsubscribing from the old dataset first keeps it from clearing this image's
                // caches after being replaced.
                if (dataSet != null)
                    dataSet.OnUpdate -= OnDataSetUpdated;

                dataSet = value;

                // Subscribing means any element change in the dataset drops the cached pixel data,
                // which keeps the image in step with edits made through DataSet.
                if (dataSet != null)
                    dataSet.OnUpdate += OnDataSetUpdated;
            }
        }

        private void OnDataSetUpdated()
        {
            ClearCaches(CacheTypes.PixelData);
        }

        public virtual RectangleF Area
        {
            get
            {
                return ClipBounds;
            }
            set
            {
                // Assigning an equal rectangle returns early, so no invalidation or redraw
                // happens.
                if (ClipBounds == value)
                    return;

                // The old bounds are invalidated before being replaced, so the region the image
                // used to occupy is repainted too.
                RaiseInvalidateArea(ClipBounds);
                ClipBounds = value;
                RefreshDisplay();
            }
        }
    }
}

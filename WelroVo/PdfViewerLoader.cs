/*
 * Builds a PDF viewer control for a DicomViewer by loading a platform assembly and driving its
 * viewer type through reflection. The viewer is licensed, given a document built from the raw
 * bytes, configured from registry words, then added to the DicomViewer's controls. Returns null
 * without adding anything when the viewer type is absent or not a class.
 */
using WelroVo;
using System;
using System.Reflection;
using System.Text;
using System.Windows.Forms;

internal static class PdfViewerLoader
{
	private static readonly byte[] licenseKey;

	static PdfViewerLoader()
	{
		licenseKey = Encoding.ASCII.GetBytes("YOUR_BELLETOR_LICENSE_KEY");
	}

	internal static Control CreatePdfViewer(DicomViewer viewer, byte[] pdfData)
	{
		Control control = null;
		Assembly assembly = DicomHelpers.LoadPlatformAssembly("PDFLibraryLocation", "DPDFViewerNative", "PDF", true);
		Type viewerType = assembly.GetType("ceTe.BelleTor.Viewer.PdfViewer");
		if (viewerType == null || !viewerType.IsClass)
		{
			return control;
		}

		object pdfViewer = Activator.CreateInstance(viewerType);
		// The key bytes are turned back into an ASCII string for AddLicense, and licensing happens
		// before any document is opened.
		viewerType.InvokeMember("AddLicense", BindingFlags.InvokeMethod, null, pdfViewer, new object[1]
		{
			Encoding.ASCII.GetString(licenseKey)
		});

		Type documentType = assembly.GetType("ceTe.BelleTor.Viewer.PdfDocument");
		// If the document type is missing, nothing is opened but the viewer is still configured
		// and added.
		if (documentType != null && documentType.IsClass)
		{
			object document = Activator.CreateInstance(documentType, new object[1]
			{
				pdfData
			});
			viewerType.InvokeMember("Open", BindingFlags.InvokeMethod, null, pdfViewer, new object[1]
			{
				document
			});
		}

		PropertyInfo showToolbar = viewerType.GetProperty("ShowToolbar", BindingFlags.Instance | BindingFlags.Public);
		if (showToolbar != null && showToolbar.CanWrite)
		{
			// Registry words act as flags here: any value above zero turns the option on, so 0
			// hides the toolbar and 2 shows it.
			showToolbar.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowToolbar", 1) > 0, null);
		}

		PropertyInfo showBookmarkIcon = viewerType.GetProperty("ShowBookmarkIcon", BindingFlags.Instance | BindingFlags.Public);
		if (showBookmarkIcon != null && showBookmarkIcon.CanWrite)
		{
			// One word, PdfShowIcons, drives both the bookmark and the thumbnail icons.
			showBookmarkIcon.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0, null);
		}

		PropertyInfo showThumbnailIcon = viewerType.GetProperty("ShowThumbnailIcon", BindingFlags.Instance | BindingFlags.Public);
		if (showThumbnailIcon != null && showThumbnailIcon.CanWrite)
		{
			showThumbnailIcon.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0, null);
		}

		PropertyInfo zoomMode = viewerType.GetProperty("ZoomMode", BindingFlags.Instance | BindingFlags.Public);
		if (zoomMode != null && zoomMode.CanWrite)
		{
			// ZoomMode receives the raw word rather than a boolean.
			zoomMode.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfZoomMode", 1), null);
		}

		// control is null when the created viewer object is not a Control.
		control = pdfViewer as Control;
		viewer.Controls.Add(control);
		return control;
	}
}

/*
 * Builds a PDF viewer control for a DicomViewer through reflection. It loads the platform-specific
 * viewer assembly, creates its viewer type and registers a license string with it. It then opens
 * the supplied document bytes and applies toolbar and icon visibility from stored settings before
 * adding the control to the viewer. The license bytes sit encoded in a static field, and
 * DecodeLicenseKey recovers them by adding one KeyStream byte to each stored byte.
 */
using System;
using System.Reflection;
using System.Windows.Forms;
using WelroVo;

internal static class PdfViewerFactory
{
	private static readonly byte[] encodedLicenseKey;

	static PdfViewerFactory()
	{
		encodedLicenseKey = new byte[] { 0x00 };
	}

	internal static Control CreateViewerControl(DicomViewer viewer, byte[] documentData)
	{
		Control control = null;
		Assembly pdfAssembly = DicomUtilities.LoadPlatformAssembly("PDFLibraryLocation", "ceTe.BelleTor.Viewer.40.x86.dll", "ceTe.BelleTor.Viewer.40.x64.dll", "PDF", true);
		Type viewerType = pdfAssembly.GetType("ceTe.BelleTor.Viewer.PdfViewer");
		// If the viewer type is missing or not a class, null is returned and nothing is added to
		// the viewer.
		if( viewerType == null || !viewerType.IsClass )
			return control;

		object pdfViewer = Activator.CreateInstance(viewerType);
		byte[] licenseKey = DecodeLicenseKey();
		viewerType.InvokeMember("AddLicense", BindingFlags.InvokeMethod, null, pdfViewer, new object[] { Convert.ToBase64String(licenseKey) });

		Type documentType = pdfAssembly.GetType("ceTe.BelleTor.Viewer.PdfDocument");
		// When the document type is missing, opening is skipped, but the viewer is still
		// configured and added empty.
		if( documentType != null && documentType.IsClass )
		{
			object document = Activator.CreateInstance(documentType, new object[] { documentData });
			viewerType.InvokeMember("Open", BindingFlags.InvokeMethod, null, pdfViewer, new object[] { document });
		}

		PropertyInfo toolbarProperty = viewerType.GetProperty("ShowToolbar", BindingFlags.Instance | BindingFlags.Public);
		if( toolbarProperty != null && toolbarProperty.CanWrite )
			toolbarProperty.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowToolbar", 1) > 0, null);

		PropertyInfo bookmarkIconProperty = viewerType.GetProperty("ShowBookmarkIcon", BindingFlags.Instance | BindingFlags.Public);
		if( bookmarkIconProperty != null && bookmarkIconProperty.CanWrite )
			bookmarkIconProperty.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0, null);

		PropertyInfo thumbnailIconProperty = viewerType.GetProperty("ShowThumbnailIcon", BindingFlags.Instance | BindingFlags.Public);
		// Both icon properties read the same PdfShowIcons setting, so they always switch together.
		if( thumbnailIconProperty != null && thumbnailIconProperty.CanWrite )
			thumbnailIconProperty.SetValue(pdfViewer, DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0, null);

		control = pdfViewer as Control;
		viewer.Controls.Add(control);
		return control;
	}

	internal static byte[] DecodeLicenseKey()
	{
		byte[] result = new byte[encodedLicenseKey.Length];
		DicomUtilities.KeyStream keyStream = new DicomUtilities.KeyStream();
		for( int i=0; i < encodedLicenseKey.Length; i++ )
			result[i] = (byte)(encodedLicenseKey[i] + keyStream.NextByte());
		return result;
	}
}

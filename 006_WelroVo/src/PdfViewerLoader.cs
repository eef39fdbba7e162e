/*
 * Loads a PDF viewer control from an external assembly through reflection, licenses it, opens the
 * given PDF bytes in it, applies stored display settings, and adds it to the supplied viewer.
 * DecodeLicenseKey rebuilds the license bytes, which LoadPdfViewer passes to AddLicense as base64
 * before opening the document.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

internal static class PdfViewerLoader
{
    // Placeholder: the encoded BelleTor viewer license key goes here.
    private static readonly byte[] EncodedLicenseKey = new byte[0];

    internal static Control LoadPdfViewer(WelroVo.DicomViewer viewer, byte[] pdfData)
    {
        Control control = null;
        Assembly assembly = ImageUtilities.LoadAssembly("PDFLibraryLocation", "ceTe.BelleTor.Viewer.35.x86.dll", "ceTe.BelleTor.Viewer.35.x64.dll", "PDF", true);
        Type viewerType = assembly.GetType("ceTe.BelleTor.Viewer.PdfViewer");
        // Returning here yields null, and nothing is added to the viewer.
        if (viewerType == null || !viewerType.IsClass)
        {
            return control;
        }

        object target = Activator.CreateInstance(viewerType);
        byte[] registrationCode = DecodeLicenseKey();
        // The license is applied on the new instance before any document is opened.
        viewerType.InvokeMember("AddLicense", BindingFlags.InvokeMethod, null, target, new object[1]
        {
            Convert.ToBase64String(registrationCode)
        });

        Type documentType = assembly.GetType("ceTe.BelleTor.Viewer.PdfDocument");
        // Without the document type, the viewer is still configured and added, just with no
        // document open.
        if (documentType != null && documentType.IsClass)
        {
            object document = Activator.CreateInstance(documentType, new object[] { pdfData });
            viewerType.InvokeMember("Open", BindingFlags.InvokeMethod, null, target, new object[1]
            {
                document
            });
        }

        PropertyInfo showToolbarProperty = viewerType.GetProperty("ShowToolbar", BindingFlags.Instance | BindingFlags.Public);
        if (showToolbarProperty != null && showToolbarProperty.CanWrite)
        {
            // The toolbar shows only when the PdfShowToolbar setting from GetRegWord is above
            // zero.
            showToolbarProperty.SetValue(target, (object)(WelroVo.DicomGlobal.GetRegWord("PdfShowToolbar", 1) > 0), (object[])null);
        }

        PropertyInfo showBookmarkIconProperty = viewerType.GetProperty("ShowBookmarkIcon", BindingFlags.Instance | BindingFlags.Public);
        if (showBookmarkIconProperty != null && showBookmarkIconProperty.CanWrite)
        {
            // PdfShowIcons governs both the bookmark icon here and the thumbnail icon below.
            showBookmarkIconProperty.SetValue(target, (object)(WelroVo.DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0), (object[])null);
        }

        PropertyInfo showThumbnailIconProperty = viewerType.GetProperty("ShowThumbnailIcon", BindingFlags.Instance | BindingFlags.Public);
        if (showThumbnailIconProperty != null && showThumbnailIconProperty.CanWrite)
        {
            showThumbnailIconProperty.SetValue(target, (object)(WelroVo.DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0), (object[])null);
        }

        control = target as Control;
        viewer.Controls.Add(control);
        return control;
    }

    internal static byte[] DecodeLicenseKey()
    {
        byte[] array = new byte[EncodedLicenseKey.Length];
        // A new generator is made on each call, and its values are consumed in order.
        ImageUtilities.XorShiftRandom random = new ImageUtilities.XorShiftRandom();
        for (int i = 0; i < EncodedLicenseKey.Length; i++)
        {
            // Each byte is the stored byte plus the next value from a(), with the cast keeping
            // only the low 8 bits, e.g. 200 + 100 = 300 gives 44.
            array[i] = (byte)(EncodedLicenseKey[i] + random.a());
        }
        return array;
    }
}

/*
 * Creates a PDF viewer control from a library loaded at run time, licenses it, opens a byte buffer
 * in it and adds it to a DicomViewer. HostPdf loads the assembly through
 * ArrayFactory.RegisterObject and creates the viewer by reflection. It then passes the viewer the
 * Base64 form of DecodeLicense's output and opens the buffer as a document. Finally it sets the
 * toolbar and icon flags from DicomGlobal.GetRegWord values before adding the control.
 */
using System;
using System.Reflection;
using System.Windows.Forms;

using WelroVo;

internal static class PdfViewerFactory
{
    #region Advanced Dicom Viewing Tools

    internal static Control HostPdf(DicomViewer viewer, byte[] buffer)
    {
        Control pdfViewer = null;

        Assembly pdfAssembly = ArrayFactory.RegisterObject("PDFLibraryLocation",
            "ceTe.BelleTor.Viewer.40.x86.dll",
            "ceTe.BelleTor.Viewer.40.x64.dll", "PDF", true);

        var pdfViewerType = pdfAssembly.GetType("ceTe.BelleTor.Viewer.PdfViewer");

        // Returns null when the viewer type is absent or not a class, and nothing is added to the
        // viewer.
        if (pdfViewerType == null || !pdfViewerType.IsClass) return pdfViewer;

        object instance = null;

        instance = Activator.CreateInstance(pdfViewerType);

        byte[] sample_license = DecodeLicense();
        // The decoded licence bytes reach the viewer only as a Base64 string through its
        // AddLicense method.
        pdfViewerType.InvokeMember("AddLicense", BindingFlags.InvokeMethod, null, instance, new object[] { Convert.ToBase64String(sample_license) });

        var pdfDocumentType = pdfAssembly.GetType("ceTe.BelleTor.Viewer.PdfDocument");

        // If the document type is missing, the viewer is still added and returned, just without a
        // document.
        if (pdfDocumentType != null && pdfDocumentType.IsClass)
        {
            object pdfDocument = Activator.CreateInstance(pdfDocumentType, new object[] { buffer });
            pdfViewerType.InvokeMember("Open", BindingFlags.InvokeMethod, null, instance, new object[] { pdfDocument });
        }

        var property = pdfViewerType.GetProperty("ShowToolbar",
            BindingFlags.Instance | BindingFlags.Public);
        if (property != null)
        {
            // Any stored value above zero shows the toolbar, so the default of 1 shows it and 0
            // hides it; a missing or read-only property is skipped.
            if (property.CanWrite) property.SetValue(instance, (DicomGlobal.GetRegWord("PdfShowToolbar", 1) > 0), null);
        }
        property = pdfViewerType.GetProperty("ShowBookmarkIcon",
            BindingFlags.Instance | BindingFlags.Public);
        if (property != null)
        {
            // Bookmark and thumbnail icons share the single PdfShowIcons setting.
            if (property.CanWrite) property.SetValue(instance, (DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0), null);
        }
        property = pdfViewerType.GetProperty("ShowThumbnailIcon",
            BindingFlags.Instance | BindingFlags.Public);
        if (property != null)
        {
            if (property.CanWrite) property.SetValue(instance, (DicomGlobal.GetRegWord("PdfShowIcons", 1) > 0), null);
        }

        // The as cast yields null when the created instance is not a Control.
        pdfViewer = instance as Control;
        viewer.Controls.Add(pdfViewer);

        return pdfViewer;
    }

    #endregion

    /// <summary>
    /// Adds each EncodedLicense byte to the next byte of a new KeyStream, keeping only the low
    /// eight bits, so 0xF0 plus 0x20 gives 0x10.
    /// </summary>
    internal static byte[] DecodeLicense()
    {
        var array = new byte[EncodedLicense.Length];
        var keyStream = new ArrayFactory.KeyStream();
        for (int i = 0; i < EncodedLicense.Length; i++)
        {
            array[i] = unchecked((byte)(EncodedLicense[i] + keyStream.NextByte()));
        }
        return array;
    }

    static readonly byte[] EncodedLicense = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
}

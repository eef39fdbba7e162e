using System.Drawing;
using System.Drawing.Printing;
using ceTe.BelleTor.Viewer;

internal partial class PagePrinter
{
    /// <summary>
    /// Prints the current page. PagePrinting is raised first; a handler that cancels it stops the
    /// job before this page is drawn.
    /// </summary>
    private unsafe void PrintCurrentPage(PrintPageEventArgs e)
    {
        PageItem item = this.pages[this.currentIndex];
        PagePrintingEventArgs args = new PagePrintingEventArgs(this.loader.Document, item.Index);
        this.loader.Panel.Viewer.RaisePagePrinting(args);
        if (args.CancelPrintingPage)
        {
            this.stopRequested = true;
            return;
        }
        SizeF size = this.loader.Document.GetPageSize(item.Index);
        PageHandle page = new PageHandle(e.Graphics);
        try
        {
            this.PrintPage(&page, item.Index, NativeMethods.GetDeviceCaps(&page, 110), NativeMethods.GetDeviceCaps(&page, 111), size.Width, size.Height);
        }
        finally
        {
            page.Free();
        }
    }

    /// <summary>
    /// Moves to the next page; after the last one DocumentPrinted is raised and false returned.
    /// </summary>
    private bool MoveToNextPage()
    {
        this.currentIndex++;
        if (this.currentIndex < this.pages.Length)
        {
            return true;
        }
        this.finished = true;
        this.loader.Panel.Viewer.RaiseDocumentPrinted(new DocumentPrintedEventArgs(this.loader.Document));
        return false;
    }
}

/// <summary>
/// A page to print; the index is zero-based.
/// </summary>
internal class PageItem
{
    internal int Index;

    internal PageItem(int index)
    {
        this.Index = index;
    }
}

/// <summary>
/// No code reads a printer's layout; the type stands for the value PagePrinter.Layout holds.
/// </summary>
internal class PageLayout
{
}

/// <summary>
/// PrintableArea places pages on the printable area, PhysicalPage on the paper, less the hard
/// margins.
/// </summary>
internal enum PrintMode
{
    PrintableArea,
    PhysicalPage
}

/// <summary>
/// Where a page lies across the area.
/// </summary>
internal enum HorizontalAlignment
{
    Right,
    Centre,
    Left
}

/// <summary>
/// Where a page lies down the area.
/// </summary>
internal enum VerticalAlignment
{
    Bottom,
    Centre,
    Top
}

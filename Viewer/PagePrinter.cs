/*
 * Prints a sequence of cached pages from the System.Drawing.Printing page event, placing each one
 * on the sheet according to the fit flags, the print mode and the two alignments. OnPrintPage
 * handles each event by printing the current page. It then either honours a stop request or lets
 * MoveToNextPage decide whether more pages follow. The PrintPage overloads measure the page at the
 * requested scale and pick one of four placement routines: Fit or Place in the default print mode,
 * FitWithMargins or PlaceWithMargins otherwise. Every placement routine works out an x, y origin
 * from the shared alignment fields, draws through the cache entry for the page index, and then
 * unpins that index.
 */
using ceTe.BelleTor.Viewer;
using System.Runtime.InteropServices;
using System.Drawing.Printing;

internal partial class PagePrinter
{
    // Fields
    private bool stopRequested;
    /// <summary>
    /// The constructor leaves this at 0; it can be read and changed only through CurrentIndex.
    /// </summary>
    private int currentIndex;
    private int pageCount;
    /// <summary>
    /// The shrink and expand conditions exclude each other. Shrinking needs one side larger than
    /// the target, and expanding needs both sides smaller, so either flag only adds cases that
    /// reach the same uniform fit routine. A page that matches the target exactly on one side and
    /// is smaller on the other is never scaled.
    /// </summary>
    private bool shrinkToFit;
    private bool expandToFit;
    private PageLoader loader;
    private HorizontalAlignment horizontalAlignment;
    /// <summary>
    /// Passed to the render call as option 1 when true and 0 when false; no other option value is
    /// produced.
    /// </summary>
    private bool renderOption;
    private VerticalAlignment verticalAlignment;
    /// <summary>
    /// Only compared with its default value. The default selects the printable-size path without
    /// margin offsets; any other value uses the caller's area and subtracts the margins.
    /// </summary>
    private PrintMode printMode;
    /// <summary>
    /// Indexed by page index to reach the entry that draws the page; every placement routine unpins
    /// that same index after drawing.
    /// </summary>
    private ResourceCache cache;
    private PageItem[] pages;
    private PageLayout layout;
    private bool started;
    private bool finished;
    // Methods
    internal PagePrinter(PageLoader loader, ResourceCache cache, PageItem[] pages, [MarshalAs(UnmanagedType.U1)] bool shrinkToFit, [MarshalAs(UnmanagedType.U1)] bool expandToFit, [MarshalAs(UnmanagedType.U1)] bool renderOption, PrintMode printMode)
    {
        // Arguments are stored as given with no checks; Layout stays null and currentIndex stays 0
        // until set through their properties.
        this.loader = loader;
        this.cache = cache;
        this.pages = pages;
        this.shrinkToFit = shrinkToFit;
        this.expandToFit = expandToFit;
        this.renderOption = renderOption;
        this.printMode = printMode;
        // Both alignments start centred.
        this.horizontalAlignment = HorizontalAlignment.Centre;
        this.verticalAlignment = VerticalAlignment.Centre;
    }

    /// <summary>
    /// The page is printed before the stop check, so a stop request still lets the current page
    /// come out. The printing system keeps raising this event for as long as HasMorePages is left
    /// true.
    /// </summary>
    internal void OnPrintPage(object sender, PrintPageEventArgs e)
    {
        this.PrintCurrentPage(e);
        // A stop request ends the job after the current page and is then cleared so the next job
        // starts fresh.
        if (this.stopRequested)
        {
            this.stopRequested = false;
            e.HasMorePages = false;
        }
        else
        {
            // The result of MoveToNextPage alone decides whether another PrintPage event follows.
            e.HasMorePages = this.MoveToNextPage();
        }
    }

    // Properties
    internal PageItem[] Pages
    {
        get
        {
            return this.pages;
        }
        set
        {
            this.pages = value;
        }
    }

    internal bool ShrinkToFit
    {
        [return: MarshalAs(UnmanagedType.U1)]
        get
        {
            return this.shrinkToFit;
        }
        [param: MarshalAs(UnmanagedType.U1)]
        set
        {
            this.shrinkToFit = value;
        }
    }

    internal PageLayout Layout
    {
        get
        {
            return this.layout;
        }
        set
        {
            this.layout = value;
        }
    }

    internal int CurrentIndex
    {
        get
        {
            return this.currentIndex;
        }
        set
        {
            this.currentIndex = value;
        }
    }

    // Methods
    private unsafe void PlaceScaled(PageHandle* page, int index, int areaWidth, int areaHeight, double scaleX, double scaleY)
    {
        int x;
        int y;
        int marginX = NativeMethods.GetDeviceCaps(page, 112);
        int marginY = NativeMethods.GetDeviceCaps(page, 113);
        // Page size is in points; multiplying by the device resolution and dividing by 72 gives
        // device units, e.g. 612 pt at 600 dpi becomes 5100.
        int width = (int)((NativeMethods.GetDeviceCaps(page, 88) * scaleX) / 72.0);
        int height = (int)((NativeMethods.GetDeviceCaps(page, 90) * scaleY) / 72.0);
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                // For Left alignment the origin is shifted back by the hard margin, so the page
                // lands at the physical paper edge.
                x = -marginX;
                break;

            case HorizontalAlignment.Centre:
                // Centring: with an area of 800 and a width of 600 the free 200 is split, giving x
                // = 100 - marginX.
                x = ((areaWidth - width) / 2) - marginX;
                break;

            default:
                x = (areaWidth - width) - marginX;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = -marginY;
                break;

            case VerticalAlignment.Centre:
                y = ((areaHeight - height) / 2) - marginY;
                break;

            default:
                y = (areaHeight - height) - marginY;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        // The sixth argument is the rotation, fixed at 0 here and taken from the parameter in the
        // other overloads.
        this.cache[index].a(page, x, y, width, height, 0, options);
        // The page was pinned for rendering; unpinning afterwards lets Trim evict it.
        this.cache.Unpin(index);
    }

    /// <summary>
    /// The scale parameters come in the order scaleY, scaleX, the reverse of the overload above.
    /// </summary>
    private unsafe void PlaceScaled(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, double scaleY, double scaleX)
    {
        int x;
        int y;
        int marginX = NativeMethods.GetDeviceCaps(page, 112);
        int marginY = NativeMethods.GetDeviceCaps(page, 113);
        int width = (int)((NativeMethods.GetDeviceCaps(page, 88) * scaleX) / 72.0);
        int height = (int)((NativeMethods.GetDeviceCaps(page, 90) * scaleY) / 72.0);
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                x = -marginX;
                break;

            case HorizontalAlignment.Centre:
                x = ((areaWidth - width) / 2) - marginX;
                break;

            default:
                x = (areaWidth - width) - marginX;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = -marginY;
                break;

            case VerticalAlignment.Centre:
                y = ((areaHeight - height) / 2) - marginY;
                break;

            default:
                y = (areaHeight - height) - marginY;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        // Unlike the first overload, the rotation parameter is forwarded; the alignment arithmetic
        // is identical.
        this.cache[index].a(page, x, y, width, height, rotation, options);
        this.cache.Unpin(index);
    }

    /// <summary>
    /// Measures the page at the given scale, then tests it against the target area. Example in the
    /// default mode: printable 4800x6600, measured 5100x6600, shrinkToFit set. Since 5100 exceeds
    /// 4800, Fit runs and scales by min(4800/5100, 6600/6600), giving about 4800x6211.
    /// </summary>
    private unsafe void PrintPage(PageHandle* page, int index, int areaWidth, int areaHeight, double scaleX, double scaleY)
    {
        int width = (int)((NativeMethods.GetDeviceCaps(page, 88) * scaleX) / 72.0);
        int height = (int)((NativeMethods.GetDeviceCaps(page, 90) * scaleY) / 72.0);
        // The default mode fits against the printable size the page reports and places without
        // hard-margin offsets; other modes use the given area and subtract the margins.
        if (this.printMode == default(PrintMode))
        {
            // In this branch the areaWidth and areaHeight arguments go unused; the printable size
            // read from the page replaces them.
            int printableWidth = NativeMethods.GetDeviceCaps(page, 8);
            int printableHeight = NativeMethods.GetDeviceCaps(page, 10);
            // Shrink applies when either side is too large; expand applies only when both sides
            // are smaller than the target.
            if ((this.shrinkToFit && ((width > printableWidth) || (height > printableHeight))) || ((this.expandToFit && (width < printableWidth)) && (height < printableHeight)))
            {
                this.Fit(page, index, 0, printableWidth, printableHeight, width, height);
            }
            else
            {
                this.Place(page, index, 0, printableWidth, printableHeight, width, height);
            }
        }
        else if ((this.shrinkToFit && ((width > areaWidth) || (height > areaHeight))) || ((this.expandToFit && (width < areaWidth)) && (height < areaHeight)))
        {
            this.FitWithMargins(page, index, 0, areaWidth, areaHeight, width, height);
        }
        else
        {
            this.PlaceWithMargins(page, index, 0, areaWidth, areaHeight, width, height);
        }
    }

    /// <summary>
    /// Mirrors the unrotated overload, but the rotation is passed on to whichever placement routine
    /// is chosen.
    /// </summary>
    private unsafe void PrintPage(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, double scaleX, double scaleY)
    {
        // For a rotated page the width and height are swapped before the test, so the rotated
        // footprint is what gets checked against the area.
        int pageWidth = NativeMethods.GetDeviceCaps(page, 88);
        int height = (int)((NativeMethods.GetDeviceCaps(page, 90) * scaleY) / 72.0);
        // Each side is scaled by its own factor before the swap, so scaleX still applies to the
        // unrotated width.
        int width = (int)((pageWidth * scaleX) / 72.0);
        if (this.printMode == default(PrintMode))
        {
            int printableWidth = NativeMethods.GetDeviceCaps(page, 8);
            int printableHeight = NativeMethods.GetDeviceCaps(page, 10);
            if ((this.shrinkToFit && ((height > printableWidth) || (width > printableHeight))) || ((this.expandToFit && (height < printableWidth)) && (width < printableHeight)))
            {
                this.Fit(page, index, rotation, printableWidth, printableHeight, height, width);
            }
            else
            {
                this.Place(page, index, rotation, printableWidth, printableHeight, height, width);
            }
        }
        else if ((this.shrinkToFit && ((height > areaWidth) || (width > areaHeight))) || ((this.expandToFit && (height < areaWidth)) && (width < areaHeight)))
        {
            this.FitWithMargins(page, index, rotation, areaWidth, areaHeight, height, width);
        }
        else
        {
            this.PlaceWithMargins(page, index, rotation, areaWidth, areaHeight, height, width);
        }
    }

    private unsafe void FitWithMargins(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, int width, int height)
    {
        int x;
        int y;
        float sourceWidth = width;
        // A uniform scale of min(areaW/w, areaH/h) keeps the aspect ratio; 1000x500 into 800x800
        // gives 0.8, so 800x400. A zero width or height gives infinite ratios.
        float ratioX = areaWidth / sourceWidth;
        float sourceHeight = height;
        float ratioY = areaHeight / sourceHeight;
        float scale = ratioX;
        if (ratioY < ratioX)
        {
            scale = ratioY;
        }
        // The cast to int truncates, so a fitted side can come out one unit short of the area when
        // the product lands just below a whole number.
        int fitWidth = (int)(sourceWidth * scale);
        int fitHeight = (int)(sourceHeight * scale);
        // Margins are applied only after fitting, so the fitted size uses the full area and just
        // the origin is shifted by the margins.
        int marginX = NativeMethods.GetDeviceCaps(page, 112);
        int marginY = NativeMethods.GetDeviceCaps(page, 113);
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                x = -marginX;
                break;

            case HorizontalAlignment.Centre:
                x = ((areaWidth - fitWidth) / 2) - marginX;
                break;

            default:
                // Right alignment subtracts the margin before the width, so the page's right edge
                // sits at areaWidth - marginX.
                x = (areaWidth - marginX) - fitWidth;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = -marginY;
                break;

            case VerticalAlignment.Centre:
                y = ((areaHeight - fitHeight) / 2) - marginY;
                break;

            default:
                y = (areaHeight - marginY) - fitHeight;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        this.cache[index].a(page, x, y, fitWidth, fitHeight, rotation, options);
        this.cache.Unpin(index);
    }

    /// <summary>
    /// Uses the same uniform scaling as FitWithMargins, but the origin is relative to the printable
    /// area with no margin offsets; it is called from the default-mode branches.
    /// </summary>
    private unsafe void Fit(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, int width, int height)
    {
        int x;
        int y;
        float sourceWidth = width;
        float ratioX = areaWidth / sourceWidth;
        float sourceHeight = height;
        float ratioY = areaHeight / sourceHeight;
        float scale = ratioX;
        if (ratioY < ratioX)
        {
            scale = ratioY;
        }
        int fitWidth = (int)(sourceWidth * scale);
        int fitHeight = (int)(sourceHeight * scale);
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                x = 0;
                break;

            case HorizontalAlignment.Centre:
                // The fitted page is centred in the leftover space with no margin adjustment,
                // because this mode uses the printable area.
                x = (areaWidth - fitWidth) / 2;
                break;

            default:
                x = areaWidth - fitWidth;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = 0;
                break;

            case VerticalAlignment.Centre:
                // Integer division rounds toward zero, so an odd leftover loses a unit: 201 spare
                // units give an offset of 100.
                y = (areaHeight - fitHeight) / 2;
                break;

            default:
                y = areaHeight - fitHeight;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        this.cache[index].a(page, x, y, fitWidth, fitHeight, rotation, options);
        this.cache.Unpin(index);
    }

    /// <summary>
    /// Draws at the measured size without scaling, so a page larger than the area runs past it; the
    /// origin is shifted by the margins as in FitWithMargins.
    /// </summary>
    private unsafe void PlaceWithMargins(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, int width, int height)
    {
        int x;
        int y;
        int marginX = NativeMethods.GetDeviceCaps(page, 112);
        int marginY = NativeMethods.GetDeviceCaps(page, 113);
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                x = -marginX;
                break;

            case HorizontalAlignment.Centre:
                x = ((areaWidth - width) / 2) - marginX;
                break;

            default:
                // Subtracting the margin before the width gives the same value as the first
                // PlaceScaled overload, since the order of integer subtractions does not change
                // the result.
                x = (areaWidth - marginX) - width;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = -marginY;
                break;

            case VerticalAlignment.Centre:
                y = ((areaHeight - height) / 2) - marginY;
                break;

            default:
                y = (areaHeight - marginY) - height;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        this.cache[index].a(page, x, y, width, height, rotation, options);
        this.cache.Unpin(index);
    }

    /// <summary>
    /// The plainest placement: measured size, printable-area origin, no scaling and no margins. It
    /// runs in the default mode when neither fit condition holds.
    /// </summary>
    private unsafe void Place(PageHandle* page, int index, int rotation, int areaWidth, int areaHeight, int width, int height)
    {
        int x;
        int y;
        switch (this.horizontalAlignment)
        {
            case HorizontalAlignment.Left:
                x = 0;
                break;

            case HorizontalAlignment.Centre:
                // When the page is larger than the area, centring gives a negative offset and the
                // page overhangs both sides equally.
                x = (areaWidth - width) / 2;
                break;

            default:
                x = areaWidth - width;
                break;
        }
        switch (this.verticalAlignment)
        {
            case VerticalAlignment.Top:
                y = 0;
                break;

            case VerticalAlignment.Centre:
                y = (areaHeight - height) / 2;
                break;

            default:
                y = areaHeight - height;
                break;
        }
        int options = 0;
        if (this.renderOption)
        {
            options = 1;
        }
        // Unpin follows the draw so that the entry stays pinned, and is therefore skipped by Trim,
        // until drawing has finished.
        this.cache[index].a(page, x, y, width, height, rotation, options);
        this.cache.Unpin(index);
    }
}

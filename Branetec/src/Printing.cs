/*
 * Prints a document tab by rasterizing each selected page and handing the bitmaps to the WPF print
 * dialog. Print checks the document's permissions and shows the dialog. It then turns the dialog's
 * selection into zero-based page indices and builds a Paginator from the printable area and a
 * resolution taken from the print ticket. The Paginator renders a page only when WPF asks for it,
 * turning the page a quarter turn when its orientation differs from the sheet's, and centering it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalleTor;

namespace Branetec;

/// <summary>
/// Printing through the document's full-quality page render. The
/// DocumentPaginator hands pages to WPF's own print pipeline, so whatever printer
/// driver is installed does the device work.
/// </summary>
public static class Printing
{
    public static void Print(DocTab tab)
    {
        // Commits any edit still in progress before any page is rendered; tabs with no pending
        // edit skip this.
        tab.CommitPendingEdit?.Invoke();
        // Permissions are consulted only for restricted documents; an unrestricted document always
        // prints.
        if (tab.Security.Restricted && !tab.Security.Permissions.Printing)
        { AppModel.Shared.Show("The owner of this document doesn't allow printing.", true); return; }

        var dlg = new PrintDialog
        {
            UserPageRangeEnabled = true, CurrentPageEnabled = true,
            MinPage = 1, MaxPage = (uint)tab.PageCount, PageRange = new PageRange(1, tab.PageCount),
        };
        if (dlg.ShowDialog() != true) return;

        // The dialog's one-based range becomes zero-based indices: PageFrom 3 and PageTo 5 give
        // Range(2, 3), which is 2, 3 and 4. Math.Max keeps at least one page, so From 5 and To 3
        // yields only index 4.
        List<int> pages = dlg.PageRangeSelection switch
        {
            PageRangeSelection.UserPages => Enumerable.Range(dlg.PageRange.PageFrom - 1, Math.Max(1, dlg.PageRange.PageTo - dlg.PageRange.PageFrom + 1)).ToList(),
            PageRangeSelection.CurrentPage => new List<int> { tab.CurrentPage },
            _ => Enumerable.Range(0, tab.PageCount).ToList(),
        };
        // Drops indices outside the document, such as a range past the last page, so the list can
        // end up empty.
        pages = pages.Where(p => p >= 0 && p < tab.PageCount).ToList();

        try
        {
            var paginator = new Paginator(tab.Doc, pages, new Size(dlg.PrintableAreaWidth, dlg.PrintableAreaHeight), PrintDpi(dlg));
            dlg.PrintDocument(paginator, tab.Title);
            AppModel.Shared.Show($"Sent {pages.Count} page(s) to the printer");
        }
        catch (Exception ex) { AppModel.Shared.Show("Printing failed: " + ex.Message, true); }
    }

    private static double PrintDpi(PrintDialog dlg)
    {
        // Uses the ticket's horizontal resolution, or 300 when none is set, clamped to 150–600;
        // any exception while reading the ticket also gives 300.
        try { return Math.Clamp(dlg.PrintTicket.PageResolution?.X ?? 300, 150, 600); }
        catch { return 300; }
    }

    private sealed class Paginator : DocumentPaginator
    {
        private readonly ZDocument doc;
        private readonly List<int> pages;
        private readonly double dpi;
        /// <summary>
        /// Not readonly because the PageSize setter replaces it.
        /// </summary>
        private Size size;

        public Paginator(ZDocument doc, List<int> pages, Size size, double dpi)
        { this.doc = doc; this.pages = pages; this.size = size; this.dpi = dpi; }

        public override DocumentPage GetPage(int pageNumber)
        {
            // pageNumber is the paginator's own zero-based position, mapped to a real document
            // page through pages.
            int p = pages[pageNumber];
            var g = doc.Geometry(p);
            // Rotation is needed when the page is landscape and the printable area is portrait, or
            // the reverse.
            bool rotate = (g.Width > g.Height) != (size.Width > size.Height);
            // Scale to fit the printable area, keeping the PDF's aspect.
            double fit = Math.Min(size.Width / (g.Width * 96 / 72), size.Height / (g.Height * 96 / 72));
            // When rotated, the page's width is fitted against the area's height. A 612×792 pt
            // page is 816×1056 DIPs; on a 1056×816 area, fit is min(1056/1056, 816/816) = 1.
            if (rotate) fit = Math.Min(size.Width / (g.Height * 96 / 72), size.Height / (g.Width * 96 / 72));
            // Pixels are points / 72 × dpi, with fit capped at 1 so a page is never rasterized
            // larger than its natural size. For example, 612 pt at 300 dpi with a fit of 0.9 gives
            // 2295 px.
            int pxW = (int)(g.Width / 72 * dpi * Math.Min(1, fit)), pxH = (int)(g.Height / 72 * dpi * Math.Min(1, fit));
            pxW = Math.Clamp(pxW, 1, 9000); pxH = Math.Clamp(pxH, 1, 9000);

            byte[] bgra = doc.Pdfium.Render(p, pxW, pxH, annotations: true, printing: true);
            var img = BitmapSource.Create(pxW, pxH, 96, 96, PixelFormats.Pbgra32, null, bgra, pxW * 4);

            // The drawn size uses the uncapped fit, so a page smaller than the area is stretched
            // to fill it.
            double outW = g.Width * 96 / 72 * fit, outH = g.Height * 96 / 72 * fit;
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                if (rotate)
                {
                    // RotateTransform(90) maps the image into negative x. Shifting it right by
                    // outH plus the centering margin brings it back onto the sheet, centered.
                    dc.PushTransform(new TranslateTransform((size.Width - outH) / 2 + outH, (size.Height - outW) / 2));
                    dc.PushTransform(new RotateTransform(90));
                    dc.DrawImage(img, new Rect(0, 0, outW, outH));
                }
                else dc.DrawImage(img, new Rect((size.Width - outW) / 2, (size.Height - outH) / 2, outW, outH));
            }
            // Both the bleed box and the content box span the whole sheet.
            return new DocumentPage(visual, size, new Rect(size), new Rect(size));
        }

        public override bool IsPageCountValid => true;
        public override int PageCount => pages.Count;
        public override Size PageSize { get => size; set => size = value; }
        public override IDocumentPaginatorSource? Source => null;
    }
}

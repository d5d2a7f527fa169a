/*
 * Wraps an existing document paginator so that each printed invoice page is drawn unchanged and
 * then overlaid with a footer and, from the second page on, a running header. Page count, size and
 * source pass straight through to the wrapped paginator, and only GetPage composes a new visual.
 * InvoicePayment carries one payment line as ready-formatted strings.
 */
namespace Bravivia.Desktop;

using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using ZXing;
using ZXing.Common;

internal sealed class InvoicePaginator : DocumentPaginator
{
    private readonly DocumentPaginator source;
    private readonly InvoicePresentation invoice;
    private readonly Thickness margin;
    public InvoicePaginator(DocumentPaginator source, InvoicePresentation invoice, Thickness margin)
    {
        this.source = source; this.invoice = invoice; this.margin = margin;
    }
    public override bool IsPageCountValid => source.IsPageCountValid;
    public override int PageCount => source.PageCount;
    public override Size PageSize { get => source.PageSize; set => source.PageSize = value; }
    public override IDocumentPaginatorSource? Source => source.Source;
    public override void ComputePageCount() => source.ComputePageCount();
    /// <summary>
    /// Draws the source page through a VisualBrush at its own size, aligned top-left and
    /// unstretched. It then adds footer text 19 units above the bottom edge: the document number at
    /// the left margin and the page counter right-aligned. For pageNumber 1 of 3, the counter reads
    /// page 2 of 3 and starts at the page width minus the right margin minus its measured width.
    /// </summary>
    public override DocumentPage GetPage(int pageNumber)
    {
        var page = source.GetPage(pageNumber);
        // Missing pages are returned as they are, with nothing drawn over them.
        if (page == DocumentPage.Missing) return page;
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            dc.DrawRectangle(new VisualBrush(page.Visual) { Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top }, null, new Rect(page.Size));
            var brush = new SolidColorBrush(Color.FromRgb(96, 113, 122));
            // All overlay text goes through L.T and uses the English or Lebanese Arabic culture
            // according to L.IsEnglish, at size 9 in Segoe UI with a pixels-per-dip of 1. Only
            // texts flagged arabic follow L.Flow, so numbers and dates stay left-to-right.
            FormattedText Format(string text, bool arabic) => new(L.T(text),
                System.Globalization.CultureInfo.GetCultureInfo(L.IsEnglish ? "en-GB" : "ar-LB"),
                arabic ? L.Flow : FlowDirection.LeftToRight, new Typeface("Segoe UI"), 9, brush, 1);
            var footer = Format(invoice.Document.Number, false);
            dc.DrawText(footer, new Point(margin.Left, page.Size.Height - 19));
            var count = Format("صفحة " + (pageNumber + 1) + " من " + PageCount, true);
            dc.DrawText(count, new Point(page.Size.Width - margin.Right - count.Width, page.Size.Height - 19));
            // Continuation pages get the company name right-aligned and the number with the date
            // at the left, 2 units from the top, above a 0.5-wide rule drawn at 17.
            if (pageNumber > 0)
            {
                var company = Format(invoice.Company, true);
                dc.DrawText(company, new Point(page.Size.Width - margin.Right - company.Width, 2));
                var reference = Format(invoice.Document.Number + " • " + invoice.Date, false);
                dc.DrawText(reference, new Point(margin.Left, 2));
                dc.DrawLine(new Pen(brush, 0.5), new Point(margin.Left, 17), new Point(page.Size.Width - margin.Right, 17));
            }
        }
        // The new page keeps the source page's size, bleed box and content box.
        return new DocumentPage(visual, page.Size, page.BleedBox, page.ContentBox);
    }
}

/// <summary>
/// Every field is a string, so amounts, dates and rate notes are already formatted when a payment
/// is stored here.
/// </summary>
internal record InvoicePayment(string Date, string Method, string Currency,
    string Amount, string RateNote);

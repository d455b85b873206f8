/*
 * Draws the PDF report with SkiaSharp on A4-sized pages in points, using a cursor _y that moves
 * down as text, table rows and images are drawn. Each drawing step first calls Need with its
 * height, which starts a new page if the item would pass the bottom margin. The fields hold one
 * document's state, so an instance serves one Generate call at a time.
 */
using SkiaSharp;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Report;

/// <summary>用 SkiaSharp 生成 PDF 测试报告。</summary>
public sealed class ReportGenerator
{
    /// <summary>
    /// A4 at 72 points per inch, so the usable width is 595 − 2 × 50 = 495.
    /// </summary>
    private const float PageWidth = 595, PageHeight = 842, Margin = 50, RowHeight = 18;
    private static readonly SKPaint Ink = new() { Color = SKColors.Black, IsAntialias = true };
    private static readonly SKPaint Grid = new() { Color = SKColors.Gray, Style = SKPaintStyle.Stroke, StrokeWidth = 0.5f };
    private static readonly SKPaint HeaderFill = new() { Color = new SKColor(0xE8, 0xE8, 0xE8) };

    private SKDocument _doc = null!;
    private SKCanvas _canvas = null!;
    private float _y;

    public Dictionary<int, CurveReportImages> CurveImages { get; set; } = [];

    public void Generate(Project project, string path)
    {
        using var stream = File.Create(path);
        using var doc = _doc = SKDocument.CreatePdf(stream);
        // Zero tells NewPage that no page is open yet, so it begins the first page without ending
        // one.
        _y = 0;
        NewPage();
        if (project.Report.Cover)
        {
            _y = 200;
            Text(ReportContent.Title, 26);
            _y += 20;
            foreach (var (label, value) in ReportContent.Cover(project))
                Text($"{label}：{value}", 13);
            _y = PageHeight; // the sections start on the next page
        }
        foreach (var section in ReportContent.Sections(project))
        {
            // 80 points is enough for the 10-point gap, the 27-point title line, the header and
            // one more row, so a title is not left alone at the bottom.
            Need(80);
            _y += 10;
            Text(section.Title, 15);
            Row(section.Headers, true);
            foreach (var row in section.Rows)
                Row(row, false);
            if (section.IsCurve)
                foreach (var png in ReportContent.Images(CurveImages))
                    Image(png);
            _y += 10;
        }
        doc.EndPage();
        doc.Close();
    }

    private void NewPage()
    {
        if (_y > 0) _doc.EndPage();
        _canvas = _doc.BeginPage(PageWidth, PageHeight);
        _y = Margin;
    }

    private void Need(float height)
    {
        if (_y + height > PageHeight - Margin) NewPage();
    }

    private void Text(string text, float size)
    {
        using var font = new SKFont(ReportFont.Typeface, size);
        Need(size * 1.8f);
        _canvas.DrawText(text, Margin, _y + size, font, Ink);
        _y += size * 1.8f;
    }

    private void Row(string[] cells, bool header)
    {
        using var font = new SKFont(ReportFont.Typeface, 9);
        Need(RowHeight);
        // Columns are equal in width, so the nine power columns get 495 / 9 = 55 points each.
        var width = (PageWidth - 2 * Margin) / cells.Length;
        for (var i = 0; i < cells.Length; i++)
        {
            var cell = SKRect.Create(Margin + i * width, _y, width, RowHeight);
            if (header) _canvas.DrawRect(cell, HeaderFill);
            _canvas.DrawRect(cell, Grid);
            _canvas.DrawText(cells[i], cell.MidX, cell.Top + 12.5f, SKTextAlign.Center, font, Ink);
        }
        _y += RowHeight;
    }

    private void Image(byte[] png)
    {
        using var image = SKImage.FromEncodedData(png);
        var width = PageWidth - 2 * Margin;
        // Images are scaled to the full width, keeping the aspect ratio. An 800×360 chart becomes
        // 495 × 222.75 points, plus 4 points above and below.
        var height = width * image.Height / image.Width;
        Need(height + 8);
        _canvas.DrawImage(image, SKRect.Create(Margin, _y + 4, width, height));
        _y += height + 8;
    }
}

/*
 * Writes the Word report with the Open XML SDK, in the same order as the PDF. It adds an optional
 * cover ending in a page break, then each enabled section as a bold heading and a bordered
 * full-width table. After the curve section's table, each PNG from CurveImages gets its own image
 * part and is shown inline in its own paragraph. The document is written out when it is disposed
 * at the end of Generate.
 */
using System.Buffers.Binary;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SSPCTester.Logic.Models;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;

namespace SSPCTester.Logic.Report;

/// <summary>用 OpenXml 生成 Word 测试报告。</summary>
public sealed class WordReportGenerator
{
    /// <summary>
    /// Every curve image gets this width, and Picture derives the height from the PNG's own pixel
    /// size.
    /// </summary>
    private const long ImageWidthEmu = 5_760_000; // 16 cm

    public Dictionary<int, CurveReportImages> CurveImages { get; set; } = [];

    public void Generate(Project project, string path)
    {
        using var doc = WordprocessingDocument.Create(path, WordprocessingDocumentType.Document);
        var main = doc.AddMainDocumentPart();
        var body = new Body();
        main.Document = new Document(body);
        if (project.Report.Cover)
        {
            body.Append(Para(ReportContent.Title, 44, true));
            foreach (var (label, value) in ReportContent.Cover(project))
                body.Append(Para($"{label}：{value}", 24));
            body.Append(new Paragraph(new Run(new Break { Type = BreakValues.Page })));
        }
        // Counts up from 1 across all pictures, so each drawing gets a distinct Id.
        uint imageId = 0;
        foreach (var section in ReportContent.Sections(project))
        {
            body.Append(Para(section.Title, 30, true), Table(section.Headers, section.Rows));
            if (section.IsCurve)
                foreach (var png in ReportContent.Images(CurveImages))
                    body.Append(Picture(main, png, ++imageId));
        }
    }

    /// <summary>
    /// Word sizes text in half-points, so 44 is 22 pt, 30 is 15 pt and 20 is 10 pt. Bold stays null
    /// for normal text.
    /// </summary>
    private static Paragraph Para(string text, int halfPoints, bool bold = false) =>
        new(new Run(new RunProperties { Bold = bold ? new Bold() : null, FontSize = new FontSize { Val = $"{halfPoints}" } },
            new Text(text)));

    private static Table Table(string[] headers, IEnumerable<string[]> rows)
    {
        // Width 5000 in percent units means 100 % of the text width, because Word counts fiftieths
        // of a percent.
        var table = new Table(new TableProperties(
            new TableWidth { Width = "5000", Type = TableWidthUnitValues.Pct },
            new TableBorders(Border<TopBorder>(), Border<LeftBorder>(), Border<BottomBorder>(), Border<RightBorder>(),
                Border<InsideHorizontalBorder>(), Border<InsideVerticalBorder>())));
        table.Append(new TableRow(headers.Select(c => new TableCell(Para(c, 20, true)))));
        foreach (var row in rows)
            table.Append(new TableRow(row.Select(c => new TableCell(Para(c, 20)))));
        return table;
    }

    /// <summary>
    /// Border size is in eighths of a point, so 4 gives half-point single lines.
    /// </summary>
    private static T Border<T>() where T : BorderType, new() => new() { Val = BorderValues.Single, Size = 4 };

    private static Paragraph Picture(MainDocumentPart main, byte[] png, uint id)
    {
        var part = main.AddImagePart(ImagePartType.Png);
        using (var stream = new MemoryStream(png)) part.FeedData(stream);
        // width and height from the PNG header (big-endian, offsets 16 and 20)
        var cy = ImageWidthEmu * BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)) / BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        var picture = new Pic.Picture(
            new Pic.NonVisualPictureProperties(new Pic.NonVisualDrawingProperties { Id = id, Name = $"curve{id}.png" },
                new Pic.NonVisualPictureDrawingProperties()),
            new Pic.BlipFill(new A.Blip { Embed = main.GetIdOfPart(part) }, new A.Stretch(new A.FillRectangle())),
            new Pic.ShapeProperties(new A.Transform2D(new A.Offset { X = 0, Y = 0 }, new A.Extents { Cx = ImageWidthEmu, Cy = cy }),
                new A.PresetGeometry { Preset = A.ShapeTypeValues.Rectangle }));
        var inline = new DW.Inline(new DW.Extent { Cx = ImageWidthEmu, Cy = cy },
            new DW.DocProperties { Id = id, Name = $"曲线{id}" },
            new A.Graphic(new A.GraphicData(picture) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }));
        return new Paragraph(new Run(new Drawing(inline)));
    }
}

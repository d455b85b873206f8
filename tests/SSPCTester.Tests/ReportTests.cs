/*
 * Exercises the report layer end to end: parsing output formats, building file names, saving and
 * reading the JSON sidecar kept beside a report, listing report files by format and age, and
 * running the PDF and Word generators. The generated files are reopened with PdfPig and the
 * OpenXML SDK so their text, tables and images can be checked. Each test instance has its own
 * temporary directory, deleted with its contents on disposal, so tests write real files without
 * sharing them.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Report;
using UglyToad.PdfPig;

namespace SSPCTester.Tests;

public sealed class ReportTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets a fresh directory.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sspc-report").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void FileHelper_ParsesFormats_ResolvesNames_AndKeepsSidecars()
    {
        Assert.Equal(ReportOutputFormat.Word, ReportFileHelper.ParseFormat("word"));
        Assert.Equal(ReportOutputFormat.PDFAndWord, ReportFileHelper.ParseFormat("Both"));
        Assert.Equal(ReportOutputFormat.PDFAndWord, ReportFileHelper.ParseFormat("PDFAndWord"));
        Assert.Equal(ReportOutputFormat.PDF, ReportFileHelper.ParseFormat("Pdf"));
        Assert.Equal(ReportOutputFormat.PDF, ReportFileHelper.ParseFormat(null));

        // The braced pattern is filled from the given time, and the extension argument replaces
        // the .pdf in the name: 2024-05-06 07:08:09 yields r_20240506_070809.docx.
        var p = new Project { Report = { FileName = "r_{yyyyMMdd_HHmmss}.pdf" } };
        Assert.Equal("r_20240506_070809.docx", ReportFileHelper.ResolveFileName(p, new DateTime(2024, 5, 6, 7, 8, 9), ".docx"));
        // A whitespace-only name falls back to report plus the requested extension.
        p.Report.FileName = " ";
        Assert.Equal("report.pdf", ReportFileHelper.ResolveFileName(p, DateTime.Now, ".pdf"));

        var pdf = Path.Combine(_dir, "r.pdf");
        // The sidecar path replaces the report's extension, so r.pdf gets r.info.json.
        // LoadInfoForReport derives that same path and returns null for x.pdf, which has no
        // sidecar.
        ReportFileHelper.SaveInfo(new ReportInfo { SerialNumber = "SN1", Sections = { Power = true } }, ReportFileHelper.BuildInfoPath(pdf));
        Assert.True(File.Exists(Path.Combine(_dir, "r.info.json")));
        var info = ReportFileHelper.LoadInfoForReport(pdf)!;
        Assert.Equal(("SN1", true), (info.SerialNumber, info.Sections.Power));
        Assert.Null(ReportFileHelper.LoadInfoForReport(Path.Combine(_dir, "x.pdf")));
    }

    [Fact]
    public void EnumerateReportFiles_FiltersByFormat_NewestFirst()
    {
        var t = DateTime.Now;
        // Ages are minutes before now, so c.pdf is the newest listed file. d.txt is newer still
        // but matches no format, so it is never listed.
        foreach (var (name, age) in new[] { ("a.pdf", 3), ("b.docx", 2), ("c.pdf", 1), ("d.txt", 0) })
        {
            var path = Path.Combine(_dir, name);
            File.WriteAllText(path, "x");
            File.SetLastWriteTime(path, t.AddMinutes(-age));
        }
        string[] Names(ReportOutputFormat f) => ReportFileHelper.EnumerateReportFiles(_dir, f).Select(x => x.FileName).ToArray();
        Assert.Equal(["c.pdf", "a.pdf"], Names(ReportOutputFormat.PDF));
        Assert.Equal(["b.docx"], Names(ReportOutputFormat.Word));
        Assert.Equal(["c.pdf", "b.docx", "a.pdf"], Names(ReportOutputFormat.PDFAndWord));
        // A directory that does not exist yields an empty sequence rather than throwing.
        Assert.Empty(ReportFileHelper.EnumerateReportFiles(Path.Combine(_dir, "none"), ReportOutputFormat.PDF));
    }

    [Fact]
    public void Pdf_HoldsSerialAndEnabledSections_LeavesOutDisabled()
    {
        var p = Sample();
        // Only the power section is disabled, so its heading must be absent while the other three
        // section headings still appear.
        p.Report.Power = false;
        var path = Path.Combine(_dir, "r.pdf");
        new ReportGenerator().Generate(p, path);

        using var pdf = PdfDocument.Open(path);
        var text = string.Concat(pdf.GetPages().Select(x => x.Text));
        Assert.Contains("SN-0042", text);
        Assert.All(new[] { "测试报告", "基本功能测试", "特性曲线测试", "过流保护测试" }, h => Assert.Contains(h, text));
        Assert.DoesNotContain("功率测试", text);
    }

    [Fact]
    public void Word_HoldsDutData_ResultTable_AndOneImagePartPerImage()
    {
        // Twenty samples at 1000 Hz start at -5 ms. The first five are 0 and the rest are 28, so
        // the step lands at 0 ms.
        var curve = new CurveData { SampleRateHz = 1000, StartMs = -5, Values = [.. Enumerable.Range(0, 20).Select(i => i < 5 ? 0d : 28)] };
        var rising = CurveImageRenderer.RenderRisingChannel(1, curve, -2, 5);
        var path = Path.Combine(_dir, "r.docx");
        new WordReportGenerator
        {
            // Channel 1 has rising and falling images and channel 2 only a rising one, so three
            // image parts are expected.
            CurveImages = { [1] = new(rising, CurveImageRenderer.RenderFallingChannel(1, curve, null, null)), [2] = new(rising, null) }
        }.Generate(Sample(), path);

        using var doc = WordprocessingDocument.Open(path, false);
        var main = doc.MainDocumentPart!;
        var body = main.Document!.Body!;
        Assert.All(new[] { "SN-0042", "M-28", "SSPC-X" }, s => Assert.Contains(s, body.InnerText));
        // 279.00 is channel 1's OutputPower of 279, shown with two decimals in a result table.
        Assert.Contains(body.Descendants<Table>(), t => t.InnerText.Contains("279.00"));
        Assert.Equal(3, main.ImageParts.Count());
    }

    /// <summary>
    /// Every section gets one passing channel-1 result, so every enabled section has data to print.
    /// </summary>
    private static Project Sample() => new()
    {
        Name = "P1", Tester = "T", OverallStatus = TestStatus.Pass,
        Dut = { ProductName = "SSPC-X", Model = "M-28", SerialNumber = "SN-0042" },
        BasicResults = [new() { Channel = 1, OnOk = true, OffOk = true, Status = TestStatus.Pass }],
        CurveResults = [new() { Channel = 1, RiseTimeMs = 1.1, FallTimeMs = 1.2, Status = TestStatus.Pass }],
        PowerResults = [new() { Channel = 1, InputVoltage = 28, OutputVoltage = 27.9, OutputPower = 279, Status = TestStatus.Pass }],
        ProtectResults = [new() { Channel = 1, TestCurrentA = 15, Tripped = true, Status = TestStatus.Pass }],
    };
}

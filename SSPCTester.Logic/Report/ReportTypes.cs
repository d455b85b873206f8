/*
 * Holds the shared report types: the output format choice, a listed report file, the info document
 * saved beside a report with its section flags, and each channel's curve PNGs. An edge without
 * data is null in the PNGs.
 */
namespace SSPCTester.Logic.Report;

/// <summary>报告输出格式。</summary>
public enum ReportOutputFormat { PDF, Word, PDFAndWord }

/// <summary>报告目录中的一个报告文件。</summary>
public sealed record ReportFileDescriptor(string FullPath, DateTime ModifiedAt, long Length)
{
    public string FileName => Path.GetFileName(FullPath);
    /// <summary>
    /// Any other extension, such as .docx, counts as not PDF.
    /// </summary>
    public bool IsPdf => FullPath.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}

/// <summary>报告旁的信息文件内容。</summary>
public sealed class ReportInfo
{
    public string ProjectName { get; set; } = "";
    public string ProductName { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public DateTime GeneratedAt { get; set; }
    public string Format { get; set; } = "";
    public string? PdfPath { get; set; }
    public string? WordPath { get; set; }
    public string OverallStatus { get; set; } = "";
    public ReportSectionInfo Sections { get; set; } = new();
}

/// <summary>报告包含的章节。</summary>
public sealed class ReportSectionInfo
{
    public bool Cover { get; set; }
    public bool Basic { get; set; }
    public bool Curve { get; set; }
    public bool Power { get; set; }
    public bool Protect { get; set; }
}

/// <summary>一个通道的曲线插图（PNG）。</summary>
public sealed record CurveReportImages(byte[]? Rising, byte[]? Falling);

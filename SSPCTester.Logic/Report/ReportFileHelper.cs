/*
 * Names, describes and lists report files. ResolveFileName builds the name from the project
 * template, and BuildInfoPath derives the side JSON file that SaveInfo and LoadInfoForReport write
 * and read.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Report;

/// <summary>报告格式、文件名、信息文件与报告列表的辅助方法。</summary>
public static class ReportFileHelper
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// Matching ignores case. Null or any unknown text falls back to PDF.
    /// </summary>
    public static ReportOutputFormat ParseFormat(string? value) => value?.ToLowerInvariant() switch
    {
        "word" => ReportOutputFormat.Word,
        "both" or "pdfandword" => ReportOutputFormat.PDFAndWord,
        _ => ReportOutputFormat.PDF
    };

    /// <summary>文件名模板中的每个 {格式} 换成按该格式写出的时间。</summary>
    public static string ResolveFileName(Project project, DateTime time, string ext)
    {
        // For a template "R_{yyyyMMdd}", the braces and their text are replaced by the time
        // written with that format string.
        var name = Regex.Replace(project.Report.FileName, @"\{([^}]*)\}", m => time.ToString(m.Groups[1].Value));
        return Path.ChangeExtension(string.IsNullOrWhiteSpace(name) ? "report" : name, ext);
    }

    /// <summary>
    /// "x.pdf" and "x.docx" both map to "x.info.json", so a PDF and a Word report with the same
    /// name share one info file.
    /// </summary>
    public static string BuildInfoPath(string reportPath) => Path.ChangeExtension(reportPath, ".info.json");

    public static void SaveInfo(ReportInfo info, string path) => File.WriteAllText(path, JsonSerializer.Serialize(info, Json));

    public static ReportInfo? LoadInfoForReport(string reportPath)
    {
        var path = BuildInfoPath(reportPath);
        return File.Exists(path) ? JsonSerializer.Deserialize<ReportInfo>(File.ReadAllText(path)) : null;
    }

    public static IReadOnlyList<ReportFileDescriptor> EnumerateReportFiles(string dir, ReportOutputFormat format)
    {
        if (!Directory.Exists(dir)) return [];
        string[] exts = format switch
        {
            ReportOutputFormat.PDF => [".pdf"],
            ReportOutputFormat.Word => [".docx"],
            _ => [".pdf", ".docx"]
        };
        // Returns files newest first by last write time. A missing folder gives an empty list.
        return new DirectoryInfo(dir).EnumerateFiles()
            .Where(f => exts.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTime)
            .Select(f => new ReportFileDescriptor(f.FullName, f.LastWriteTime, f.Length))
            .ToList();
    }
}

/*
 * Generates test reports for the current project and browses the report files already in its
 * report folder. Generate saves the project, renders per-channel curve images once, passes them to
 * the PDF and/or Word generator and writes a report info file beside the output. It then re-lists
 * the folder and selects the new file. Any change of the selected file goes through
 * OnSelectedReportFileChanged: a PDF gets a preview Uri plus a text summary when Word info exists,
 * and a Word file gets only the text summary. Changing the format writes it back into the options
 * and re-lists the folder for that format.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using SSPCTester.Logic.Report;
using SSPCTester.Logic.Storage;
using SSPCTester.Logic.Models;
using SSPCTester.Devices.Interfaces;
using SSPCTester.UI.Services;

namespace SSPCTester.UI.ViewModels;

public partial class ReportViewModel : ObservableObject
{
    /// <summary>
    /// Both generators keep state: CurveImages is assigned just before each Generate call, so the
    /// images always belong to the project being rendered.
    /// </summary>
    private readonly ReportGenerator _gen;
    private readonly WordReportGenerator _wordGen;
    /// <summary>
    /// The Value of the injected options, which OnSelectedFormatChoiceChanged writes to when the
    /// format changes.
    /// </summary>
    private readonly ReportOptions _opts;
    private readonly ProjectStore _store;
    private readonly UiLogSink _log;
    private readonly UserSettingsStore _settingsStore;

    /// <summary>
    /// While this is null, Generate and OpenFolder do nothing, and a refresh empties the list and
    /// clears the preview.
    /// </summary>
    [ObservableProperty]
    private Project? _project;

    [ObservableProperty]
    private string _lastOutputPath = "";

    [ObservableProperty]
    private ReportFileDescriptor? _selectedReportFile;

    [ObservableProperty]
    private ReportFormatChoice? _selectedFormatChoice;

    /// <summary>
    /// PreviewSource, PreviewMessage, HasPreview, HasWordInfo, WordInfoText and SelectedFilePath
    /// form one preview state; ClearPreview resets all of them together.
    /// </summary>
    [ObservableProperty]
    private Uri? _previewSource;

    [ObservableProperty]
    private string _previewMessage = "暂无可预览的报告。";

    [ObservableProperty]
    private bool _hasPreview;

    [ObservableProperty]
    private bool _hasWordInfo;

    [ObservableProperty]
    private string _wordInfoText = "";

    [ObservableProperty]
    private string _selectedFilePath = "";

    public ObservableCollection<ReportFileDescriptor> ReportFiles { get; } = new();

    /// <summary>
    /// ParseFormat must return one of these three formats, because the constructor picks the
    /// initial choice with First, which throws when nothing matches.
    /// </summary>
    public IReadOnlyList<ReportFormatChoice> FormatChoices { get; } = new[]
    {
        new ReportFormatChoice(ReportOutputFormat.PDF, "PDF"),
        new ReportFormatChoice(ReportOutputFormat.Word, "Word"),
        new ReportFormatChoice(ReportOutputFormat.PDFAndWord, "PDF + Word")
    };

    public ReportViewModel(ReportGenerator gen, WordReportGenerator wordGen, IOptions<ReportOptions> opts, ProjectStore store, UiLogSink log, UserSettingsStore settingsStore)
    {
        _gen = gen;
        _wordGen = wordGen;
        _opts = opts.Value;
        _store = store;
        _log = log;
        _settingsStore = settingsStore;
        // Setting the choice here runs OnSelectedFormatChoiceChanged, so _opts.Format is
        // normalised to "Pdf", "Word" or "Both" at once; with no project yet, the refresh only
        // clears the preview.
        SelectedFormatChoice = FormatChoices.First(x => x.Format == ReportFileHelper.ParseFormat(_opts.Format));
    }

    public void SetProject(Project p)
    {
        Project = p;
        // An empty name or the plain "report.pdf" default is replaced in place on the project with
        // a timestamped pattern; the change is stored only when Generate saves the project.
        if (string.IsNullOrWhiteSpace(p.Report.FileName) || string.Equals(p.Report.FileName, "report.pdf", StringComparison.OrdinalIgnoreCase))
        {
            p.Report.FileName = "report_{yyyyMMdd_HHmmss}.pdf";
        }

        // Selects the default file, so the preview reflects the newly loaded project's folder
        // right away.
        RefreshReportFiles(selectLatest: true);
    }

    [RelayCommand]
    private async Task Generate()
    {
        if (Project is null) return;
        try
        {
            // Saves first, so the stored project matches what the report shows.
            await _store.SaveAsync(Project);
            var dir = ReportDirectory(Project);
            Directory.CreateDirectory(dir);

            // One timestamp is used for both file names and for GeneratedAt, so the PDF, the Word
            // file and the info file of one run agree.
            var now = DateTime.Now;
            var format = CurrentFormat;
            string? pdfPath = null;
            string? wordPath = null;
            // A channel whose images fail is only logged and left out; generation still goes on.
            var curveImages = await BuildCurveImagesAsync(Project);

            if (format is ReportOutputFormat.PDF or ReportOutputFormat.PDFAndWord)
            {
                pdfPath = Path.Combine(dir, ReportFileHelper.ResolveFileName(Project, now, ".pdf"));
                _gen.CurveImages = curveImages;
                _gen.Generate(Project, pdfPath);
            }

            if (format is ReportOutputFormat.Word or ReportOutputFormat.PDFAndWord)
            {
                wordPath = Path.Combine(dir, ReportFileHelper.ResolveFileName(Project, now, ".docx"));
                _wordGen.CurveImages = curveImages;
                _wordGen.Generate(Project, wordPath);
            }

            // A PDF wins as the primary path when one is made; for Word-only output the Word path
            // is set, so the null-forgiving fallback holds for all three choices.
            var primaryPath = pdfPath ?? wordPath!;
            var info = BuildInfo(Project, format, now, pdfPath, wordPath);
            ReportFileHelper.SaveInfo(info, ReportFileHelper.BuildInfoPath(primaryPath));
            // In PDF + Word mode the Word file also gets its own info copy, so it can be found
            // from either file, unless both reports map to the same info path.
            if (wordPath != null && !string.Equals(ReportFileHelper.BuildInfoPath(wordPath), ReportFileHelper.BuildInfoPath(primaryPath), StringComparison.OrdinalIgnoreCase))
                ReportFileHelper.SaveInfo(info, ReportFileHelper.BuildInfoPath(wordPath));
            LastOutputPath = primaryPath;
            // Passing the new path selects the new file, which fires the selection hook and loads
            // its preview.
            RefreshReportFiles(primaryPath);
            _log.Add(UiLogLevel.Success, $"报告已生成：{primaryPath}");
        }
        catch (Exception ex)
        {
            _log.Add(UiLogLevel.Error, $"生成报告失败：{ex.Message}");
        }
    }

    [RelayCommand]
    private void OpenFolder()
    {
        if (Project is null) return;
        var d = ReportDirectory(Project);
        // Nothing happens when the folder does not exist yet, for example before the first
        // generation.
        if (Directory.Exists(d))
        {
            Process.Start("explorer.exe", d);
        }
    }

    [RelayCommand]
    private void RefreshReports() => RefreshReportFiles(selectLatest: true);

    [RelayCommand]
    private void OpenSelectedFile()
    {
        // Guards against a file removed from disk since the list was built.
        if (SelectedReportFile is null || !File.Exists(SelectedReportFile.FullPath)) return;
        Process.Start(new ProcessStartInfo(SelectedReportFile.FullPath) { UseShellExecute = true });
    }

    public void PreviewUnavailable(string message)
    {
        ClearPreview(message);
    }

    /// <summary>
    /// Selection rule: an explicit path selects the matching file, or nothing if it is not listed.
    /// Without a path, selectLatest picks the default file; otherwise the previous selection is
    /// assigned again.
    /// </summary>
    private void RefreshReportFiles(string? selectPath = null, bool selectLatest = false)
    {
        ReportFiles.Clear();
        var p = Project;
        if (p is null)
        {
            ClearPreview("暂无项目，无法预览报告。");
            return;
        }

        foreach (var file in ReportFileHelper.EnumerateReportFiles(ReportDirectory(p), CurrentFormat))
        {
            ReportFiles.Add(file);
        }

        // Example: after Generate, selectPath names the new PDF, so that entry is selected
        // whatever selectLatest says.
        SelectedReportFile = selectPath is null
            ? selectLatest ? DefaultSelectedReportFile() : SelectedReportFile
            : ReportFiles.FirstOrDefault(x => string.Equals(x.FullPath, selectPath, StringComparison.OrdinalIgnoreCase));

        if (SelectedReportFile is null)
        {
            // The empty message depends on the format, so Word-only mode does not promise a
            // preview.
            ClearPreview(CurrentFormat == ReportOutputFormat.Word ? "当前报告目录下暂无 Word 报告。生成报告后将在这里显示文件信息。" : "当前报告目录下暂无报告。生成报告后将在这里预览或显示文件信息。");
        }
    }

    private void LoadPreview(string path)
    {
        if (!File.Exists(path))
        {
            ClearPreview("选中的报告文件不存在。");
            return;
        }

        // Marks the selected file as the last output, so it follows the selection as well as
        // generation.
        LastOutputPath = path;
        PreviewSource = new Uri(path);
        PreviewMessage = "";
        HasPreview = true;
        // The info file may be missing, in which case info is null and the Word panel stays
        // hidden.
        var info = ReportFileHelper.LoadInfoForReport(path);
        if (!string.IsNullOrWhiteSpace(info?.WordPath))
            SetWordInfo(info, path);
        else
            HasWordInfo = false;
    }

    private void LoadWordInfo(string path)
    {
        if (!File.Exists(path))
        {
            ClearPreview("选中的 Word 报告文件不存在。");
            return;
        }

        LastOutputPath = path;
        // Word files are not rendered; the preview is dropped and only the text summary is shown.
        HasPreview = false;
        PreviewSource = null;
        PreviewMessage = "";
        SetWordInfo(ReportFileHelper.LoadInfoForReport(path), path);
    }

    private void ClearPreview(string message)
    {
        HasPreview = false;
        PreviewSource = null;
        PreviewMessage = message;
        HasWordInfo = false;
        WordInfoText = "";
        SelectedFilePath = "";
    }

    /// <summary>
    /// A project without its own folder falls back to the configured save path.
    /// </summary>
    private string ReportDirectory(Project project) =>
        string.IsNullOrWhiteSpace(project.FolderPath) ? _opts.SavePath : project.FolderPath;

    /// <summary>
    /// If the selection is null, the format comes from the options, which keep the last chosen
    /// value.
    /// </summary>
    private ReportOutputFormat CurrentFormat => SelectedFormatChoice?.Format ?? ReportFileHelper.ParseFormat(_opts.Format);

    private ReportFileDescriptor? DefaultSelectedReportFile()
    {
        if (CurrentFormat == ReportOutputFormat.PDFAndWord)
            return ReportFiles.FirstOrDefault(x => x.IsPdf) ?? ReportFiles.FirstOrDefault();
        return ReportFiles.FirstOrDefault();
    }

    partial void OnSelectedReportFileChanged(ReportFileDescriptor? value)
    {
        if (value is null)
        {
            ClearPreview("暂无可预览的报告。");
            return;
        }

        SelectedFilePath = value.FullPath;
        // The descriptor's IsPdf flag, not the path, decides between preview and summary.
        if (value.IsPdf)
            LoadPreview(value.FullPath);
        else
            LoadWordInfo(value.FullPath);
    }

    partial void OnSelectedFormatChoiceChanged(ReportFormatChoice? value)
    {
        if (value is null) return;
        // Writes the choice back onto the options instance under the settings page's names, so
        // CurrentFormat falls back to it if the selection is ever null.
        _opts.Format = value.Format switch { ReportOutputFormat.Word => "Word", ReportOutputFormat.PDFAndWord => "Both", _ => "Pdf" };
        RefreshReportFiles(selectLatest: true);
    }

    /// <summary>
    /// A snapshot of project, device and section settings at generation time, so the summary can be
    /// shown later without the project.
    /// </summary>
    private static ReportInfo BuildInfo(Project project, ReportOutputFormat format, DateTime generatedAt, string? pdfPath, string? wordPath) => new()
    {
        ProjectName = project.Name,
        ProductName = project.Dut.ProductName,
        Model = project.Dut.Model,
        SerialNumber = project.Dut.SerialNumber,
        GeneratedAt = generatedAt,
        Format = format.ToString(),
        PdfPath = pdfPath,
        WordPath = wordPath,
        OverallStatus = project.OverallStatus.ToString(),
        Sections = new ReportSectionInfo
        {
            Cover = project.Report.Cover,
            Basic = project.Report.Basic,
            Curve = project.Report.Curve,
            Power = project.Report.Power,
            Protect = project.Report.Protect
        }
    };

    private void SetWordInfo(ReportInfo? info, string selectedPath)
    {
        // Callers check File.Exists just before this, because FileInfo.Length throws for a missing
        // file.
        var fi = new FileInfo(selectedPath);
        var wordPath = info?.WordPath;
        var pdfPath = info?.PdfPath;
        var lines = new List<string>
        {
            $"文件名：{fi.Name}",
            $"完整路径：{fi.FullName}",
            $"文件大小：{FormatBytes(fi.Length)}",
            $"修改时间：{fi.LastWriteTime:yyyy-MM-dd HH:mm:ss}",
            $"格式：{(fi.Extension.Equals(".docx", StringComparison.OrdinalIgnoreCase) ? "Word" : "PDF")}"
        };

        if (info is not null)
        {
            lines.Add($"项目名称：{info.ProjectName}");
            lines.Add($"设备名称：{info.ProductName}");
            lines.Add($"设备型号：{info.Model}");
            lines.Add($"设备编号：{info.SerialNumber}");
            lines.Add($"生成时间：{info.GeneratedAt:yyyy-MM-dd HH:mm:ss}");
            lines.Add($"输出格式：{info.Format}");
            lines.Add($"综合判定：{info.OverallStatus}");
            // Each linked path shows one of three states: none recorded, the path itself, or a
            // marker for a missing file.
            lines.Add($"关联 PDF：{(string.IsNullOrWhiteSpace(pdfPath) ? "无" : File.Exists(pdfPath) ? pdfPath : "文件缺失")}");
            lines.Add($"关联 Word：{(string.IsNullOrWhiteSpace(wordPath) ? "无" : File.Exists(wordPath) ? wordPath : "文件缺失")}");
        }
        else
        {
            lines.Add("报告信息文件：未找到，已显示文件系统信息。");
        }

        WordInfoText = string.Join(Environment.NewLine, lines);
        HasWordInfo = true;
    }

    private static string FormatBytes(long bytes)
    {
        // Example: 500 gives "500 B", 1536 gives "1.5 KB", 3145728 gives "3.00 MB".
        const long KB = 1024;
        const long MB = KB * 1024;
        if (bytes >= MB) return $"{bytes / (double)MB:F2} MB";
        if (bytes >= KB) return $"{bytes / (double)KB:F1} KB";
        return $"{bytes} B";
    }

    private async Task<Dictionary<int, CurveReportImages>> BuildCurveImagesAsync(Project project)
    {
        var images = new Dictionary<int, CurveReportImages>();
        // Channels are handled in ascending order; two rows with the same channel number leave the
        // later row's images in the dictionary.
        foreach (var row in project.CurveResults.OrderBy(x => x.Channel))
        {
            try
            {
                var rising = await WaveformStore.LoadAsync(project, row.RisingWaveformPath);
                var falling = await WaveformStore.LoadAsync(project, row.FallingWaveformPath);
                // With neither waveform available there is nothing to draw, so the channel has no
                // entry and the generators get no images for it.
                if (rising is null && falling is null)
                {
                    continue;
                }

                images[row.Channel] = CurveImageRenderer.RenderChannel(row, rising, falling);
            }
            catch (Exception ex)
            {
                // One broken waveform only drops that channel's images, so one bad file cannot
                // stop the whole report.
                _log.Add(UiLogLevel.Warning, $"CH{row.Channel} 曲线插图生成失败：{ex.Message}");
            }
        }

        return images;
    }
}

/*
 * Builds the text the PDF and Word generators share: cover label/value pairs, the enabled sections
 * as headers plus rows, and the curve images in print order. Every row is "CH" plus the channel
 * number, then the module's cells, then the status text, so its length matches the headers.
 * Sections and rows are enumerated lazily, so they reflect the project's lists when a generator
 * walks them.
 */
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Report;

/// <summary>PDF 与 Word 报告共用的内容：封面字段与各章节表格。</summary>
internal static class ReportContent
{
    public const string Title = "SSPC 测试报告";

    public sealed record Section(string Title, string[] Headers, IEnumerable<string[]> Rows, bool IsCurve = false);

    /// <summary>
    /// The report date comes from the clock when Cover is called, not from the project.
    /// </summary>
    public static (string Label, string Value)[] Cover(Project p) =>
    [
        ("项目名称", p.Name), ("设备名称", p.Dut.ProductName), ("设备型号", p.Dut.Model),
        ("设备编号", p.Dut.SerialNumber), ("测试人员", p.Tester),
        ("报告日期", DateTime.Now.ToString("yyyy-MM-dd HH:mm")), ("综合判定", Status(p.OverallStatus))
    ];

    /// <summary>项目报告设置启用的表格章节，按报告顺序。</summary>
    public static IEnumerable<Section> Sections(Project p)
    {
        var r = p.Report;
        if (r.Basic)
            yield return new("基本功能测试", ["通道", "导通", "关断", "结果"],
                p.BasicResults.Select(x => Row(x.Channel, x.Status, x.OnOk ? "正常" : "异常", x.OffOk ? "正常" : "异常")));
        // Only this section is flagged IsCurve, and the generators place the images after its
        // table.
        if (r.Curve)
            yield return new("特性曲线测试", ["通道", "上升时间/ms", "下降时间/ms", "结果"],
                p.CurveResults.Select(x => Row(x.Channel, x.Status, Num(x.RiseTimeMs, "F3"), Num(x.FallTimeMs, "F3"))), true);
        if (r.Power)
            yield return new("功率测试", ["通道", "输入电压/V", "输入电流/A", "输出电压/V", "输出电流/A", "输出功率/W", "压降/V", "功耗/W", "结果"],
                p.PowerResults.Select(x => Row(x.Channel, x.Status, Num(x.InputVoltage), Num(x.InputCurrent), Num(x.OutputVoltage),
                    Num(x.OutputCurrent), Num(x.OutputPower), Num(x.VoltageDrop), Num(x.PowerLoss))));
        if (r.Protect)
            yield return new("过流保护测试", ["通道", "测试电流/A", "是否跳闸", "结果"],
                p.ProtectResults.Select(x => Row(x.Channel, x.Status, Num(x.TestCurrentA), x.Tripped ? "是" : "否")));
    }

    /// <summary>曲线章节的插图：按通道，先上升沿后下降沿。</summary>
    public static IEnumerable<byte[]> Images(Dictionary<int, CurveReportImages> images) =>
        images.OrderBy(x => x.Key).SelectMany(x => new[] { x.Value.Rising, x.Value.Falling }).OfType<byte[]>();

    private static string[] Row(int channel, TestStatus status, params string[] cells) => [$"CH{channel}", .. cells, Status(status)];

    /// <summary>
    /// Null becomes "-". Values get two decimals unless a format is given, as the three-decimal
    /// edge times are.
    /// </summary>
    private static string Num(double? v, string format = "F2") => v?.ToString(format) ?? "-";

    /// <summary>
    /// NotRun, and any value not listed, falls to the default text.
    /// </summary>
    private static string Status(TestStatus s) => s switch
    {
        TestStatus.Pass => "合格",
        TestStatus.Fail => "不合格",
        TestStatus.Skipped => "跳过",
        TestStatus.Running => "测试中",
        _ => "未测试"
    };
}

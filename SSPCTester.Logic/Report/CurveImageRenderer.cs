/*
 * Renders a calibrated waveform as an 800×360 PNG chart, with time in milliseconds on the X axis.
 * The two channel methods only set the title. RenderChannel chooses each edge's window, taking the
 * edge's own start and end before the shared ones, and skips an edge with no data.
 */
using ScottPlot;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Report;

/// <summary>把上升沿/下降沿波形画成 PNG 曲线图。</summary>
public static class CurveImageRenderer
{
    public static byte[] RenderRisingChannel(int channel, CurveData data, double? startMs, double? endMs) =>
        Render($"CH{channel} 上升沿", data, startMs, endMs);

    public static byte[] RenderFallingChannel(int channel, CurveData data, double? startMs, double? endMs) =>
        Render($"CH{channel} 下降沿", data, startMs, endMs);

    /// <summary>按结果行的显示窗口画出已有的边沿：边沿自己的窗口优先，否则用共用窗口。</summary>
    public static CurveReportImages RenderChannel(CurveResult row, CurveData? rising, CurveData? falling) => new(
        rising is null ? null : RenderRisingChannel(row.Channel, rising, row.RisingViewStartMs ?? row.ViewStartMs, row.RisingViewEndMs ?? row.ViewEndMs),
        falling is null ? null : RenderFallingChannel(row.Channel, falling, row.FallingViewStartMs ?? row.ViewStartMs, row.FallingViewEndMs ?? row.ViewEndMs));

    private static byte[] Render(string title, CurveData data, double? startMs, double? endMs)
    {
        using var plot = new Plot();
        // The sample spacing is 1000 / SampleRateHz ms, offset by StartMs. At 10 kHz with StartMs
        // -5, sample 50 sits at 0 ms.
        plot.Add.Signal(data.Values, 1000 / data.SampleRateHz).Data.XOffset = data.StartMs;
        plot.Title(title);
        plot.XLabel("时间 (ms)");
        plot.YLabel("电压 (V)");
        plot.Font.Set(ReportFont.Typeface.FamilyName);
        plot.Axes.AutoScale();
        // Auto-scaling runs first and supplies the fallback, so only the X ends that were given
        // are replaced.
        if (startMs.HasValue || endMs.HasValue)
        {
            var limits = plot.Axes.GetLimits();
            plot.Axes.SetLimitsX(startMs ?? limits.Left, endMs ?? limits.Right);
        }
        return plot.GetImageBytes(800, 360, ImageFormat.Png);
    }
}

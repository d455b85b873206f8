/*
 * Measures each channel's switching edges from DAQ captures of the output voltage. SkipReason
 * finds the single output-voltage DAQ channel and stores it in _output, which CaptureAsync reads,
 * so it must run before any channel test, as RunAsync ensures. Each capture is triggered by
 * switching the channel and scaled into volts. It is then saved to the waveform store and handed
 * to the optional curveReady callback.
 */
using System.Collections;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Storage;

namespace SSPCTester.Logic.Testing;

/// <summary>特性曲线测试：采集每个通道的上升沿和下降沿，计算 10%–90% 上升/下降时间。</summary>
public sealed class CurveTest(IOptions<DeviceOptions> options, Action<int, CurveData, CurveData>? curveReady) : TestModule
{
    private DaqChannelOptions _output = new();

    public override string Name => "特性曲线测试";

    protected override (string, IDeviceConnection)[] Needs(TestContext ctx) => [("SSPC", ctx.Sspc), ("采集卡", ctx.Daq)];

    protected override IList Results(Project project) => project.CurveResults;

    protected override string? SkipReason()
    {
        var daq = options.Value.Daq;
        // Counts only channels the card has, matching the role regardless of case. Zero matches,
        // or more than one, skip the module.
        var outputs = daq.Channels.Where(c => c.PhysicalChannel < daq.ChannelCount
            && string.Equals(c.Role, "OutputVoltage", StringComparison.OrdinalIgnoreCase)).ToArray();
        if (outputs.Length != 1) return $"需要且只能有一个启用的输出电压通道，当前 {outputs.Length} 个";
        _output = outputs[0];
        return _output.IsCalibrated && double.IsFinite(_output.Scale) && _output.Scale != 0
            ? null : $"输出电压通道 CH{_output.PhysicalChannel} 未标定或 Scale 无效";
    }

    protected override async Task<(bool, string)> TestChannelAsync(TestContext ctx, int channel, CancellationToken ct)
    {
        var rising = await CaptureAsync(ctx.Daq, () => ctx.Sspc.SetChannelAsync(channel, true)).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        var falling = await CaptureAsync(ctx.Daq, () => ctx.Sspc.SetChannelAsync(channel, false)).ConfigureAwait(false);
        // The mean of the last tenth of the rising capture is the on level, for example the last
        // 100 of 1000 samples. Both edges are timed between 10 % and 90 % of this level.
        var level = rising.Values[^(rising.Values.Length / 10)..].Average();
        var rise = EdgeMs(rising, 0.1 * level, 0.9 * level);
        var fall = EdgeMs(falling, 0.9 * level, 0.1 * level);
        var ok = rise is not null && fall is not null;
        ctx.Project.CurveResults.Add(new CurveResult
        {
            Channel = channel, RiseTimeMs = rise, FallTimeMs = fall, Status = Verdict(ok),
            RisingWaveformPath = await WaveformStore.SaveAsync(ctx.Project, $"CH{channel}_rising.json", rising).ConfigureAwait(false),
            FallingWaveformPath = await WaveformStore.SaveAsync(ctx.Project, $"CH{channel}_falling.json", falling).ConfigureAwait(false),
        });
        curveReady?.Invoke(channel, rising, falling);
        return (ok, $"上升时间 {Text(rise)}，下降时间 {Text(fall)}");
    }

    private async Task<CurveData> CaptureAsync(IDaq daq, Func<Task> trigger)
    {
        // Raw samples become volts through Scale and Offset, for example 2.0 × 10 + 0.1 = 20.1.
        var raw = (await daq.CaptureAsync(trigger).ConfigureAwait(false))[_output.PhysicalChannel];
        return new CurveData
        {
            SampleRateHz = options.Value.Daq.ActualSampleRateHz,
            StartMs = -options.Value.Daq.PreTriggerMs,
            Values = raw.Select(v => v * _output.Scale + _output.Offset).ToArray(),
        };
    }

    /// <summary>触发后首次穿越 from 与首次穿越 to 的时间差（ms）；缺少穿越时为 null。</summary>
    private static double? EdgeMs(CurveData data, double from, double to)
    {
        // This is the sample index of the trigger instant. With StartMs -5 at 10 kHz it is round(5
        // × 10000 / 1000) = 50.
        var trigger = (int)Math.Round(-data.StartMs * data.SampleRateHz / 1000);
        int Cross(double t) => Enumerable.Range(trigger, data.Values.Length - trigger)
            .FirstOrDefault(i => data.Values[i - 1] > t != data.Values[i] > t, -1);
        var (a, b) = (Cross(from), Cross(to));
        // If either level is never crossed the result is null. Otherwise, crossings 25 samples
        // apart at 10 kHz give 25 × 1000 / 10000 = 2.5 ms.
        return a < 0 || b < 0 ? null : (b - a) * 1000 / data.SampleRateHz;
    }

    private static string Text(double? ms) => ms is { } v ? $"{v:F3} ms" : "无跳变";
}

/*
 * Checks that each SSPC channel switches on and off by setting the state and reading it back after
 * each switch. A channel passes only when both reads match, and its row records each half
 * separately.
 */
using System.Collections;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>基本通断测试：逐通道接通、断开并读回状态。</summary>
public sealed class BasicTest : TestModule
{
    public override string Name => "基本测试";

    protected override (string, IDeviceConnection)[] Needs(TestContext ctx) => [("SSPC", ctx.Sspc)];

    protected override IList Results(Project project) => project.BasicResults;

    protected override async Task<(bool, string)> TestChannelAsync(TestContext ctx, int channel, CancellationToken ct)
    {
        await ctx.Sspc.SetChannelAsync(channel, true).ConfigureAwait(false);
        var onOk = await ctx.Sspc.ReadChannelStateAsync(channel).ConfigureAwait(false) == SspcChannelState.On;
        // If cancellation stops the test here, RunAsync's cleanup still switches the channel off.
        ct.ThrowIfCancellationRequested();
        await ctx.Sspc.SetChannelAsync(channel, false).ConfigureAwait(false);
        var offOk = await ctx.Sspc.ReadChannelStateAsync(channel).ConfigureAwait(false) == SspcChannelState.Off;
        var ok = onOk && offOk;
        ctx.Project.BasicResults.Add(new BasicResult { Channel = channel, OnOk = onOk, OffOk = offOk, Status = Verdict(ok) });
        return (ok, $"接通{(onOk ? "正常" : "异常")}，断开{(offOk ? "正常" : "异常")}");
    }
}

/*
 * Checks overcurrent tripping. Under a load of 1.5 times the rated current, it polls the channel
 * state every 50 ms and passes if Tripped is read within 2 seconds.
 */
using System.Collections;
using System.Diagnostics;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>过流保护测试：1.5 倍额定电流下 2 秒内跳闸为通过。</summary>
public sealed class ProtectTest : TestModule
{
    public override string Name => "保护测试";

    protected override (string, IDeviceConnection)[] Needs(TestContext ctx) => [("SSPC", ctx.Sspc), ("电子负载", ctx.Load)];

    protected override IList Results(Project project) => project.ProtectResults;

    protected override async Task<(bool, string)> TestChannelAsync(TestContext ctx, int channel, CancellationToken ct)
    {
        // With the default 10 A rating this is 15 A.
        var amps = 1.5 * ctx.Project.Dut.RatedCurrentA;
        var tripped = await UnderLoadAsync(ctx, channel, amps, ct, async () =>
        {
            var watch = Stopwatch.StartNew();
            while (await ctx.Sspc.ReadChannelStateAsync(channel).ConfigureAwait(false) != SspcChannelState.Tripped)
            {
                // The elapsed time is checked before each wait, so about 40 polls fit in the 2000
                // ms window.
                if (watch.ElapsedMilliseconds >= 2000) return false;
                // Cancellation during the wait ends the test with an exception, and UnderLoadAsync
                // still returns the load to zero.
                await Task.Delay(50, ct).ConfigureAwait(false);
            }
            return true;
        }).ConfigureAwait(false);
        ctx.Project.ProtectResults.Add(new ProtectResult { Channel = channel, TestCurrentA = amps, Tripped = tripped, Status = Verdict(tripped) });
        return (tripped, $"{amps:F1} A 下{(tripped ? "已跳闸" : "未跳闸")}");
    }
}

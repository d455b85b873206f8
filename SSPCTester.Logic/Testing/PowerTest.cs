/*
 * Measures each channel at rated load. UnderLoadAsync switches the channel on and sets the load
 * current. The body then reads input voltage and current from the supply and the output values
 * from the load, and the drop and loss are derived from those readings.
 */
using System.Collections;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>功率测试：额定负载下测量输入输出，压降不超过输入电压的 5% 为通过。</summary>
public sealed class PowerTest : TestModule
{
    public override string Name => "功率测试";

    protected override (string, IDeviceConnection)[] Needs(TestContext ctx) =>
        [("SSPC", ctx.Sspc), ("电源", ctx.Power), ("电子负载", ctx.Load)];

    protected override IList Results(Project project) => project.PowerResults;

    protected override async Task<(bool, string)> TestChannelAsync(TestContext ctx, int channel, CancellationToken ct)
    {
        var r = await UnderLoadAsync(ctx, channel, ctx.Project.Dut.RatedCurrentA, ct, async () =>
        {
            var vin = await ctx.Power.ReadVoltageAsync().ConfigureAwait(false);
            var iin = await ctx.Power.ReadCurrentAsync().ConfigureAwait(false);
            var output = await ctx.Load.ReadPowerAsync().ConfigureAwait(false);
            return new PowerResult
            {
                Channel = channel, InputVoltage = vin, InputCurrent = iin,
                OutputVoltage = output.Volts, OutputCurrent = output.Amps, OutputPower = output.Watts,
                VoltageDrop = vin - output.Volts, PowerLoss = vin * iin - output.Watts,
            };
        }).ConfigureAwait(false);
        // Passes when the drop is at most 5 % of the input. For example, 28 V in and 27.5 V out
        // gives 0.5 V ≤ 1.4 V.
        var ok = r.VoltageDrop <= 0.05 * r.InputVoltage;
        r.Status = Verdict(ok);
        ctx.Project.PowerResults.Add(r);
        return (ok, $"压降 {r.VoltageDrop:F3} V，损耗 {r.PowerLoss:F2} W");
    }
}

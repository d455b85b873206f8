/*
 * Simulates the load against MockSspc and MockPowerSupply: the set current becomes the SSPC load
 * current, and readings are zero unless a channel is on.
 */
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟电子负载：设定电流即 SSPC 的负载电流，输出电压随电流略降。</summary>
public sealed class MockLoad(MockSspc sspc, MockPowerSupply power) : MockDevice, ILoad
{
    public Task<string> QueryIdentityAsync() => Task.FromResult("模拟 IT8702P");

    public async Task<LoadReading> ReadPowerAsync()
    {
        if (!sspc.AnyOn) return new LoadReading(0, 0, 0);
        var amps = sspc.LoadCurrentA;
        // The voltage sags 0.01 V per amp, so 5 A gives 28 − 0.05 = 27.95 V and 139.75 W.
        var volts = await power.ReadVoltageAsync().ConfigureAwait(false) - 0.01 * amps;
        return new LoadReading(volts, amps, volts * amps);
    }

    public Task SetCurrentAsync(double amps)
    {
        sspc.LoadCurrentA = amps;
        return Task.CompletedTask;
    }
}

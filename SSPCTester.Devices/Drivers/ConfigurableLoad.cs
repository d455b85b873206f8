/*
 * Presents one ILoad that hands each call to MockLoad or the IT8702P driver; global MockMode or
 * Load.UseMock picks the mock at connect time through ConfigurableDevice.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换的电子负载（模拟 / IT8702P）。</summary>
public sealed class ConfigurableLoad(IOptions<DeviceOptions> options, MockLoad mock, It87xxLoad real)
    : ConfigurableDevice<ILoad>(mock, real, () => options.Value.MockMode || options.Value.Load.UseMock), ILoad
{
    public Task<string> QueryIdentityAsync() => Current.QueryIdentityAsync();
    public Task<LoadReading> ReadPowerAsync() => Current.ReadPowerAsync();
    public Task SetCurrentAsync(double amps) => Current.SetCurrentAsync(amps);
}

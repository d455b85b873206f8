/*
 * Presents one IPowerSupply that forwards identity, voltage and current reads to MockPowerSupply
 * or Udp5080. The mock is chosen when MockMode or PowerSupply.UseMock is set, through
 * ConfigurableDevice.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换的程控电源（模拟 / UDP5080）。</summary>
public sealed class ConfigurablePowerSupply(IOptions<DeviceOptions> options, MockPowerSupply mock, Udp5080 real)
    : ConfigurableDevice<IPowerSupply>(mock, real, () => options.Value.MockMode || options.Value.PowerSupply.UseMock), IPowerSupply
{
    public Task<string> QueryIdentityAsync() => Current.QueryIdentityAsync();
    public Task<double> ReadVoltageAsync() => Current.ReadVoltageAsync();
    public Task<double> ReadCurrentAsync() => Current.ReadCurrentAsync();
}

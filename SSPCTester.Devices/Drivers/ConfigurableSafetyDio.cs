/*
 * Presents one ISafetyDio that forwards input reads and output writes to MockSafetyDio or the
 * PCI2312 driver, and the mock is chosen by MockMode or Pci2312.UseMock.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换的急停 DIO（模拟 / PCI2312）；未启用时不连接。</summary>
public sealed class ConfigurableSafetyDio(IOptions<DeviceOptions> options, MockSafetyDio mock, Pci2312SafetyDio real)
    : ConfigurableDevice<ISafetyDio>(mock, real, () => options.Value.MockMode || options.Value.Pci2312.UseMock), ISafetyDio
{
    /// <summary>
    /// When Pci2312.Enabled is false, connecting returns false and neither driver is touched.
    /// </summary>
    public override Task<bool> ConnectAsync() =>
        options.Value.Pci2312.Enabled ? base.ConnectAsync() : Task.FromResult(false);

    public Task<bool> ReadInputAsync(int channel) => Current.ReadInputAsync(channel);
    public Task WriteOutputAsync(int channel, bool level) => Current.WriteOutputAsync(channel, level);
}

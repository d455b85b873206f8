/*
 * Exposes one IDaq that forwards each call to the mock or the PCIe8586 driver chosen by
 * ConfigurableDevice; global MockMode or Daq.UseMock selects the mock.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换的采集卡（模拟 / PCIe8586）。</summary>
public sealed class ConfigurableDaq(IOptions<DeviceOptions> options, MockDaq mock, Pcie8586Daq real)
    : ConfigurableDevice<IDaq>(mock, real, () => options.Value.MockMode || options.Value.Daq.UseMock), IDaq
{
    /// <summary>
    /// Before any connect, Current reads the options afresh on each call, so enumeration follows
    /// the live setting.
    /// </summary>
    public Task<IReadOnlyList<DaqDeviceDescriptor>> EnumerateDevicesAsync() => Current.EnumerateDevicesAsync();
    public Task<IReadOnlyList<double>> ReadInstantAsync(IReadOnlyList<int> channels) => Current.ReadInstantAsync(channels);
    public Task<double[][]> CaptureAsync(Func<Task> trigger) => Current.CaptureAsync(trigger);
}

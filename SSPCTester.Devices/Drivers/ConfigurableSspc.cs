/*
 * Presents one ISspc that forwards channel count, switching and state reads to MockSspc or
 * SspcModbus; MockMode or Sspc.UseMock selects the mock.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换的 SSPC（模拟 / Modbus）。</summary>
public sealed class ConfigurableSspc(IOptions<DeviceOptions> options, MockSspc mock, SspcModbus real)
    : ConfigurableDevice<ISspc>(mock, real, () => options.Value.MockMode || options.Value.Sspc.UseMock), ISspc
{
    /// <summary>
    /// Both drivers compute this as module count × ChannelsPerModule from the same options.
    /// </summary>
    public int ChannelCount => Current.ChannelCount;
    public Task SetChannelAsync(int channel, bool on) => Current.SetChannelAsync(channel, on);
    public Task<SspcChannelState> ReadChannelStateAsync(int channel) => Current.ReadChannelStateAsync(channel);
}

/*
 * Simulates SSPC channels in a dictionary that the other mocks read through AnyOn and
 * LoadCurrentA. Switching a channel on records On, or Tripped if the load already exceeds 10 A.
 * Raising the load above 10 A trips every channel that is on.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟 SSPC：负载电流超过额定值时，已接通的通道跳闸。</summary>
public sealed class MockSspc(IOptions<DeviceOptions> options) : MockDevice, ISspc
{
    public const double RatedCurrentA = 10;
    private readonly Dictionary<int, SspcChannelState> _states = [];
    private double _loadCurrentA;

    public int ChannelCount => options.Value.Sspc.ModuleAddresses.Length * options.Value.Sspc.ChannelsPerModule;
    public bool AnyOn => _states.Values.Any(s => s == SspcChannelState.On);

    public double LoadCurrentA
    {
        get => _loadCurrentA;
        set
        {
            _loadCurrentA = value;
            if (value <= RatedCurrentA) return;
            // ToList copies the keys first because the loop writes back into the same dictionary.
            foreach (var ch in _states.Where(x => x.Value == SspcChannelState.On).Select(x => x.Key).ToList())
                _states[ch] = SspcChannelState.Tripped;
        }
    }

    public Task SetChannelAsync(int channel, bool on)
    {
        _states[channel] = !on ? SspcChannelState.Off
            : LoadCurrentA > RatedCurrentA ? SspcChannelState.Tripped : SspcChannelState.On;
        return Task.CompletedTask;
    }

    /// <summary>
    /// A channel that has never been switched reads as Off.
    /// </summary>
    public Task<SspcChannelState> ReadChannelStateAsync(int channel) =>
        Task.FromResult(_states.GetValueOrDefault(channel, SspcChannelState.Off));
}

/*
 * Simulates the digitizer from the shared MockSspc state: every channel reads 28 V while any SSPC
 * channel is on, and 0 otherwise. CaptureAsync takes the level before and after running the
 * trigger and builds one first-order step waveform for all channels.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟采集卡：按 SSPC 通断给出一阶阶跃波形（τ = 0.5 ms）。</summary>
public sealed class MockDaq(MockSspc sspc, IOptions<DeviceOptions> options) : MockDevice, IDaq
{
    private const double TauMs = 0.5;

    private double Level => sspc.AnyOn ? MockPowerSupply.OutputVolts : 0;

    public Task<IReadOnlyList<DaqDeviceDescriptor>> EnumerateDevicesAsync() =>
        Task.FromResult<IReadOnlyList<DaqDeviceDescriptor>>([new DaqDeviceDescriptor(0, null, "模拟 PCIe8586", true)]);

    public Task<IReadOnlyList<double>> ReadInstantAsync(IReadOnlyList<int> channels) =>
        Task.FromResult<IReadOnlyList<double>>(channels.Select(_ => Level).ToArray());

    public async Task<double[][]> CaptureAsync(Func<Task> trigger)
    {
        var daq = options.Value.Daq;
        var rate = daq.ActualSampleRateHz;
        // With the defaults (80 kHz, 3 ms before, 100 ms after), total is 8240 samples and the
        // step starts at index 240.
        var total = (int)Math.Round((daq.PreTriggerMs + daq.PostTriggerMs) * rate / 1000);
        var triggerIndex = (int)Math.Round(daq.PreTriggerMs * rate / 1000);
        var before = Level;
        await trigger().ConfigureAwait(false);
        var after = Level;
        var wave = new double[total];
        // At 80 kHz each sample is 0.0125 ms, so 40 samples after the trigger exp(-1) remains and
        // about 63% of the step is done.
        for (var i = 0; i < total; i++)
            wave[i] = i < triggerIndex ? before
                : after + (before - after) * Math.Exp(-(i - triggerIndex) * 1000 / rate / TauMs);
        // Each channel gets its own clone of the wave.
        return Enumerable.Range(0, daq.ChannelCount).Select(_ => (double[])wave.Clone()).ToArray();
    }
}

/*
 * Adapts an IDigitizer to IDaq using the Daq options. Connecting opens the configured card once.
 * Instant reads sample every configured channel and return the requested ones. CaptureAsync starts
 * a blocking acquisition on a worker thread, waits out the pre-trigger time, runs the trigger, and
 * then returns the acquired arrays.
 */
using Microsoft.Extensions.Options;
using Pcie8586Probe.Hardware;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>PCIe8586 采集卡驱动（经 IDigitizer）。</summary>
public sealed class Pcie8586Daq(IOptions<DeviceOptions> options, IDigitizer digitizer) : IDaq
{
    private DaqOptions O => options.Value.Daq;
    private double RangeVolts => O.InputRange == "PlusMinus1V" ? 1 : 5;
    public bool IsConnected => digitizer.IsOpen;
    public event EventHandler? ConnectionChanged;

    public Task<bool> ConnectAsync()
    {
        if (!digitizer.IsOpen)
        {
            // If Open throws, no event fires and the exception reaches the caller; otherwise this
            // method returns true.
            digitizer.Open(O.LogicalDeviceId);
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        if (digitizer.IsOpen)
        {
            digitizer.Close();
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<DaqDeviceDescriptor>> EnumerateDevicesAsync() =>
        Task.FromResult<IReadOnlyList<DaqDeviceDescriptor>>(Enumerable.Range(0, digitizer.GetDeviceCount())
            .Select(id => new DaqDeviceDescriptor(id, id, $"PCIe8586 #{id}", false)).ToArray());

    public Task<IReadOnlyList<double>> ReadInstantAsync(IReadOnlyList<int> channels) => Task.Run<IReadOnlyList<double>>(() =>
    {
        var values = digitizer.ReadInstant(O.ChannelCount, RangeVolts);
        // Requested channels are zero-based positions among the ChannelCount values, so an index
        // at or beyond ChannelCount throws.
        return channels.Select(c => values[c]).ToArray();
    });

    public async Task<double[][]> CaptureAsync(Func<Task> trigger)
    {
        var o = O;
        var samples = (int)Math.Round((o.PreTriggerMs + o.PostTriggerMs) * o.ActualSampleRateHz / 1000);
        var range = RangeVolts;
        var acquisition = Task.Run(() => digitizer.Acquire(o.ChannelCount, range, o.ClockDivider, samples));
        // The trigger runs only after PreTriggerMs has passed since the acquisition task started.
        await Task.Delay(TimeSpan.FromMilliseconds(o.PreTriggerMs)).ConfigureAwait(false);
        await trigger().ConfigureAwait(false);
        return await acquisition.ConfigureAwait(false);
    }
}

/*
 * Wraps the native PCIe8586 library behind IDigitizer. Open stores a native handle and throws if
 * it is zero, and Close releases it and resets it so IsOpen turns false. Acquire fills one
 * interleaved buffer of signed codes, throws when the native read returns 0, and splits the buffer
 * into per-channel volts. ReadInstant is a one-sample Acquire.
 */
using System.Runtime.InteropServices;

namespace Pcie8586Probe.Hardware;

/// <summary>PCIe8586 采集卡（调用厂商库 PCIe8586）：14 位有符号码，按通道交错。</summary>
public sealed class Pcie8586Digitizer : IDigitizer
{
    private nint _handle;

    public bool IsOpen => _handle != 0;

    public int GetDeviceCount() => PCIe8586_GetDeviceCount();

    public void Open(int logicalId)
    {
        _handle = PCIe8586_CreateDevice(logicalId);
        if (_handle == 0) throw new InvalidOperationException($"无法打开 PCIe8586 #{logicalId}");
    }

    public void Close()
    {
        if (IsOpen) PCIe8586_ReleaseDevice(_handle);
        _handle = 0;
    }

    /// <summary>
    /// Uses clock divider 1 and one sample per channel, then takes element 0 of each channel's
    /// array.
    /// </summary>
    public double[] ReadInstant(int channelCount, double rangeVolts) =>
        Acquire(channelCount, rangeVolts, 1, 1).Select(x => x[0]).ToArray();

    public double[][] Acquire(int channelCount, double rangeVolts, int clockDivider, int samplesPerChannel)
    {
        var buffer = new short[channelCount * samplesPerChannel];
        // Range code: 0 = ±5 V, 1 = ±1 V.
        if (PCIe8586_ReadDeviceAD(_handle, channelCount, rangeVolts == 1 ? 1 : 0, clockDivider, buffer, samplesPerChannel) == 0)
            throw new InvalidOperationException("PCIe8586 采集失败");
        // Sample i of channel c sits at index i*channelCount+c, and each code is scaled by
        // rangeVolts/8192; on the ±5 V range, code 4096 gives 4096/8192×5 = 2.5 V.
        return Enumerable.Range(0, channelCount)
            .Select(c => Enumerable.Range(0, samplesPerChannel).Select(i => buffer[i * channelCount + c] / 8192.0 * rangeVolts).ToArray())
            .ToArray();
    }

    [DllImport("PCIe8586")] private static extern int PCIe8586_GetDeviceCount();
    [DllImport("PCIe8586")] private static extern nint PCIe8586_CreateDevice(int logicalId);
    [DllImport("PCIe8586")] private static extern int PCIe8586_ReadDeviceAD(nint h, int channelCount, int rangeCode, int clockDivider, short[] buffer, int samplesPerChannel);
    [DllImport("PCIe8586")] private static extern int PCIe8586_ReleaseDevice(nint h);
}

/*
 * Abstracts a digitizer card: count and open cards by logical id, then read one sample per channel
 * or capture per-channel voltage arrays.
 */
namespace Pcie8586Probe.Hardware;

/// <summary>采集卡底层访问：返回按通道分开的电压。</summary>
public interface IDigitizer
{
    int GetDeviceCount();
    void Open(int logicalId);
    void Close();
    bool IsOpen { get; }
    double[] ReadInstant(int channelCount, double rangeVolts);
    double[][] Acquire(int channelCount, double rangeVolts, int clockDivider, int samplesPerChannel);
}

/*
 * Defines the device contracts shared by the mock and real drivers: one connect/disconnect
 * lifecycle with change notification, plus SSPC, power supply, load, digitizer and safety DIO
 * operations and their small result types.
 */
namespace SSPCTester.Devices.Interfaces;

/// <summary>可连接设备。连接状态变化时触发 ConnectionChanged。</summary>
public interface IDeviceConnection
{
    bool IsConnected { get; }
    event EventHandler? ConnectionChanged;
    Task<bool> ConnectAsync();
    Task DisconnectAsync();
}

/// <summary>SSPC 通道状态。</summary>
public enum SspcChannelState { Off, On, Tripped }

/// <summary>SSPC：通道号 1..ChannelCount。</summary>
public interface ISspc : IDeviceConnection
{
    int ChannelCount { get; }
    Task SetChannelAsync(int channel, bool on);
    /// <summary>
    /// SspcModbus casts the raw state register to this enum, so register values 0, 1 and 2 mean
    /// Off, On and Tripped.
    /// </summary>
    Task<SspcChannelState> ReadChannelStateAsync(int channel);
}

/// <summary>程控电源。</summary>
public interface IPowerSupply : IDeviceConnection
{
    Task<string> QueryIdentityAsync();
    Task<double> ReadVoltageAsync();
    Task<double> ReadCurrentAsync();
}

/// <summary>负载读数。</summary>
public sealed record LoadReading(double Volts, double Amps, double Watts);

/// <summary>恒流电子负载；电流 0 即关闭输入。</summary>
public interface ILoad : IDeviceConnection
{
    Task<string> QueryIdentityAsync();
    Task<LoadReading> ReadPowerAsync();
    /// <summary>
    /// MockLoad stores any value, while It87xxLoad turns the input off for values at or below zero.
    /// </summary>
    Task SetCurrentAsync(double amps);
}

/// <summary>采集卡描述。</summary>
public sealed record DaqDeviceDescriptor(int LogicalId, int? PhysicalId, string DisplayName, bool IsMock);

/// <summary>采集卡：返回原始电压。</summary>
public interface IDaq : IDeviceConnection
{
    /// <summary>
    /// The mock returns one entry with a null PhysicalId; the real driver numbers cards 0..count-1
    /// with PhysicalId equal to LogicalId.
    /// </summary>
    Task<IReadOnlyList<DaqDeviceDescriptor>> EnumerateDevicesAsync();
    Task<IReadOnlyList<double>> ReadInstantAsync(IReadOnlyList<int> channels);
    /// <summary>
    /// Implementations call trigger during the capture, and the result is indexed first by channel,
    /// then by sample.
    /// </summary>
    Task<double[][]> CaptureAsync(Func<Task> trigger);
}

/// <summary>急停 DIO：读写原始电平。</summary>
public interface ISafetyDio : IDeviceConnection
{
    Task<bool> ReadInputAsync(int channel);
    Task WriteOutputAsync(int channel, bool level);
}

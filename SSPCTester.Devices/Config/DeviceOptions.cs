/*
 * Holds the settings tree bound from configuration for every instrument: the SSPC over serial
 * Modbus, the power supply and load over SCPI/TCP, the digitizer and the emergency-stop DIO card.
 * MockMode and each section's UseMock flag choose simulated drivers. The switching wrappers read
 * these flags through IOptions on every call, so the values in force at connect time decide which
 * driver serves.
 */
using System.IO.Ports;

namespace SSPCTester.Devices.Config;

/// <summary>设备配置（绑定自 "Devices" 配置节）。</summary>
public sealed class DeviceOptions
{
    /// <summary>
    /// When true, every switchable device uses its mock, whatever its own UseMock says.
    /// </summary>
    public bool MockMode { get; set; }
    public SspcOptions Sspc { get; set; } = new();
    public PowerSupplyOptions PowerSupply { get; set; } = new();
    public LoadOptions Load { get; set; } = new();
    public DaqOptions Daq { get; set; } = new();
    public Pci2312Options Pci2312 { get; set; } = new();
}

/// <summary>SSPC（Modbus RTU 串口）配置。</summary>
public sealed class SspcOptions
{
    public bool UseMock { get; set; }
    public bool AutoConnect { get; set; }
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public int DataBits { get; set; } = 8;
    public Parity Parity { get; set; } = Parity.None;
    public StopBits StopBits { get; set; } = StopBits.One;
    public int ReadTimeoutMs { get; set; } = 500;
    public int Retry { get; set; } = 2;
    /// <summary>
    /// SspcModbus resolves this path against the application base directory at connect time, and
    /// the JSON supplies the coil and state register bases.
    /// </summary>
    public string DeviceProfilePath { get; set; } = "Config/device-profile.json";
    /// <summary>
    /// When set, SspcModbus tries to switch off channels 1..ChannelCount before it closes the port,
    /// ignoring any errors.
    /// </summary>
    public bool CloseAllRelaysOnDisconnect { get; set; }
    public bool LogRawFrames { get; set; }
    /// <summary>
    /// Gives the Modbus slave address of each module in channel order. ChannelCount is length ×
    /// ChannelsPerModule, so an empty array means zero channels.
    /// </summary>
    public int[] ModuleAddresses { get; set; } = [];
    /// <summary>
    /// Channel n maps to module (n-1)/ChannelsPerModule and to register offset
    /// (n-1)%ChannelsPerModule.
    /// </summary>
    public int ChannelsPerModule { get; set; } = 8;
}

/// <summary>UDP5080 程控电源（SCPI/TCP）配置。</summary>
public sealed class PowerSupplyOptions
{
    public bool UseMock { get; set; }
    public bool AutoConnect { get; set; }
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 5025;
    public double TimeoutSeconds { get; set; } = 2;
    /// <summary>
    /// When true, Udp5080 pings Host first and reports failure without opening TCP if the ping does
    /// not succeed.
    /// </summary>
    public bool RequirePingBeforeConnect { get; set; }
    public string Terminator { get; set; } = "\n";
    public string IdnCommand { get; set; } = "*IDN?";
    /// <summary>
    /// Udp5080 sends this verbatim, and the reply must parse as an invariant-culture number.
    /// </summary>
    public string VoltageCommand { get; set; } = "MEASure:VOLTage?";
    public string CurrentCommand { get; set; } = "MEASure:CURRent?";
}

/// <summary>负载读数查询方式：一次组合查询或三次分开查询。</summary>
public enum LoadQueryMode { Combined, Separate }

/// <summary>IT8702P 电子负载（SCPI/TCP）配置。</summary>
public sealed class LoadOptions
{
    public bool UseMock { get; set; }
    public bool AutoConnect { get; set; }
    public string PortName { get; set; } = "";
    public int BaudRate { get; set; } = 9600;
    public string Host { get; set; } = "";
    public int Port { get; set; } = 30000;
    public double TimeoutSeconds { get; set; } = 3;
    public string Terminator { get; set; } = "\n";
    /// <summary>
    /// It87xxLoad sends CHAN with this number before every operation.
    /// </summary>
    public int Channel { get; set; } = 1;
    /// <summary>
    /// When true, queries use the FETC prefix instead of MEAS.
    /// </summary>
    public bool UseFetch { get; set; }
    /// <summary>
    /// The default is Combined: one query with three sub-commands whose reply is split on ';'.
    /// Separate sends three queries.
    /// </summary>
    public LoadQueryMode QueryMode { get; set; }
}

/// <summary>PCIe8586 采集卡配置。</summary>
public sealed class DaqOptions
{
    /// <summary>采集卡基准采样时钟（Hz）。</summary>
    public const double BaseClockHz = 80_000_000;

    public bool UseMock { get; set; }
    public bool AutoConnect { get; set; }
    public int LogicalDeviceId { get; set; }
    public int ChannelCount { get; set; } = 1;
    /// <summary>
    /// Only the exact text PlusMinus1V selects ±1 V; any other value is treated as ±5 V.
    /// </summary>
    public string InputRange { get; set; } = "PlusMinus5V";
    /// <summary>
    /// Divides BaseClockHz; the default gives 80 000 000 / 1000 = 80 kHz.
    /// </summary>
    public int ClockDivider { get; set; } = 1000;
    /// <summary>
    /// Capture length is (PreTriggerMs+PostTriggerMs)×rate/1000 samples; the defaults give 103 ms
    /// at 80 kHz = 8240 samples per channel.
    /// </summary>
    public double PreTriggerMs { get; set; } = 3;
    public double PostTriggerMs { get; set; } = 100;
    public List<DaqChannelOptions> Channels { get; set; } = [];
    public double ActualSampleRateHz => BaseClockHz / ClockDivider;
}

/// <summary>采集通道的角色与标定：标定值 = 原始值 × Scale + Offset。</summary>
public sealed class DaqChannelOptions
{
    public int PhysicalChannel { get; set; }
    public string Role { get; set; } = "Unconfigured";
    public string Name { get; set; } = "";
    public double Scale { get; set; } = 1;
    public double Offset { get; set; }
    public bool IsCalibrated { get; set; }
}

/// <summary>PCI2312 急停 DIO 卡配置。</summary>
public sealed class Pci2312Options
{
    public bool Enabled { get; set; }
    public bool UseMock { get; set; }
    public bool AutoConnect { get; set; }
    public int DeviceId { get; set; }
    public int EmergencyInputChannel { get; set; }
    public bool EmergencyInputActiveHigh { get; set; } = true;
    public int AlarmOutputChannel { get; set; }
    public bool AlarmOutputActiveHigh { get; set; } = true;
    public int PollIntervalMs { get; set; } = 100;
}

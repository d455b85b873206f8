/*
 * The project model that ProjectStore saves as project.json and the report builders read: device
 * data, report settings, an overall verdict and one result list per test module. A test module
 * clears its list once it starts testing channels, then adds one row per channel, so each list
 * holds only that module's latest run. FolderPath is not serialized, and the store sets it after
 * loading or creating.
 */
using System.Text.Json.Serialization;

namespace SSPCTester.Logic.Models;

/// <summary>测试状态。</summary>
public enum TestStatus { NotRun, Running, Pass, Fail, Skipped }

/// <summary>测试项目：被测设备信息、报告设置与各模块结果。</summary>
public sealed class Project
{
    public string Name { get; set; } = "";
    /// <summary>项目文件夹（加载或创建时设置）。</summary>
    [JsonIgnore] public string FolderPath { get; set; } = "";
    public string Tester { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DutInfo Dut { get; set; } = new();
    public ReportSettings Report { get; set; } = new();
    public TestStatus OverallStatus { get; set; }
    public List<BasicResult> BasicResults { get; set; } = [];
    public List<CurveResult> CurveResults { get; set; } = [];
    public List<PowerResult> PowerResults { get; set; } = [];
    public List<ProtectResult> ProtectResults { get; set; } = [];
}

/// <summary>被测设备信息。</summary>
public sealed class DutInfo
{
    public string ProductName { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    /// <summary>
    /// PowerTest uses this as the load current, and ProtectTest uses 1.5 times it, so the default
    /// 10 A gives a 15 A protection test.
    /// </summary>
    public double RatedCurrentA { get; set; } = 10;
}

/// <summary>报告文件名模板与启用的章节。</summary>
public sealed class ReportSettings
{
    /// <summary>
    /// This is the report name template. Each {format} part is replaced by the generation time in
    /// that format, and an empty or blank result becomes "report".
    /// </summary>
    public string FileName { get; set; } = "";
    public bool Cover { get; set; } = true;
    public bool Basic { get; set; } = true;
    public bool Curve { get; set; } = true;
    public bool Power { get; set; } = true;
    public bool Protect { get; set; } = true;
}

/// <summary>基本通断测试结果。</summary>
public sealed class BasicResult
{
    public int Channel { get; set; }
    public bool OnOk { get; set; }
    public bool OffOk { get; set; }
    public TestStatus Status { get; set; }
}

/// <summary>特性曲线测试结果；视图窗口由用户在曲线页设置。</summary>
public sealed class CurveResult
{
    public int Channel { get; set; }
    /// <summary>
    /// Null when the rising capture never crossed the 10 % or 90 % level after the trigger.
    /// </summary>
    public double? RiseTimeMs { get; set; }
    public double? FallTimeMs { get; set; }
    public string? RisingWaveformPath { get; set; }
    public string? FallingWaveformPath { get; set; }
    /// <summary>
    /// The shared display window. The rising or falling pair below overrides each end separately
    /// when set.
    /// </summary>
    public double? ViewStartMs { get; set; }
    public double? ViewEndMs { get; set; }
    public double? RisingViewStartMs { get; set; }
    public double? RisingViewEndMs { get; set; }
    public double? FallingViewStartMs { get; set; }
    public double? FallingViewEndMs { get; set; }
    public TestStatus Status { get; set; }
}

/// <summary>功率测试结果。</summary>
public sealed class PowerResult
{
    public int Channel { get; set; }
    public double InputVoltage { get; set; }
    public double InputCurrent { get; set; }
    public double OutputVoltage { get; set; }
    public double OutputCurrent { get; set; }
    public double OutputPower { get; set; }
    public double VoltageDrop { get; set; }
    public double PowerLoss { get; set; }
    public TestStatus Status { get; set; }
}

/// <summary>过流保护测试结果。</summary>
public sealed class ProtectResult
{
    public int Channel { get; set; }
    public double TestCurrentA { get; set; }
    public bool Tripped { get; set; }
    public TestStatus Status { get; set; }
}

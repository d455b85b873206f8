namespace SSPCTester.UI.ViewModels;

/// <summary>采集通道角色选项。</summary>
public sealed record DaqRoleOption(string Value, string DisplayName);

/// <summary>SCPI 命令结束符选项。</summary>
public sealed record TerminatorOption(string DisplayName, string Value);

namespace SSPCTester.UI.Services;

/// <summary>界面日志级别。</summary>
public enum UiLogLevel { Info, Success, Warning, Error }

/// <summary>一条界面日志。</summary>
public sealed record LogEntry(DateTime Time, UiLogLevel Level, string Message);

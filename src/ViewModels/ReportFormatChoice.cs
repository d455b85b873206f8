using SSPCTester.Logic.Report;

namespace SSPCTester.UI.ViewModels;

/// <summary>
/// UI-side mirror of <see cref="ReportOutputFormat"/> with a display name
/// suitable for combobox binding. Kept in the UI project so the Logic
/// project doesn't grow a display-name concern.
/// </summary>
public sealed record ReportFormatChoice(ReportOutputFormat Format, string DisplayName);

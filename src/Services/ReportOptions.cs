/*
 * Report settings with a save path that is empty by default and an output format that defaults to
 * "Pdf".
 */
namespace SSPCTester.UI.Services;

public sealed class ReportOptions
{
    public const string SectionName = "Report";
    public string SavePath { get; set; } = "";
    public string Format { get; set; } = "Pdf";
}

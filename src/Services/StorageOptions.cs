/*
 * Storage settings holding the projects root folder, which is empty by default.
 */
namespace SSPCTester.UI.Services;

public sealed class StorageOptions
{
    public const string SectionName = "Storage";
    public string ProjectsRoot { get; set; } = "";
}

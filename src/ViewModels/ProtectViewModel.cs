using System.Collections.ObjectModel;
using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>保护测试结果面板。</summary>
public sealed class ProtectViewModel
{
    public ObservableCollection<ProtectResult> Results { get; } = new();

    public void SetProject(Project p)
    {
        Results.Clear();
        foreach (var r in p.ProtectResults) Results.Add(r);
    }
}

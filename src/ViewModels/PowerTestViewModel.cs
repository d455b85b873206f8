using System.Collections.ObjectModel;
using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>功率测试结果面板。</summary>
public sealed class PowerTestViewModel
{
    public ObservableCollection<PowerResult> Results { get; } = new();

    public void SetProject(Project p)
    {
        Results.Clear();
        foreach (var r in p.PowerResults) Results.Add(r);
    }
}

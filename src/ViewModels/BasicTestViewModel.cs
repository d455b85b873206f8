using System.Collections.ObjectModel;
using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>基本测试结果面板。</summary>
public sealed class BasicTestViewModel
{
    public ObservableCollection<BasicResult> Results { get; } = new();

    public void SetProject(Project p)
    {
        Results.Clear();
        foreach (var r in p.BasicResults) Results.Add(r);
    }
}

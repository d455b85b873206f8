/*
 * Each result panel supplies a selector for one project result list; SetProject replaces Results
 * with that list's items.
 */
using System.Collections.ObjectModel;
using SSPCTester.Logic.Models;

namespace SSPCTester.UI.ViewModels;

/// <summary>结果面板：列出项目中某一测试模块的结果。</summary>
public abstract class ResultsViewModel<T>(Func<Project, IEnumerable<T>> results)
{
    public ObservableCollection<T> Results { get; } = new();

    public void SetProject(Project p)
    {
        Results.Clear();
        foreach (var r in results(p)) Results.Add(r);
    }
}

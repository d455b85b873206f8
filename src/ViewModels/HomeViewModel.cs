/*
 * Fills RecentProjects from ProjectStore in a load that the constructor starts without awaiting,
 * so the list fills after construction. The OpenProject command only raises ProjectOpened, for a
 * listener to open the project.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Storage;

namespace SSPCTester.UI.ViewModels;

/// <summary>首页：最近项目列表。</summary>
public sealed partial class HomeViewModel
{
    public HomeViewModel(ProjectStore store) => _ = LoadAsync(store);

    public ObservableCollection<Project> RecentProjects { get; } = [];

    /// <summary>请求打开项目（由主视图模型处理）。</summary>
    public event Action<Project>? ProjectOpened;

    [RelayCommand]
    private void OpenProject(Project p) => ProjectOpened?.Invoke(p);

    private async Task LoadAsync(ProjectStore store)
    {
        foreach (var p in await store.ListAsync()) RecentProjects.Add(p);
    }
}

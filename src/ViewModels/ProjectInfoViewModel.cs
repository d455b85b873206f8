/*
 * Holds the project shown on the info page for editing and writes it back through ProjectStore on
 * Save, logging success or the error message. With no project set, Save does nothing.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Storage;
using SSPCTester.UI.Services;

namespace SSPCTester.UI.ViewModels;

/// <summary>项目信息页：编辑被测设备信息与报告设置并保存。</summary>
public sealed partial class ProjectInfoViewModel(ProjectStore store, UiLogSink log) : ObservableObject
{
    [ObservableProperty] private Project? _project;

    public void SetProject(Project p) => Project = p;

    [RelayCommand]
    private async Task Save()
    {
        if (Project is not { } p) return;
        try
        {
            await store.SaveAsync(p);
            log.Add(UiLogLevel.Success, $"项目已保存：{p.Name}");
        }
        catch (Exception ex) { log.Add(UiLogLevel.Error, $"保存项目失败：{ex.Message}"); }
    }
}

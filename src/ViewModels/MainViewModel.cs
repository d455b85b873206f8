/*
 * Drives the main window: it builds the project tree from ProjectStore and swaps CurrentPage among
 * the home, info, test host, report and settings view models. Initialize auto-connects the devices
 * and starts the safety monitor, whose emergency stop cancels the running session. Opening a tree
 * node or a home entry reloads the project from disk before showing it. RunAll runs one
 * TestSessionViewModel through the shared TestHostViewModel, saves the project in a finally block
 * even after a cancel or error, and logs the verdict.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Storage;
using SSPCTester.UI.Services;
using SSPCTester.UI.Views;

namespace SSPCTester.UI.ViewModels;

/// <summary>主窗口：项目树、页面导航、设备自动连接与全部测试的运行。</summary>
public sealed partial class MainViewModel(IServiceProvider sp, ProjectStore store, UiLogSink log,
    SafetyMonitorService safety, TestHostViewModel testHost) : ObservableObject
{
    /// <summary>
    /// Set only while RunAll awaits a run, so CancelRun and the emergency stop do nothing between
    /// runs.
    /// </summary>
    private TestSessionViewModel? _session;

    [ObservableProperty] private object? _currentPage;
    [ObservableProperty] private Project? _currentProject;

    public ObservableCollection<ProjectNode> ProjectTree { get; } = [];
    public ObservableCollection<LogEntry> LogEntries => log.Entries;

    public async void Initialize()
    {
        // Devices connect one after another in this fixed order; a failure is only logged, and the
        // next device is still tried.
        await RefreshTreeAsync();
        GoHome();
        var o = Get<IOptions<DeviceOptions>>().Value;
        await ConnectAsync("SSPC", o.Sspc.AutoConnect, Get<ISspc>());
        await ConnectAsync("电源", o.PowerSupply.AutoConnect, Get<IPowerSupply>());
        await ConnectAsync("电子负载", o.Load.AutoConnect, Get<ILoad>());
        await ConnectAsync("采集卡", o.Daq.AutoConnect, Get<IDaq>());
        // PCI2312 needs both AutoConnect and Enabled, matching the monitor, which polls only while
        // Enabled.
        await ConnectAsync("PCI2312", o.Pci2312.AutoConnect && o.Pci2312.Enabled, Get<ISafetyDio>());
        safety.EmergencyStop += () => _session?.Cancel();
        safety.Start();
    }

    public void HandleNodeActivated(ProjectNode node) => Open(node.Project, node.Kind);

    private T Get<T>() where T : notnull => sp.GetRequiredService<T>();

    private async Task ConnectAsync(string name, bool auto, IDeviceConnection device)
    {
        if (!auto) return;
        try
        {
            // A false result logs a warning and an exception logs an error with its message; with
            // auto off, nothing is logged.
            var ok = await device.ConnectAsync();
            log.Add(ok ? UiLogLevel.Success : UiLogLevel.Warning, name + (ok ? "已连接" : "连接失败"));
        }
        catch (Exception ex) { log.Add(UiLogLevel.Error, $"{name}连接失败：{ex.Message}"); }
    }

    private async Task RefreshTreeAsync()
    {
        ProjectTree.Clear();
        // Each project node gets info, test and report children that carry the same Project. A
        // click on the project node itself opens the info page, because Open treats any kind other
        // than Test or Report as info.
        foreach (var p in await store.ListAsync())
            ProjectTree.Add(new(p.Name, ProjectNodeKind.Project, p)
            {
                Children = { new("项目信息", ProjectNodeKind.Info, p), new("测试", ProjectNodeKind.Test, p), new("报告", ProjectNodeKind.Report, p) }
            });
    }

    private async void Open(Project stale, ProjectNodeKind kind = ProjectNodeKind.Info)
    {
        var p = await store.LoadAsync(stale.FolderPath); // what was last saved, not the tree's copy
        CurrentProject = p;
        if (kind == ProjectNodeKind.Test) { testHost.SetProject(p); CurrentPage = testHost; }
        else if (kind == ProjectNodeKind.Report) { var r = Get<ReportViewModel>(); r.SetProject(p); CurrentPage = r; }
        else { var i = Get<ProjectInfoViewModel>(); i.SetProject(p); CurrentPage = i; }
    }

    [RelayCommand]
    private void GoHome()
    {
        var home = Get<HomeViewModel>();
        // Home requests call Open with the default Info kind, so a project chosen there shows its
        // info page.
        home.ProjectOpened += p => Open(p);
        CurrentPage = home;
    }

    [RelayCommand]
    private async Task NewProject()
    {
        var dlg = new NewProjectDialog { Owner = Application.Current.MainWindow };
        if (dlg.ShowDialog() != true) return;
        try
        {
            var p = await store.CreateAsync(dlg.ProjectName, dlg.SerialNumber, dlg.Model, dlg.Tester);
            log.Add(UiLogLevel.Success, $"项目已创建：{p.Name}");
            await RefreshTreeAsync();
            Open(p);
        }
        catch (Exception ex) { log.Add(UiLogLevel.Error, $"新建项目失败：{ex.Message}"); }
    }

    [RelayCommand]
    private void OpenSettings()
    {
        var s = Get<SettingsViewModel>();
        s.SetCloseAction(GoHome);
        CurrentPage = s;
    }

    [RelayCommand]
    private async Task RunAll()
    {
        if (CurrentProject is not { } p) { log.Add(UiLogLevel.Warning, "请先打开一个项目。"); return; }
        // ActivatorUtilities takes the project as an explicit constructor argument and resolves
        // the session's other dependencies from sp.
        var s = _session = ActivatorUtilities.CreateInstance<TestSessionViewModel>(sp, p);
        testHost.SetProject(p);
        testHost.AttachSession(s);
        CurrentPage = testHost;
        log.Add(UiLogLevel.Info, $"开始全部测试：{p.Name}");
        try
        {
            try { await s.RunAllAsync(); }
            finally
            {
                // Clearing _session and saving here keeps the results finished before a cancel or
                // a module error; the test host is then refreshed with the saved project.
                _session = null;
                await store.SaveAsync(p);
                testHost.SetProject(p);
            }
            // A rethrown cancellation skips the verdict and is logged as a warning instead.
            var pass = p.OverallStatus == TestStatus.Pass;
            log.Add(pass ? UiLogLevel.Success : UiLogLevel.Error, $"全部测试结束：{p.Name}，{(pass ? "合格" : "不合格")}");
        }
        catch (OperationCanceledException) { log.Add(UiLogLevel.Warning, "测试已取消，已完成的结果已保存。"); }
        catch (Exception ex) { log.Add(UiLogLevel.Error, $"测试失败：{ex.Message}"); }
    }

    [RelayCommand]
    private void CancelRun() => _session?.Cancel();
}

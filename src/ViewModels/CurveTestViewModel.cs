/*
 * Shows one project's curve results in a table, with the rising and falling waveform images of the
 * selected row. SetProject fills Results and selects the first row; that selection change runs
 * Refresh, which loads the row's saved waveforms through WaveformStore and renders them. During a
 * run, AttachSession instead renders each channel's fresh curves as CurveReady reports them,
 * marshalled onto the UI dispatcher.
 */
using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Report;
using SSPCTester.Logic.Storage;
using SSPCTester.UI.Views;

namespace SSPCTester.UI.ViewModels;

/// <summary>特性曲线面板：结果表、上升沿/下降沿波形图。</summary>
public sealed partial class CurveTestViewModel : ObservableObject
{
    private Project? _project;

    [ObservableProperty] private CurveResult? _selectedResult;
    [ObservableProperty] private byte[]? _risingImage;
    [ObservableProperty] private byte[]? _fallingImage;

    public ObservableCollection<CurveResult> Results { get; } = new();

    public void SetProject(Project p)
    {
        _project = p;
        Results.Clear();
        foreach (var r in p.CurveResults) Results.Add(r);
        // Reset first so the first row reloads even when it is the same object.
        SelectedResult = null;
        SelectedResult = Results.FirstOrDefault();
    }

    public void AttachSession(TestSessionViewModel s) =>
        s.CurveReady += (ch, rising, falling) => Application.Current.Dispatcher.InvokeAsync(() =>
        {
            RisingImage = CurveImageRenderer.RenderRisingChannel(ch, rising, null, null);
            FallingImage = CurveImageRenderer.RenderFallingChannel(ch, falling, null, null);
        });

    partial void OnSelectedResultChanged(CurveResult? value) => _ = Refresh();

    /// <summary>重新载入选中通道的波形，应用表中编辑的显示窗口。</summary>
    [RelayCommand]
    private async Task Refresh()
    {
        var r = SelectedResult;
        // With no project or no selected row, both images are cleared.
        if (_project is null || r is null) { RisingImage = FallingImage = null; return; }
        var rising = await WaveformStore.LoadAsync(_project, r.RisingWaveformPath);
        var falling = await WaveformStore.LoadAsync(_project, r.FallingWaveformPath);
        (RisingImage, FallingImage) = CurveImageRenderer.RenderChannel(r, rising, falling);
    }

    /// <summary>
    /// The popup gets this same view model, so it mirrors the selection and images shown here.
    /// </summary>
    [RelayCommand]
    private void Popup() => new CurvePopupWindow(this) { Owner = Application.Current.MainWindow }.Show();
}

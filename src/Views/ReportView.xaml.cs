/*
 * Keeps a WebView2 PDF preview in step with the PreviewSource of a ReportViewModel. The control
 * subscribes to the PropertyChanged event of one view model at a time. It attaches when that model
 * becomes the DataContext or when the control loads, and detaches when the model is replaced or
 * the control unloads. Each PreviewSource change navigates the browser. A null source or the lack
 * of a model shows a blank page instead. Failures are passed back through PreviewUnavailable.
 */
using System;
using System.Windows.Controls;
using System.ComponentModel;
using Microsoft.Web.WebView2.Core;
using SSPCTester.UI.ViewModels;

namespace SSPCTester.UI.Views;

public partial class ReportView : UserControl
{
    /// <summary>
    /// The model whose PropertyChanged is handled; null means no handler is attached, which the
    /// Loaded check relies on.
    /// </summary>
    private ReportViewModel? _viewModel;

    public ReportView()
    {
        InitializeComponent();

        DataContextChanged += (_, e) =>
        {
            // Detach from the previous model first so a replaced view model stops driving
            // navigation.
            if (_viewModel is not null) _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel = e.NewValue as ReportViewModel;
            if (_viewModel is not null)
            {
                _viewModel.PropertyChanged += ViewModel_PropertyChanged;
                NavigatePreview(_viewModel.PreviewSource);
            }
            else
            {
                NavigateBlank();
            }
        };
        // Loaded again with the same view model, DataContextChanged does not fire, so attach here.
        Loaded += (_, _) =>
        {
            // Returns when a handler is already attached, so a second subscription cannot cause
            // duplicate navigations.
            if (_viewModel is not null || DataContext is not ReportViewModel model) return;
            _viewModel = model;
            _viewModel.PropertyChanged += ViewModel_PropertyChanged;
            NavigatePreview(_viewModel.PreviewSource);
        };
        // On unload, detach and clear the page so a closed screen keeps no report loaded and
        // ignores later selection changes until it is loaded again.
        Unloaded += (_, _) =>
        {
            if (_viewModel is not null) _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
            _viewModel = null;
            NavigateBlank();
        };
    }

    private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(ReportViewModel.PreviewSource) && sender is ReportViewModel model)
        {
            NavigatePreview(model.PreviewSource);
        }
    }

    private void PdfPreview_CoreWebView2InitializationCompleted(object? sender, CoreWebView2InitializationCompletedEventArgs e)
    {
        // Success needs no action; on failure, a ReportViewModel DataContext, if present, is told
        // the preview cannot be shown.
        if (e.IsSuccess) return;
        if (DataContext is ReportViewModel model)
        {
            model.PreviewUnavailable("PDF 预览初始化失败。请确认已安装 Microsoft Edge WebView2 Runtime，或使用“打开文件夹”查看报告。");
        }
    }

    private void NavigatePreview(Uri? source)
    {
        if (source is null)
        {
            NavigateBlank();
            return;
        }

        // Setting Source can throw; the page is then blanked and the model given a fallback
        // message.
        try
        {
            PdfPreview.Source = source;
        }
        catch
        {
            NavigateBlank();
            _viewModel?.PreviewUnavailable("PDF 预览加载失败。请使用“打开文件夹”查看报告。");
        }
    }

    private void NavigateBlank()
    {
        // Exceptions are swallowed, so blanking is best effort.
        try
        {
            PdfPreview.Source = new Uri("about:blank");
        }
        catch
        {
            // WebView2 is not ready yet.
        }
    }
}

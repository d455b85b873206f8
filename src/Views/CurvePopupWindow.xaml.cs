/*
 * Popup window that loads its XAML, binds to the given curve test view model and closes from its
 * click handler.
 */
using System.Windows;
using SSPCTester.UI.ViewModels;

namespace SSPCTester.UI.Views;

/// <summary>特性曲线波形弹窗。</summary>
public partial class CurvePopupWindow : Window
{
    public CurvePopupWindow(CurveTestViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}

/*
 * Main window code-behind that takes its view model through the constructor, uses it as the data
 * context, and passes tree node activations to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using SSPCTester.UI.ViewModels;

namespace SSPCTester.UI.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(MainViewModel vm)
    {
        InitializeComponent();
        _vm = vm; DataContext = vm;
        // 窗口加载后再初始化
        Loaded += (_, _) => _vm.Initialize();
    }

    private void ProjectTree_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Only a selected ProjectNode is acted on; a double-click with no selection or on another
        // item type is left unhandled.
        if (sender is TreeView tv && tv.SelectedItem is ProjectNode node)
        {
            _vm.HandleNodeActivated(node);
            e.Handled = true;
        }
    }
}

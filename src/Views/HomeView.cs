/*
 * Home page code-behind that forwards a double-click on a grid row to the view model's
 * open-project command.
 */
using System.Windows.Controls;
using System.Windows.Input;
using SSPCTester.Logic.Models;
using SSPCTester.UI.ViewModels;

namespace SSPCTester.UI.Views;

/// <summary>首页：双击最近项目行 = 打开项目（与 TreeView 双击行为一致）。</summary>
public partial class HomeView : UserControl
{
    public HomeView()
    {
        InitializeComponent();
    }

    private void OnRowDouble(object sender, MouseButtonEventArgs e)
    {
        // Does nothing unless the grid, the selected project and the view model all have the
        // expected types.
        if (sender is DataGrid g && g.SelectedItem is Project p && DataContext is HomeViewModel vm)
            vm.OpenProjectCommand.Execute(p);
    }
}

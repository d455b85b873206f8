/*
 * Settings panel code-behind with one shared change handler that pushes the edited control's value
 * into its binding source and then asks the view model to refresh the draft preview.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using SSPCTester.UI.ViewModels;

namespace SSPCTester.UI.Views;

/// <summary>设置-手动项面板：任意面板控件变化后刷新草稿预览。
/// 先主动 UpdateSource 同步控件中的输入，否则预览会读到过期草稿。
/// ComboBox 的 SelectedValue / SelectedItem / Text 绑定、TextBox 的 Text 绑定、
/// ToggleButton 的 IsChecked 绑定都会被即时写回。</summary>
public partial class SettingsManualView : UserControl
{
    public SettingsManualView() => InitializeComponent();

    private void DraftChanged(object sender, RoutedEventArgs e)
    {
        // Ignores change events raised while controls are still being set up, before the view has
        // loaded.
        if (!IsLoaded) return;
        UpdateBindingSource(sender);
        if (DataContext is SettingsViewModel vm) vm.NotifyDraftChanged();
    }

    private static void UpdateBindingSource(object sender)
    {
        // For a ComboBox all three properties are pushed, and GetBindingExpression returns null
        // for any unbound one, so those are skipped.
        if (sender is ComboBox combo)
        {
            combo.GetBindingExpression(Selector.SelectedValueProperty)?.UpdateSource();
            combo.GetBindingExpression(Selector.SelectedItemProperty)?.UpdateSource();
            combo.GetBindingExpression(ComboBox.TextProperty)?.UpdateSource();
            return;
        }

        if (sender is TextBox tb)
        {
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            return;
        }

        if (sender is ToggleButton tgl)
            tgl.GetBindingExpression(ToggleButton.IsCheckedProperty)?.UpdateSource();
    }
}

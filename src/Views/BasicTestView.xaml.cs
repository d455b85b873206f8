/*
 * Code-behind for the basic test page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SSPCTester.UI.Views;

/// <summary>基本测试页。</summary>
public partial class BasicTestView : UserControl
{
    public BasicTestView()
    {
        InitializeComponent();
    }
}

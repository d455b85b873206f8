/*
 * Code-behind for the curve test page; it only loads its XAML.
 */
using System.Windows.Controls;

namespace SSPCTester.UI.Views;

/// <summary>特性曲线测试页。</summary>
public partial class CurveTestView : UserControl
{
    public CurveTestView()
    {
        InitializeComponent();
    }
}

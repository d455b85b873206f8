using System.Windows.Controls;

namespace SSPCTester.UI.Views;

public partial class TestHostView : UserControl{public TestHostView()=>InitializeComponent();}

using System.Windows.Controls;

namespace SSPCTester.UI.Views;

public partial class ProtectView : UserControl{public ProtectView()=>InitializeComponent();}

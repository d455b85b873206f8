using System.Windows.Controls;

namespace SSPCTester.UI.Views;

public partial class SettingsView : UserControl{public SettingsView()=>InitializeComponent();}

/*
 * Modal dialog that collects a new project's name, serial number, model and tester; the properties
 * keep their empty defaults unless OK succeeds.
 */
using System;
using System.Windows;

namespace SSPCTester.UI.Views;

/// <summary>新建项目：填写项目名称（必填）、序列号、型号与测试人员。</summary>
public partial class NewProjectDialog : Window
{
    public string ProjectName { get; private set; } = "";
    public string SerialNumber { get; private set; } = "";
    public string Model { get; private set; } = "";
    public string Tester { get; private set; } = "";

    public NewProjectDialog()
    {
        InitializeComponent();
        // On load, fills in a timestamped default name and selects it, so typing replaces it.
        Loaded += (_, _) => { NameBox.Text = $"项目-{DateTime.Now:yyyyMMdd-HHmm}"; NameBox.SelectAll(); NameBox.Focus(); };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        string name = NameBox.Text?.Trim() ?? "";
        // A blank name shows a notice and keeps the dialog open; the other fields may stay empty.
        if (string.IsNullOrWhiteSpace(name)) { MessageBox.Show("请输入项目名称。", "提示", MessageBoxButton.OK, MessageBoxImage.Information); NameBox.Focus(); return; }
        ProjectName = name;
        SerialNumber = SerialBox.Text?.Trim() ?? "";
        Model = ModelBox.Text?.Trim() ?? "";
        Tester = TesterBox.Text?.Trim() ?? "";
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}

/*
 * An editable row for one DAQ channel. Changes to role, name, scale, offset or the calibrated flag
 * call one callback supplied by the owner, so the owner can react to edits. Changes to IsEnabled
 * never call it.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SSPCTester.UI.ViewModels;

/// <summary>采集卡单个物理通道的标定与角色编辑项（标定对话框的每一行）。</summary>
public sealed partial class DaqChannelEditor : ObservableObject
{
    /// <summary>物理通道号。</summary>
    public int PhysicalChannel { get; init; }

    /// <summary>行名：CH 加物理通道号。</summary>
    public string ChannelName => $"CH{PhysicalChannel}";

    /// <summary>
    /// 角色、名称、标定 a/b 或“已标定”被改动时调用的回调。
    /// IsEnabled 的改动不调用它。
    /// </summary>
    private Action? _changed;
    /// <summary>
    /// Replaces any earlier handler. Edits made before this call notify no one.
    /// </summary>
    public void SetChangeHandler(Action changed) => _changed = changed;

    /// <summary>角色；任一改动即调用回调。</summary>
    [ObservableProperty] private string _role = "Unconfigured";
    /// <summary>
    /// The toolkit's generated setter only runs these hooks when the new value differs from the old
    /// one, so assigning the same value does not call the callback.
    /// </summary>
    partial void OnRoleChanged(string value) => _changed?.Invoke();

    /// <summary>通道名称。</summary>
    [ObservableProperty] private string _name = "";
    partial void OnNameChanged(string value) => _changed?.Invoke();

    /// <summary>标定 a。</summary>
    [ObservableProperty] private double _scale = 1.0;
    /// <summary>
    /// With the defaults of scale 1.0 and offset 0, a new row starts uncalibrated and with neutral
    /// coefficients.
    /// </summary>
    partial void OnScaleChanged(double value) => _changed?.Invoke();

    /// <summary>标定 b。</summary>
    [ObservableProperty] private double _offset;
    partial void OnOffsetChanged(double value) => _changed?.Invoke();

    /// <summary>是否已标定；改动即调用回调。</summary>
    [ObservableProperty] private bool _isCalibrated;
    partial void OnIsCalibratedChanged(bool value) => _changed?.Invoke();

    /// <summary>启用状态。</summary>
    [ObservableProperty] private bool _isEnabled;
}

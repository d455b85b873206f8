/*
 * Provides an editable draft of the device, storage and report settings for a settings window, and
 * runs the device connection tests. The constructor clones the live option objects into the
 * Devices, Storage and Report drafts, and the UI binds to and changes those drafts. Per-channel
 * DAQ editors are written back into the draft whenever it is checked or changed. SaveSettings
 * copies the draft field by field into the live objects and persists them through the settings
 * store. Every connect and test command refuses to run while the draft differs from the live
 * settings, so devices are only exercised with saved configuration.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text.Json;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Options;
using Microsoft.Win32;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;
using SSPCTester.UI.Services;

namespace SSPCTester.UI.ViewModels;

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Live option objects from IOptions, kept separate from the drafts; they change only in
    /// SaveSettings, where they are mutated in place rather than replaced.
    /// </summary>
    private readonly UiLogSink _log;
    private readonly ISspc _sspc;
    private readonly IPowerSupply _power;
    private readonly ILoad _load;
    private readonly IDaq _daq;
    private readonly ISafetyDio _safetyDio;
    private readonly DeviceOptions _runtimeDevices;
    private readonly StorageOptions _runtimeStorage;
    private readonly ReportOptions _runtimeReport;
    private readonly UserSettingsStore _settingsStore;
    /// <summary>
    /// Set by the view through SetCloseAction; while it is null, the Close command does nothing.
    /// </summary>
    private Action? _closeAction;

    public ObservableCollection<string> PortNames { get; } = new();
    public ObservableCollection<DaqDeviceDescriptor> DaqDevices { get; } = new();
    /// <summary>
    /// One editor per draft channel, rebuilt from Devices.Daq.Channels by LoadDaqChannelEditors and
    /// written back by ApplyDaqChannelEditorsToDraft.
    /// </summary>
    public ObservableCollection<DaqChannelEditor> DaqChannelEditors { get; } = new();
    public IReadOnlyList<int> DaqChannelCounts { get; } = new[] { 1, 2, 4, 8 };
    /// <summary>
    /// Selectable PCI2312 channel numbers 0 through 15.
    /// </summary>
    public IReadOnlyList<int> Pci2312Channels { get; } = Enumerable.Range(0, 16).ToArray();
    public IReadOnlyList<string> DaqInputRanges { get; } = new[] { "PlusMinus5V", "PlusMinus1V" };
    public IReadOnlyList<int> DaqClockDividerOptions { get; } = new[] { 1, 2, 5, 10, 20, 50, 100, 1000, 10000, 100000 };
    /// <summary>
    /// Each option pairs the role key stored in DaqChannelOptions.Role with its display label;
    /// DaqValidationMessage matches the key "OutputVoltage" case-insensitively.
    /// </summary>
    public IReadOnlyList<DaqRoleOption> DaqRoleOptions { get; } = new[]
    {
        new DaqRoleOption("Unconfigured", "未配置"),
        new DaqRoleOption("OutputVoltage", "输出电压"),
        new DaqRoleOption("OutputCurrent", "输出电流"),
        new DaqRoleOption("InputVoltage", "输入电压"),
        new DaqRoleOption("InputCurrent", "输入电流"),
        new DaqRoleOption("Auxiliary", "辅助")
    };
    public IReadOnlyList<LoadQueryMode> LoadQueryModes { get; } = Enum.GetValues<LoadQueryMode>();
    public IReadOnlyList<string> ReportFormatOptions { get; } = new[] { "Pdf", "Word", "Both" };
    /// <summary>
    /// Each option pairs a display label with the actual line terminator string stored in the
    /// options.
    /// </summary>
    public IReadOnlyList<TerminatorOption> TerminatorOptions { get; } = new[]
    {
        new TerminatorOption("LF (\\n)", "\n"),
        new TerminatorOption("CRLF (\\r\\n)", "\r\n"),
        new TerminatorOption("CR (\\r)", "\r")
    };

    public SettingsViewModel(
        IOptions<DeviceOptions> devOpts,
        IOptions<StorageOptions> storeOpts,
        IOptions<ReportOptions> reportOpts,
        ISspc sspc,
        IPowerSupply power,
        ILoad load,
        IDaq daq,
        ISafetyDio safetyDio,
        UiLogSink log,
        UserSettingsStore settingsStore)
    {
        _runtimeDevices = devOpts.Value;
        _runtimeStorage = storeOpts.Value;
        _runtimeReport = reportOpts.Value;
        _sspc = sspc;
        _power = power;
        _load = load;
        _daq = daq;
        _safetyDio = safetyDio;
        _log = log;
        _settingsStore = settingsStore;
        // Cloning means edits in the window do not reach the live options until SaveSettings
        // copies them back.
        Devices = CloneDeviceOptions(_runtimeDevices);
        Storage = CloneStorageOptions(_runtimeStorage);
        Report = CloneReportOptions(_runtimeReport);
        // The draft channel list is normalized before the editors are built from it, so the
        // editors start from the same list that a save would produce.
        Devices.Daq.Channels = DaqChannelOptionsNormalizer.Normalize(Devices.Daq.Channels);
        LoadDaqChannelEditors();
        RefreshPorts();
        // Each status string is computed on read, so these handlers only raise change
        // notifications when a device connects or disconnects.
        _sspc.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(SspcStatus));
        _power.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(PowerStatus));
        _load.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(LoadStatus));
        _daq.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(DaqStatus));
        _safetyDio.ConnectionChanged += (_, _) => OnPropertyChanged(nameof(Pci2312Status));
        // Fire-and-forget; RefreshDaqDevices catches its own exceptions and logs them.
        _ = RefreshDaqDevices();
    }

    public DeviceOptions Devices { get; }
    public StorageOptions Storage { get; }
    public ReportOptions Report { get; }

    public int SelectedDaqLogicalId
    {
        get => Devices.Daq.LogicalDeviceId;
        set
        {
            // Skips the notifications and draft refresh when the value is unchanged, which also
            // stops RefreshDaqDevices from looping when it assigns this property.
            if (Devices.Daq.LogicalDeviceId == value)
                return;
            Devices.Daq.LogicalDeviceId = value;
            OnPropertyChanged(nameof(SelectedDaqLogicalId));
            NotifyDraftChanged();
        }
    }

    public string SspcStatus => _sspc.IsConnected ? "已连接" : "未连接";
    public string PowerStatus => _power.IsConnected ? "已连接" : "未连接";
    public string LoadStatus => _load.IsConnected ? "已连接" : "未连接";
    public string DaqStatus => _daq.IsConnected ? "已连接" : "未连接";
    public string Pci2312Status => _safetyDio.IsConnected ? "已连接" : "未连接";
    public double DaqActualSampleRateHz => Devices.Daq.ActualSampleRateHz;
    /// <summary>
    /// The draft counts as unsaved when its JSON form differs from that of the live objects. Any
    /// field the serializer writes therefore counts, including channel order after normalization.
    /// </summary>
    public bool HasUnsavedChanges => !SettingsFingerprint(Devices, Storage, Report)
        .Equals(SettingsFingerprint(_runtimeDevices, _runtimeStorage, _runtimeReport), StringComparison.Ordinal);
    public string DaqValidationMessage
    {
        // The getter has a side effect: it first writes the channel editors into the draft, so it
        // always validates current editor values. The checks run in order and return the first
        // failure.
        get
        {
            ApplyDaqChannelEditorsToDraft();
            if (Devices.Daq.ChannelCount is not (1 or 2 or 4 or 8))
                return "启用通道数只能为 1、2、4 或 8。";
            if (Devices.Daq.ClockDivider < 1)
                return "PCIe8586 时钟分频必须大于 0。";
            if (Devices.Daq.PreTriggerMs <= 0 || Devices.Daq.PostTriggerMs <= 0)
                return "前置和后置采集窗口必须大于 0。";
            // A channel counts as enabled when its physical index is below ChannelCount. For
            // example, ChannelCount 4 enables channels 0 to 3, and a channel 5 row is ignored
            // here.
            var enabledChannels = Devices.Daq.Channels
                .Where(x => x.PhysicalChannel < Devices.Daq.ChannelCount)
                .ToArray();
            if (enabledChannels.Length == 0)
                return "没有启用的采集通道。";
            var outputVoltageChannels = enabledChannels
                .Where(x => string.Equals(x.Role, "OutputVoltage", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            // Exactly one enabled channel may carry the OutputVoltage role. Zero or two both fail,
            // and the message reports the count.
            if (outputVoltageChannels.Length != 1)
                return $"曲线测试需要且只能配置一个输出电压角色，当前为 {outputVoltageChannels.Length} 个。";
            var outputVoltage = outputVoltageChannels[0];
            if (!outputVoltage.IsCalibrated)
                return $"CH{outputVoltage.PhysicalChannel} 输出电压尚未勾选已标定。";
            // A zero or non-finite scale is rejected, as are NaN and infinities.
            if (!double.IsFinite(outputVoltage.Scale) || outputVoltage.Scale == 0)
                return $"CH{outputVoltage.PhysicalChannel} Scale 无效。";
            if (!double.IsFinite(outputVoltage.Offset))
                return $"CH{outputVoltage.PhysicalChannel} Offset 无效。";
            // A valid draft can still differ from the saved settings, and the message then says
            // that tests will run with the last saved configuration.
            return HasUnsavedChanges ? "采集配置有效。未保存，测试仍会使用上一次保存的配置。" : "采集配置有效。";
        }
    }

    public void SetCloseAction(Action closeAction) => _closeAction = closeAction;

    /// <summary>
    /// Called after any draft edit. Editor values are flushed first, then editor enabled states
    /// follow ChannelCount, and the dependent properties are raised last so bindings read fresh
    /// values.
    /// </summary>
    public void NotifyDraftChanged()
    {
        ApplyDaqChannelEditorsToDraft();
        RefreshDaqEditorEnabledStates();
        OnPropertyChanged(nameof(DaqActualSampleRateHz));
        OnPropertyChanged(nameof(DaqValidationMessage));
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    [RelayCommand]
    private void Close()
    {
        _closeAction?.Invoke();
    }

    [RelayCommand]
    private async Task SaveSettings()
    {
        // Editor values are flushed and normalized before copying, so the live options receive the
        // same channel list the validation saw.
        ApplyDaqChannelEditorsToDraft();
        Devices.Daq.Channels = DaqChannelOptionsNormalizer.Normalize(Devices.Daq.Channels);
        ApplyToRuntime(Devices, _runtimeDevices);
        ApplyToRuntime(Storage, _runtimeStorage);
        ApplyToRuntime(Report, _runtimeReport);
        // The copy into the live objects happens before persisting, so the live options are
        // already updated even if SaveAsync throws.
        await _settingsStore.SaveAsync().ConfigureAwait(false);
        OnPropertyChanged(nameof(HasUnsavedChanges));
        OnPropertyChanged(nameof(DaqValidationMessage));
        _log.Add(UiLogLevel.Success, "设置已保存。重新连接请单独点击“重新连接”。");
    }

    [RelayCommand]
    private void RefreshPorts()
    {
        // A port that is configured but not currently present is appended after the sorted list,
        // so the selection survives a refresh while the device is unplugged.
        var selected = Devices.Sspc.PortName;
        PortNames.Clear();
        foreach (var name in SerialPort.GetPortNames().OrderBy(x => x))
            PortNames.Add(name);

        if (!string.IsNullOrWhiteSpace(selected) && !PortNames.Contains(selected))
            PortNames.Add(selected);
    }

    [RelayCommand]
    private async Task ReconnectAll()
    {
        // Devices are reconnected one after another in a fixed order, and each step logs its own
        // outcome. A failure in one does not stop the next, because Reconnect and
        // TestDaqSavedConfig catch exceptions.
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await Reconnect("SSPC", _sspc).ConfigureAwait(false);
        await Reconnect("电源", _power).ConfigureAwait(false);
        await Reconnect("负载", _load).ConfigureAwait(false);
        await TestDaqSavedConfig().ConfigureAwait(false);
        await Reconnect("PCI2312", _safetyDio).ConfigureAwait(false);
        RaiseStatuses();
    }

    [RelayCommand]
    private async Task TestSspc()
    {
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await Reconnect("SSPC", _sspc).ConfigureAwait(false);
        OnPropertyChanged(nameof(SspcStatus));
    }

    [RelayCommand]
    private async Task TestPower()
    {
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await Reconnect("电源", _power).ConfigureAwait(false);
        // The identity query runs only after a successful reconnect. A query failure is logged as
        // a warning, and the connection is left as it is.
        if (_power.IsConnected)
        {
            try
            {
                var id = await _power.QueryIdentityAsync().ConfigureAwait(false);
                _log.Add(UiLogLevel.Success, $"UDP5080 设备标识：{id}");
            }
            catch (Exception ex)
            {
                _log.Add(UiLogLevel.Warning, $"UDP5080 已连接，但读取设备标识失败：{ex.Message}");
            }
        }
        OnPropertyChanged(nameof(PowerStatus));
    }

    [RelayCommand]
    private async Task TestLoad()
    {
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await Reconnect("负载", _load).ConfigureAwait(false);
        if (_load.IsConnected)
        {
            try
            {
                // Both the identity and a power reading must succeed for the success log. A
                // failure in either produces a single warning.
                var id = await _load.QueryIdentityAsync().ConfigureAwait(false);
                var reading = await _load.ReadPowerAsync().ConfigureAwait(false);
                _log.Add(UiLogLevel.Success, $"IT8702P 设备标识：{id}，V={reading.Volts:F3}V I={reading.Amps:F3}A P={reading.Watts:F3}W");
            }
            catch (Exception ex)
            {
                _log.Add(UiLogLevel.Warning, $"IT8702P 已连接，但读取标识或测量值失败：{ex.Message}");
            }
        }
        OnPropertyChanged(nameof(LoadStatus));
    }

    [RelayCommand]
    private async Task TestDaq()
    {
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await TestDaqSavedConfig().ConfigureAwait(false);
    }

    [RelayCommand]
    private async Task TestPci2312()
    {
        if (!EnsureSavedBeforeDeviceAction())
            return;
        await Reconnect("PCI2312", _safetyDio).ConfigureAwait(false);
        if (_safetyDio.IsConnected)
        {
            try
            {
                // The channel comes from the live options, not the draft, which matches the
                // saved-settings rule enforced above.
                var input = await _safetyDio.ReadInputAsync(_runtimeDevices.Pci2312.EmergencyInputChannel).ConfigureAwait(false);
                _log.Add(UiLogLevel.Success, $"PCI2312 连接成功，DI{_runtimeDevices.Pci2312.EmergencyInputChannel}={(input ? 1 : 0)}");
            }
            catch (Exception ex)
            {
                _log.Add(UiLogLevel.Warning, $"PCI2312 已连接，但读取输入失败：{ex.Message}");
            }
        }
        OnPropertyChanged(nameof(Pci2312Status));
    }

    [RelayCommand]
    private async Task RefreshDaqDevices()
    {
        try
        {
            // After ConfigureAwait(false) the code may continue off the UI thread, so changes to
            // the bound collection are marshalled through RunOnUiAsync.
            var devices = await _daq.EnumerateDevicesAsync().ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                DaqDevices.Clear();
                foreach (var device in devices)
                    DaqDevices.Add(device);
                if (devices.Count > 0)
                {
                    // If the saved logical ID is not among the enumerated cards, the selection
                    // falls back to the first card. This changes the draft and can therefore mark
                    // it unsaved.
                    if (!devices.Any(x => x.LogicalId == SelectedDaqLogicalId))
                        SelectedDaqLogicalId = devices[0].LogicalId;
                    OnPropertyChanged(nameof(SelectedDaqLogicalId));
                }
                else
                {
                    // With no cards found, a placeholder entry for the configured ID is added so
                    // the selector still shows the current setting.
                    DaqDevices.Add(new DaqDeviceDescriptor(SelectedDaqLogicalId, null, "当前配置的 PCIe8586", Devices.Daq.UseMock));
                }
            }).ConfigureAwait(false);
            _log.Add(devices.Count > 0 ? UiLogLevel.Success : UiLogLevel.Warning,
                devices.Count > 0 ? $"发现 {devices.Count} 张 PCIe8586。" : "未发现 PCIe8586。");
        }
        catch (Exception ex)
        {
            await RunOnUiAsync(() =>
            {
                // On failure the existing list is kept, and the placeholder is added only if the
                // selected ID is missing from it, which avoids duplicate entries.
                if (!DaqDevices.Any(x => x.LogicalId == SelectedDaqLogicalId))
                    DaqDevices.Add(new DaqDeviceDescriptor(SelectedDaqLogicalId, null, "当前配置的 PCIe8586", Devices.Daq.UseMock));
            }).ConfigureAwait(false);
            _log.Add(UiLogLevel.Error, "枚举 PCIe8586 失败：" + ex.Message);
        }
    }

    [RelayCommand]
    private async Task DisconnectSspc()
    {
        await _sspc.DisconnectAsync().ConfigureAwait(false);
        OnPropertyChanged(nameof(SspcStatus));
    }

    [RelayCommand]
    private async Task DisconnectDaq()
    {
        await _daq.DisconnectAsync().ConfigureAwait(false);
        OnPropertyChanged(nameof(DaqStatus));
    }

    [RelayCommand]
    private async Task DisconnectPci2312()
    {
        await _safetyDio.DisconnectAsync().ConfigureAwait(false);
        OnPropertyChanged(nameof(Pci2312Status));
    }

    [RelayCommand]
    private void BrowseProjects()
    {
        var path = SelectFolder("选择项目数据目录", Storage.ProjectsRoot);
        if (string.IsNullOrWhiteSpace(path))
            return;
        Storage.ProjectsRoot = path;
        OnPropertyChanged(nameof(Storage));
        NotifyDraftChanged();
    }

    [RelayCommand]
    private void BrowseReports()
    {
        var path = SelectFolder("选择报告保存目录", Report.SavePath);
        if (string.IsNullOrWhiteSpace(path))
            return;
        Report.SavePath = path;
        OnPropertyChanged(nameof(Report));
        NotifyDraftChanged();
    }

    [RelayCommand]
    private void OpenProjectsDirectory() => OpenDirectory(Storage.ProjectsRoot);

    [RelayCommand]
    private void OpenReportsDirectory() => OpenDirectory(Report.SavePath);

    /// <summary>
    /// The draft is flushed and notified before the comparison so that editor changes not yet
    /// applied still count as unsaved. It returns false and logs a warning rather than throwing.
    /// </summary>
    private bool EnsureSavedBeforeDeviceAction()
    {
        NotifyDraftChanged();
        if (!HasUnsavedChanges)
            return true;
        _log.Add(UiLogLevel.Warning, "当前设置尚未保存。请先点击“保存设置”，再执行连接或测试。");
        return false;
    }

    private async Task TestDaqSavedConfig()
    {
        try
        {
            // Errors while disconnecting are ignored on purpose, so that a card that was never
            // connected does not block the fresh connect below.
            await _daq.DisconnectAsync().ConfigureAwait(false);
        }
        catch
        {
        }
        // The device list is refreshed before connecting, which may also move SelectedDaqLogicalId
        // to an available card.
        await RefreshDaqDevices().ConfigureAwait(false);
        try
        {
            await _daq.ConnectAsync().ConfigureAwait(false);
            // Reads channels 0 through ChannelCount-1 from the saved configuration. For example,
            // ChannelCount 2 reads channels 0 and 1 and logs "CH0=…, CH1=…". Zip stops at the
            // shorter sequence, so any extra readings are not shown.
            var channels = Enumerable.Range(0, _runtimeDevices.Daq.ChannelCount).ToArray();
            var readings = await _daq.ReadInstantAsync(channels).ConfigureAwait(false);
            var preview = string.Join(", ", channels.Zip(readings, (ch, value) => $"CH{ch}={value:F4}"));
            _log.Add(UiLogLevel.Success, $"PCIe8586 连接并采集成功：{preview}");
        }
        catch (Exception ex)
        {
            _log.Add(UiLogLevel.Error, "PCIe8586 连接失败：" + ex.Message);
        }
        await RunOnUiAsync(() => OnPropertyChanged(nameof(DaqStatus))).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the action inline when there is no WPF application or when the caller is already on the
    /// dispatcher thread. Otherwise it queues the action, and the returned task completes once the
    /// action has run.
    /// </summary>
    private static Task RunOnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }
        return dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Always disconnects before connecting, so a device that is already connected is reopened with
    /// the current live options. Success requires both the ConnectAsync result and IsConnected to
    /// be true; exceptions are logged as errors and not rethrown.
    /// </summary>
    private async Task Reconnect(string name, IDeviceConnection device)
    {
        try
        {
            await device.DisconnectAsync().ConfigureAwait(false);
            var connected = await device.ConnectAsync().ConfigureAwait(false);
            _log.Add(connected && device.IsConnected ? UiLogLevel.Success : UiLogLevel.Warning,
                connected && device.IsConnected ? $"{name} 连接成功。" : $"{name} 连接未成功，设备保持未连接。");
        }
        catch (Exception ex)
        {
            _log.Add(UiLogLevel.Error, name + " 连接失败：" + ex.Message);
        }
    }

    private void RaiseStatuses()
    {
        OnPropertyChanged(nameof(SspcStatus));
        OnPropertyChanged(nameof(PowerStatus));
        OnPropertyChanged(nameof(LoadStatus));
        OnPropertyChanged(nameof(DaqStatus));
        OnPropertyChanged(nameof(Pci2312Status));
    }

    private void LoadDaqChannelEditors()
    {
        // Each editor's enabled flag follows the same below-ChannelCount rule used by validation.
        // The change handler is attached before the editor is added, so later edits flow back into
        // the draft.
        DaqChannelEditors.Clear();
        foreach (var channel in Devices.Daq.Channels)
        {
            var editor = new DaqChannelEditor
            {
                PhysicalChannel = channel.PhysicalChannel,
                Role = channel.Role,
                Name = channel.Name,
                Scale = channel.Scale,
                Offset = channel.Offset,
                IsCalibrated = channel.IsCalibrated,
                IsEnabled = channel.PhysicalChannel < Devices.Daq.ChannelCount
            };
            editor.SetChangeHandler(OnDaqChannelEditorChanged);
            DaqChannelEditors.Add(editor);
        }
        // Writing the editors back right away means the draft holds the normalized editor output
        // from the start.
        ApplyDaqChannelEditorsToDraft();
    }

    /// <summary>
    /// Raises only validation and dirty state; enabled states are refreshed separately through
    /// NotifyDraftChanged when ChannelCount changes.
    /// </summary>
    private void OnDaqChannelEditorChanged()
    {
        ApplyDaqChannelEditorsToDraft();
        OnPropertyChanged(nameof(DaqValidationMessage));
        OnPropertyChanged(nameof(HasUnsavedChanges));
    }

    private void RefreshDaqEditorEnabledStates()
    {
        foreach (var editor in DaqChannelEditors)
            editor.IsEnabled = editor.PhysicalChannel < Devices.Daq.ChannelCount;
    }

    private void ApplyDaqChannelEditorsToDraft()
    {
        // Returns early when there are no editors, so the draft's channels are never replaced with
        // an empty list.
        if (DaqChannelEditors.Count == 0)
            return;
        // Editors carry an IsEnabled flag that is not copied; whether a channel is enabled is
        // derived from ChannelCount, not stored per channel.
        Devices.Daq.Channels = DaqChannelOptionsNormalizer.Normalize(DaqChannelEditors.Select(x => new DaqChannelOptions
        {
            PhysicalChannel = x.PhysicalChannel,
            Role = x.Role,
            Name = x.Name,
            Scale = x.Scale,
            Offset = x.Offset,
            IsCalibrated = x.IsCalibrated
        }));
    }

    private static string? SelectFolder(string description, string currentPath)
    {
        // A missing current path falls back to the dialog's default start folder. The method
        // returns null on cancel, and callers treat that as no change.
        var dlg = new OpenFolderDialog
        {
            Title = description,
            InitialDirectory = Directory.Exists(currentPath) ? currentPath : null
        };
        return dlg.ShowDialog() == true ? dlg.FolderName : null;
    }

    private void OpenDirectory(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return;
        // Create the folder first so Explorer opens it even when it does not exist yet. An invalid
        // or inaccessible path is reported in the log instead of escaping the command.
        try
        {
            Directory.CreateDirectory(path);
            // Disposing the returned process handle does not close the Explorer window; the
            // null-conditional covers a Start call that returns no process.
            Process.Start("explorer.exe", path)?.Dispose();
        }
        catch (Exception ex)
        {
            _log.Add(UiLogLevel.Error, "打开文件夹失败：" + ex.Message);
        }
    }

    private static DeviceOptions CloneDeviceOptions(DeviceOptions source) => new()
    {
        MockMode = source.MockMode,
        Sspc = CloneSspcOptions(source.Sspc),
        PowerSupply = ClonePowerSupplyOptions(source.PowerSupply),
        Load = CloneLoadOptions(source.Load),
        Daq = CloneDaqOptions(source.Daq),
        Pci2312 = ClonePci2312Options(source.Pci2312)
    };

    /// <summary>
    /// ModuleAddresses is copied to a new array so the draft and live options never share the same
    /// array instance.
    /// </summary>
    private static SspcOptions CloneSspcOptions(SspcOptions source) => new()
    {
        UseMock = source.UseMock,
        AutoConnect = source.AutoConnect,
        PortName = source.PortName,
        BaudRate = source.BaudRate,
        DataBits = source.DataBits,
        Parity = source.Parity,
        StopBits = source.StopBits,
        ReadTimeoutMs = source.ReadTimeoutMs,
        Retry = source.Retry,
        DeviceProfilePath = source.DeviceProfilePath,
        CloseAllRelaysOnDisconnect = source.CloseAllRelaysOnDisconnect,
        LogRawFrames = source.LogRawFrames,
        ModuleAddresses = source.ModuleAddresses.ToArray(),
        ChannelsPerModule = source.ChannelsPerModule
    };

    private static PowerSupplyOptions ClonePowerSupplyOptions(PowerSupplyOptions source) => new()
    {
        UseMock = source.UseMock,
        AutoConnect = source.AutoConnect,
        PortName = source.PortName,
        BaudRate = source.BaudRate,
        Host = source.Host,
        Port = source.Port,
        TimeoutSeconds = source.TimeoutSeconds,
        RequirePingBeforeConnect = source.RequirePingBeforeConnect,
        Terminator = source.Terminator,
        IdnCommand = source.IdnCommand,
        VoltageCommand = source.VoltageCommand,
        CurrentCommand = source.CurrentCommand
    };

    private static LoadOptions CloneLoadOptions(LoadOptions source) => new()
    {
        UseMock = source.UseMock,
        AutoConnect = source.AutoConnect,
        PortName = source.PortName,
        BaudRate = source.BaudRate,
        Host = source.Host,
        Port = source.Port,
        TimeoutSeconds = source.TimeoutSeconds,
        Terminator = source.Terminator,
        Channel = source.Channel,
        UseFetch = source.UseFetch,
        QueryMode = source.QueryMode
    };

    /// <summary>
    /// Channels are cloned one by one and normalized, so channel edits in the draft cannot reach
    /// the live channel objects.
    /// </summary>
    private static DaqOptions CloneDaqOptions(DaqOptions source) => new()
    {
        UseMock = source.UseMock,
        AutoConnect = source.AutoConnect,
        LogicalDeviceId = source.LogicalDeviceId,
        ChannelCount = source.ChannelCount,
        InputRange = source.InputRange,
        ClockDivider = source.ClockDivider,
        PreTriggerMs = source.PreTriggerMs,
        PostTriggerMs = source.PostTriggerMs,
        Channels = DaqChannelOptionsNormalizer.Normalize(source.Channels.Select(CloneDaqChannelOptions))
    };

    private static Pci2312Options ClonePci2312Options(Pci2312Options source) => new()
    {
        Enabled = source.Enabled,
        UseMock = source.UseMock,
        AutoConnect = source.AutoConnect,
        DeviceId = source.DeviceId,
        EmergencyInputChannel = source.EmergencyInputChannel,
        EmergencyInputActiveHigh = source.EmergencyInputActiveHigh,
        AlarmOutputChannel = source.AlarmOutputChannel,
        AlarmOutputActiveHigh = source.AlarmOutputActiveHigh,
        PollIntervalMs = source.PollIntervalMs
    };

    private static DaqChannelOptions CloneDaqChannelOptions(DaqChannelOptions source) => new()
    {
        PhysicalChannel = source.PhysicalChannel,
        Role = source.Role,
        Name = source.Name,
        Scale = source.Scale,
        Offset = source.Offset,
        IsCalibrated = source.IsCalibrated
    };

    private static StorageOptions CloneStorageOptions(StorageOptions source) => new()
    {
        ProjectsRoot = source.ProjectsRoot
    };

    private static ReportOptions CloneReportOptions(ReportOptions source) => new()
    {
        SavePath = source.SavePath,
        Format = source.Format
    };

    /// <summary>
    /// The draft's values are copied into the existing live objects instead of assigning new
    /// objects, so anything holding a reference to the live options sees the saved values.
    /// </summary>
    private static void ApplyToRuntime(DeviceOptions source, DeviceOptions target)
    {
        target.MockMode = source.MockMode;
        ApplyToRuntime(source.Sspc, target.Sspc);
        ApplyToRuntime(source.PowerSupply, target.PowerSupply);
        ApplyToRuntime(source.Load, target.Load);
        ApplyToRuntime(source.Daq, target.Daq);
        ApplyToRuntime(source.Pci2312, target.Pci2312);
    }

    private static void ApplyToRuntime(SspcOptions source, SspcOptions target)
    {
        target.UseMock = source.UseMock;
        target.AutoConnect = source.AutoConnect;
        target.PortName = source.PortName;
        target.BaudRate = source.BaudRate;
        target.DataBits = source.DataBits;
        target.Parity = source.Parity;
        target.StopBits = source.StopBits;
        target.ReadTimeoutMs = source.ReadTimeoutMs;
        target.Retry = source.Retry;
        target.DeviceProfilePath = source.DeviceProfilePath;
        target.CloseAllRelaysOnDisconnect = source.CloseAllRelaysOnDisconnect;
        target.LogRawFrames = source.LogRawFrames;
        target.ModuleAddresses = source.ModuleAddresses.ToArray();
        target.ChannelsPerModule = source.ChannelsPerModule;
    }

    private static void ApplyToRuntime(PowerSupplyOptions source, PowerSupplyOptions target)
    {
        target.UseMock = source.UseMock;
        target.AutoConnect = source.AutoConnect;
        target.PortName = source.PortName;
        target.BaudRate = source.BaudRate;
        target.Host = source.Host;
        target.Port = source.Port;
        target.TimeoutSeconds = source.TimeoutSeconds;
        target.RequirePingBeforeConnect = source.RequirePingBeforeConnect;
        target.Terminator = source.Terminator;
        target.IdnCommand = source.IdnCommand;
        target.VoltageCommand = source.VoltageCommand;
        target.CurrentCommand = source.CurrentCommand;
    }

    private static void ApplyToRuntime(LoadOptions source, LoadOptions target)
    {
        target.UseMock = source.UseMock;
        target.AutoConnect = source.AutoConnect;
        target.PortName = source.PortName;
        target.BaudRate = source.BaudRate;
        target.Host = source.Host;
        target.Port = source.Port;
        target.TimeoutSeconds = source.TimeoutSeconds;
        target.Terminator = source.Terminator;
        target.Channel = source.Channel;
        target.UseFetch = source.UseFetch;
        target.QueryMode = source.QueryMode;
    }

    private static void ApplyToRuntime(DaqOptions source, DaqOptions target)
    {
        target.UseMock = source.UseMock;
        target.AutoConnect = source.AutoConnect;
        target.LogicalDeviceId = source.LogicalDeviceId;
        target.ChannelCount = source.ChannelCount;
        target.InputRange = source.InputRange;
        target.ClockDivider = source.ClockDivider;
        target.PreTriggerMs = source.PreTriggerMs;
        target.PostTriggerMs = source.PostTriggerMs;
        // The live options get fresh channel copies, so later draft edits do not alias the saved
        // channels.
        target.Channels = DaqChannelOptionsNormalizer.Normalize(source.Channels.Select(CloneDaqChannelOptions));
    }

    private static void ApplyToRuntime(Pci2312Options source, Pci2312Options target)
    {
        target.Enabled = source.Enabled;
        target.UseMock = source.UseMock;
        target.AutoConnect = source.AutoConnect;
        target.DeviceId = source.DeviceId;
        target.EmergencyInputChannel = source.EmergencyInputChannel;
        target.EmergencyInputActiveHigh = source.EmergencyInputActiveHigh;
        target.AlarmOutputChannel = source.AlarmOutputChannel;
        target.AlarmOutputActiveHigh = source.AlarmOutputActiveHigh;
        target.PollIntervalMs = source.PollIntervalMs;
    }

    private static void ApplyToRuntime(StorageOptions source, StorageOptions target)
    {
        target.ProjectsRoot = source.ProjectsRoot;
    }

    private static void ApplyToRuntime(ReportOptions source, ReportOptions target)
    {
        target.SavePath = source.SavePath;
        target.Format = source.Format;
    }

    /// <summary>
    /// Builds a comparison key by serializing the three option sets together as one JSON object.
    /// Equal strings mean no unsaved changes, so any property added to these option types takes
    /// part automatically.
    /// </summary>
    private static string SettingsFingerprint(DeviceOptions devices, StorageOptions storage, ReportOptions report)
    {
        var payload = new
        {
            devices,
            storage,
            report
        };
        return JsonSerializer.Serialize(payload);
    }
}

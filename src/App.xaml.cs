/*
 * Starts the application: it builds layered configuration, sets up Serilog, registers device
 * drivers, storage, report generators, tests, view models and the main window in a DI container,
 * then resolves and shows the main window. On exit it disconnects the five devices in a fixed
 * order, disposes the container and flushes the log. Startup failures and unhandled dispatcher or
 * app-domain exceptions all go through FatalCrash, which logs, writes a crash file and shows a
 * message box. DiagTrace writes to its own file and works even when Serilog and DI are not
 * available.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Pcie8586Probe.Hardware;
using Serilog;
using Serilog.Extensions.Logging;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Report;
using SSPCTester.Logic.Storage;
using SSPCTester.Logic.Testing;
using SSPCTester.UI.Services;
using SSPCTester.UI.ViewModels;
using SSPCTester.UI.Views;

namespace SSPCTester.UI;

/// <summary>应用入口：装配 DI 容器并显示主窗口。</summary>
public partial class App : System.Windows.Application
{
    /// <summary>
    /// Stays null until OnStartup builds the container, so Services returns null before that or
    /// after a failed startup.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>全局容器（主窗口与各服务都经它解析）。</summary>
    public static IServiceProvider Services => ((App)Current)._services!;

    /// <inheritdoc />
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);

        // ★ 兜底：任何未捕获异常都写日志并弹窗，绝不静默退出
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnDomainUnhandledException;

        // The handlers above only see exceptions thrown after startup; anything thrown inside this
        // block is caught by the local catch instead.
        try
        {
            // Later sources override earlier ones: built-in defaults, then appsettings.json, then
            // the user settings file. For example, if appsettings.json gives Devices:Sspc:PortName
            // as COM5 and the user file gives COM7, COM7 wins. Both files are optional, so missing
            // files leave the defaults in effect.
            var cfg = new ConfigurationBuilder()
                .SetBasePath(AppContext.BaseDirectory)
                .AddInMemoryCollection(DefaultSettings())   // 内置默认值做兜底
                .AddJsonFile("appsettings.json", optional: true, reloadOnChange: true)
                .AddJsonFile(UserSettingsStore.SettingsPath, optional: true, reloadOnChange: false)
                .Build();
            // This must run before Serilog reads the configuration, so that the file sink gets a
            // real directory rather than a literal %LOCALAPPDATA%.
            ExpandEnvPaths(cfg);

            // Serilog（先用最小配置立起来，保证后续启动异常能落盘）
            try
            {
                // With the defaults this gives a Debug sink and a daily rolling file that keeps 7
                // files.
                Log.Logger = new LoggerConfiguration()
                    .ReadFrom.Configuration(cfg)
                    .CreateLogger();
            }
            catch
            {
                // 极端降级：写到 LocalAppData 兜底
                var fallback = Environment.ExpandEnvironmentVariables(@"%LOCALAPPDATA%\SSPCTester\Logs\app-.log");
                // Used only when configuration-driven setup throws, so a log file still exists for
                // the rest of startup.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .WriteTo.Debug()
                    .WriteTo.File(fallback, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7)
                    .CreateLogger();
            }

            var services = new ServiceCollection();
            services.AddSingleton<IConfiguration>(cfg);
            services.AddLogging(b =>
            {
                b.ClearProviders();
                // dispose: false keeps the container from disposing the static logger;
                // Log.CloseAndFlush in OnExit flushes and closes it instead.
                b.AddProvider(new SerilogLoggerProvider(Log.Logger, dispose: false));
            });
            ConfigureServices(cfg, services);

            _services = services.BuildServiceProvider();
            Log.Information("UI 启动：DI 构建完成。");

            // Resolving the window builds its whole dependency graph, so constructor exceptions
            // from view models or drivers end up in the catch below.
            var win = _services.GetRequiredService<MainWindow>();
            win.Show();
            Log.Information("UI 启动：MainWindow.Show 已调用。");
        }
        catch (Exception ex)
        {
            // This covers failures in configuration, DI building and window construction alike.
            // No window is open, so the process is shut down after the message.
            FatalCrash(ex);
            // Exit code 1 marks a failed start.
            Shutdown(1);
        }
    }

    /// <summary>诊断工具（定位闪退用）：写到独立的 diag.log，绕开 Serilog/DI，
    /// 只记录即使进程闪退也大概率能落盘的关键里程碑。</summary>
    internal static void DiagTrace(string tag)
    {
        // Each call opens, appends and closes the file, so lines written just before a crash are
        // already on disk.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SSPCTester", "Logs");
            Directory.CreateDirectory(dir);
            // Only the time of day is written, so entries from different days are told apart only
            // by their order.
            var line = $"{DateTime.Now:HH:mm:ss.fff} {tag}{Environment.NewLine}";
            File.AppendAllText(Path.Combine(dir, "diag.log"), line);
        }
        catch { /* 诊断日志自身异常不影响主流程 */ }
    }

    /// <inheritdoc />
    protected override void OnExit(System.Windows.ExitEventArgs e)
    {
        // Skipped when startup failed before the container was built.
        if (_services != null)
        {
            // 退出前依次断开所有设备
            // The devices disconnect in this order on the UI thread, each blocking until done.
            // Each has its own try, so one failure does not skip the disconnects after it.
            void Disconnect(Func<Task> disconnect)
            {
                try { disconnect().GetAwaiter().GetResult(); }
                catch (Exception ex) { Log.Warning(ex, "退出时保存配置或断开设备失败。"); }
            }
            // GetRequiredService creates a device that was never used, only so it can be
            // disconnected.
            Disconnect(() => _services.GetRequiredService<ISspc>().DisconnectAsync());
            Disconnect(() => _services.GetRequiredService<IPowerSupply>().DisconnectAsync());
            Disconnect(() => _services.GetRequiredService<ILoad>().DisconnectAsync());
            Disconnect(() => _services.GetRequiredService<IDaq>().DisconnectAsync());
            Disconnect(() => _services.GetRequiredService<ISafetyDio>().DisconnectAsync());
        }

        // Disposing the container disposes the disposable singletons it created. Errors are
        // swallowed so the log flush below still runs.
        try { _services?.Dispose(); } catch { /* ignore */ }
        // Runs after disposal so that warnings logged during disconnect and dispose are written
        // out.
        Log.CloseAndFlush();
        base.OnExit(e);
    }

    // ── 依赖注入装配 ────────────────────────────────────────
    private static void ConfigureServices(IConfiguration cfg, IServiceCollection services)
    {
        // A missing Devices section gives a default DeviceOptions, so binding never yields null
        // here.
        var deviceOptions = cfg.GetSection("Devices").Get<DeviceOptions>() ?? new DeviceOptions();
        NormalizeDaqOptions(deviceOptions.Daq);
        // MockMode drives all five UseMock flags only when Devices:Sspc:UseMock is absent from
        // every source. The defaults never set that key, so with MockMode true and no such key,
        // all five become true and override the per-device UseMock false values.
        if (cfg["Devices:Sspc:UseMock"] == null)
        {
            deviceOptions.Sspc.UseMock = deviceOptions.MockMode;
            deviceOptions.PowerSupply.UseMock = deviceOptions.MockMode;
            deviceOptions.Load.UseMock = deviceOptions.MockMode;
            deviceOptions.Daq.UseMock = deviceOptions.MockMode;
            deviceOptions.Pci2312.UseMock = deviceOptions.MockMode;
        }
        var storageOptions = cfg.GetSection(StorageOptions.SectionName).Get<StorageOptions>() ?? new StorageOptions();
        var reportOptions = cfg.GetSection(ReportOptions.SectionName).Get<ReportOptions>() ?? new ReportOptions();

        // Options.Create wraps the object already bound and normalized at startup, so IOptions
        // consumers see those values even if appsettings.json later reloads.
        services.AddSingleton(Options.Create(deviceOptions));
        services.AddSingleton(Options.Create(storageOptions));
        services.AddSingleton(Options.Create(reportOptions));

        // For each device, the mock and the real driver are registered as concrete singletons, and
        // the Configurable type is what the device interface resolves to.
        services.AddSingleton<MockSspc>();
        services.AddSingleton<SspcModbus>();
        services.AddSingleton<ISspc, ConfigurableSspc>();
        services.AddSingleton<MockPowerSupply>();
        services.AddSingleton<Udp5080>();
        services.AddSingleton<IPowerSupply, ConfigurablePowerSupply>();
        services.AddSingleton<MockLoad>();
        services.AddSingleton<It87xxLoad>();
        services.AddSingleton<ILoad, ConfigurableLoad>();
        services.AddSingleton<MockDaq>();
        services.AddSingleton<IDigitizer, Pcie8586Digitizer>();
        services.AddSingleton<Pcie8586Daq>();
        services.AddSingleton<IDaq, ConfigurableDaq>();
        services.AddSingleton<MockSafetyDio>();
        services.AddSingleton<Pci2312SafetyDio>();
        services.AddSingleton<ISafetyDio, ConfigurableSafetyDio>();

        services.AddSingleton<UserSettingsStore>();
        // The factory runs on first resolve and creates the projects folder at that point; an
        // empty ProjectsRoot skips folder creation and is passed through unchanged.
        services.AddSingleton<ProjectStore>(sp =>
        {
            var o = sp.GetRequiredService<IOptions<StorageOptions>>().Value;
            if (!string.IsNullOrEmpty(o.ProjectsRoot)) Directory.CreateDirectory(o.ProjectsRoot);
            return new ProjectStore { ProjectsRoot = o.ProjectsRoot };
        });
        services.AddSingleton<ReportGenerator>();
        services.AddSingleton<WordReportGenerator>();

        // TestRunner is shared, while each test is transient, so each resolve yields a new test
        // instance.
        services.AddSingleton<TestRunner>();
        services.AddTransient<BasicTest>();
        services.AddTransient<CurveTest>(sp =>
            new CurveTest(sp.GetRequiredService<IOptions<DeviceOptions>>(), null));
        services.AddTransient<PowerTest>();
        services.AddTransient<ProtectTest>();

        services.AddSingleton<UiLogSink>();
        services.AddSingleton<SafetyMonitorService>();
        // MainViewModel is a single shared instance; the page view models below are transient, so
        // each resolve creates a fresh one.
        services.AddSingleton<MainViewModel>();
        services.AddTransient<HomeViewModel>();
        services.AddTransient<ProjectInfoViewModel>();
        services.AddTransient<TestHostViewModel>();
        services.AddTransient<BasicTestViewModel>();
        services.AddTransient<CurveTestViewModel>();
        services.AddTransient<PowerTestViewModel>();
        services.AddTransient<ProtectViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<ReportViewModel>();

        services.AddSingleton<MainWindow>();
    }

    private static void ExpandEnvPaths(IConfiguration cfg)
    {
        // Only these three keys are expanded. The Serilog key assumes the File sink is at WriteTo
        // index 1, as in the defaults, so a file path configured at another index is left
        // unexpanded.
        var paths = new[] { "Storage:ProjectsRoot", "Report:SavePath", "Serilog:WriteTo:1:Args:path" };
        foreach (var k in paths)
        {
            var v = cfg[k];
            // Missing or empty values are left as they are.
            if (!string.IsNullOrEmpty(v)) cfg[k] = Environment.ExpandEnvironmentVariables(v);
        }
    }

    /// <summary>内置默认配置：保证缺少 appsettings.json 时应用仍能启动。</summary>
    private static IEnumerable<KeyValuePair<string, string?>> DefaultSettings() =>
        new Dictionary<string, string?>
        {
            ["Devices:MockMode"] = "false",
            ["Devices:Sspc:AutoConnect"] = "true",
            ["Devices:Sspc:PortName"] = "COM1",
            ["Devices:Sspc:BaudRate"] = "9600",
            ["Devices:Sspc:DataBits"] = "8",
            ["Devices:Sspc:Parity"] = "None",
            ["Devices:Sspc:StopBits"] = "One",
            ["Devices:Sspc:ReadTimeoutMs"] = "500",
            ["Devices:Sspc:Retry"] = "2",
            ["Devices:Sspc:DeviceProfilePath"] = "Config/device-profile.json",
            ["Devices:Sspc:CloseAllRelaysOnDisconnect"] = "false",
            ["Devices:Sspc:LogRawFrames"] = "true",
            ["Devices:Sspc:ModuleAddresses:0"] = "1",
            ["Devices:Sspc:ModuleAddresses:1"] = "2",
            ["Devices:Sspc:ModuleAddresses:2"] = "3",
            ["Devices:Sspc:ChannelsPerModule"] = "8",
            ["Devices:PowerSupply:PortName"] = "COM2",
            ["Devices:PowerSupply:UseMock"] = "false",
            ["Devices:PowerSupply:AutoConnect"] = "true",
            ["Devices:PowerSupply:BaudRate"] = "9600",
            ["Devices:PowerSupply:Host"] = "192.168.6.5",
            ["Devices:PowerSupply:Port"] = "5025",
            ["Devices:PowerSupply:TimeoutSeconds"] = "2",
            ["Devices:PowerSupply:RequirePingBeforeConnect"] = "true",
            ["Devices:PowerSupply:Terminator"] = "\n",
            ["Devices:PowerSupply:IdnCommand"] = "*IDN?",
            ["Devices:PowerSupply:VoltageCommand"] = "MEASure:VOLTage?",
            ["Devices:PowerSupply:CurrentCommand"] = "MEASure:CURRent?",
            ["Devices:Load:PortName"] = "COM3",
            ["Devices:Load:UseMock"] = "false",
            ["Devices:Load:AutoConnect"] = "true",
            ["Devices:Load:BaudRate"] = "9600",
            ["Devices:Load:Host"] = "192.168.200.100",
            ["Devices:Load:Port"] = "30000",
            ["Devices:Load:TimeoutSeconds"] = "3",
            ["Devices:Load:Terminator"] = "\n",
            ["Devices:Load:Channel"] = "1",
            ["Devices:Load:UseFetch"] = "true",
            ["Devices:Load:QueryMode"] = "Combined",
            ["Devices:Daq:LogicalDeviceId"] = "0",
            ["Devices:Daq:UseMock"] = "false",
            ["Devices:Daq:AutoConnect"] = "true",
            ["Devices:Daq:ChannelCount"] = "1",        // ★ 默认 1 通道
            ["Devices:Daq:InputRange"] = "PlusMinus5V",
            ["Devices:Daq:ClockDivider"] = "1000",
            ["Devices:Daq:PreTriggerMs"] = "3",
            ["Devices:Daq:PostTriggerMs"] = "100",
            // 默认模板：第一个判定输出电压通道
            ["Devices:Daq:Channels:0:PhysicalChannel"] = "0",
            ["Devices:Daq:Channels:0:Role"] = "OutputVoltage",
            ["Devices:Daq:Channels:0:Name"] = "输出电压",
            ["Devices:Daq:Channels:0:Scale"] = "1",
            ["Devices:Daq:Channels:0:Offset"] = "0",
            ["Devices:Daq:Channels:0:IsCalibrated"] = "true",
            ["Devices:Daq:Channels:1:PhysicalChannel"] = "1",
            ["Devices:Daq:Channels:1:Role"] = "Unconfigured",
            ["Devices:Daq:Channels:1:Name"] = "CH1",
            ["Devices:Daq:Channels:1:Scale"] = "1",
            ["Devices:Daq:Channels:1:Offset"] = "0",
            ["Devices:Daq:Channels:1:IsCalibrated"] = "false",
            ["Devices:Daq:Channels:2:PhysicalChannel"] = "2",
            ["Devices:Daq:Channels:2:Role"] = "Unconfigured",
            ["Devices:Daq:Channels:2:Name"] = "CH2",
            ["Devices:Daq:Channels:2:Scale"] = "1",
            ["Devices:Daq:Channels:2:Offset"] = "0",
            ["Devices:Daq:Channels:2:IsCalibrated"] = "false",
            ["Devices:Daq:Channels:3:PhysicalChannel"] = "3",
            ["Devices:Daq:Channels:3:Role"] = "Unconfigured",
            ["Devices:Daq:Channels:3:Name"] = "CH3",
            ["Devices:Daq:Channels:3:Scale"] = "1",
            ["Devices:Daq:Channels:3:Offset"] = "0",
            ["Devices:Daq:Channels:3:IsCalibrated"] = "false",
            ["Devices:Pci2312:Enabled"] = "true",
            ["Devices:Pci2312:UseMock"] = "false",
            ["Devices:Pci2312:AutoConnect"] = "true",
            ["Devices:Pci2312:DeviceId"] = "0",
            ["Devices:Pci2312:EmergencyInputChannel"] = "0",
            ["Devices:Pci2312:EmergencyInputActiveHigh"] = "true",
            ["Devices:Pci2312:AlarmOutputChannel"] = "0",
            ["Devices:Pci2312:AlarmOutputActiveHigh"] = "true",
            ["Devices:Pci2312:PollIntervalMs"] = "100",
            ["Storage:ProjectsRoot"] = @"%LOCALAPPDATA%\SSPCTester\Projects",
            ["Report:SavePath"] = @"%LOCALAPPDATA%\SSPCTester\Reports",
            ["Report:Format"] = "Pdf",
            ["Serilog:MinimumLevel:Default"] = "Information",
            ["Serilog:WriteTo:0:Name"] = "Debug",
            ["Serilog:WriteTo:1:Name"] = "File",
            ["Serilog:WriteTo:1:Args:path"] = @"%LOCALAPPDATA%\SSPCTester\Logs\app-.log",
            ["Serilog:WriteTo:1:Args:rollingInterval"] = "Day",
            ["Serilog:WriteTo:1:Args:retainedFileCountLimit"] = "7",
        };

    /// <summary>
    /// Runs before the mock flags are set and the options are registered, so every consumer sees
    /// the normalized channel list.
    /// </summary>
    private static void NormalizeDaqOptions(DaqOptions options)
    {
        // The list returned by the normalizer replaces the bound list.
        options.Channels = DaqChannelOptionsNormalizer.Normalize(options.Channels);
    }

    // ── 全局异常兜底 ────────────────────────────────────────
    private static void OnDispatcherUnhandledException(object? sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        FatalCrash(e.Exception);
        // Without this, WPF would end the process after an unhandled UI-thread exception; here the
        // app keeps running once the dialog is closed.
        e.Handled = true; // 阻止进程被冲掉，让用户能看到弹窗而非直接闪退
    }

    private static void OnDomainUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        // ExceptionObject is not always an Exception; in that case nothing is reported. This event
        // cannot cancel termination, so the process still ends after the dialog.
        if (e.ExceptionObject is Exception ex) FatalCrash(ex);
    }

    /// <summary>
    /// The dialog title reads as a startup failure, but the method also handles runtime exceptions
    /// that reach the handlers above.
    /// </summary>
    private static void FatalCrash(Exception ex)
    {
        try
        {
            // The crash file name has one-second resolution, so two crashes in the same second
            // write to the same file and the later one replaces the earlier.
            Log.Error(ex, "Fatal");
            var crash = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "SSPCTester", "Logs",
                $"crash-{DateTime.Now:yyyyMMdd_HHmmss}.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(crash)!);
            File.WriteAllText(crash, ex.ToString());
        }
        catch { /* 兜底也不能再抛 */ }

        // Kept outside the try so the dialog appears even if logging or writing the crash file
        // failed; it shows the full exception text including the stack trace.
        System.Windows.MessageBox.Show(ex.ToString(), "SSPCTester 启动失败",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
    }
}

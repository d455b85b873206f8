/*
 * Runs one full test pass over a project with the given devices. It builds a test context and
 * takes the runner and the basic, power and protection modules from the service provider. It
 * builds the curve module directly and forwards its results through CurveReady. Each progress
 * message is written to the UI log sink. One cancellation source is shared between the run and
 * Cancel.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Testing;
using SSPCTester.UI.Services;

namespace SSPCTester.UI.ViewModels;

public sealed class TestSessionViewModel
{
    private readonly IServiceProvider _sp;
    private readonly Project _project;
    private readonly ISspc _sspc;
    private readonly IPowerSupply _power;
    private readonly ILoad _load;
    private readonly IDaq _daq;
    private readonly UiLogSink _logSink;
    /// <summary>
    /// This source is never reset, so once Cancel has been called every later run of this session
    /// gets a token that is already cancelled. Create a new session to run again.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();

    public TestSessionViewModel(IServiceProvider sp, Project project, ISspc sspc,
        IPowerSupply power, ILoad load, IDaq daq, UiLogSink logSink)
    {
        _sp = sp; _project = project; _sspc = sspc;
        _power = power; _load = load; _daq = daq; _logSink = logSink;
    }

    public event Action<int, CurveData, CurveData>? CurveReady;
    public CancellationToken Token => _cts.Token;

    public void Cancel() => _cts.Cancel();

    public async Task RunAllAsync()
    {
        var ctx = new TestContext(_project, _sspc, _power, _load, _daq);
        var runner = _sp.GetRequiredService<TestRunner>();

        // CurveTest is built here so its callback can raise CurveReady when a curve arrives.
        // Because the event is read at that moment, handlers added after the run starts still
        // receive curves.
        var modules = new List<ITestModule>
        {
            _sp.GetRequiredService<BasicTest>(),
            new CurveTest(_sp.GetRequiredService<IOptions<DeviceOptions>>(), (ch, r, f) => CurveReady?.Invoke(ch, r, f)),
            _sp.GetRequiredService<PowerTest>(),
            _sp.GetRequiredService<ProtectTest>(),
        };

        // 把每一步的进度/状态写入日志
        var progress = new Progress<TestProgress>(p =>
        {
            // Progress<T> posts this callback to the synchronization context captured when it was
            // created. If RunAllAsync starts on the UI thread, the sink's Add therefore runs on
            // that thread.
            if (string.IsNullOrEmpty(p.Message)) return;
            // Skipped is logged at Success level, the same as Pass. Any status other than Fail,
            // Pass or Skipped is logged as Info.
            var level = p.StepStatus switch
            {
                TestStatus.Fail => UiLogLevel.Error,
                TestStatus.Pass => UiLogLevel.Success,
                TestStatus.Skipped => UiLogLevel.Success,
                _ => UiLogLevel.Info,
            };
            // For example, a report with module name "Curve" and message "done" is logged as
            // "[Curve] done".
            _logSink.Add(level, $"[{p.ModuleName}] {p.Message}");
        });

        await runner.RunAllAsync(ctx, modules, progress, _cts.Token);
    }
}

/*
 * Polls the emergency-stop input of the ISafetyDio in a loop that Start launches and Dispose
 * cancels. The Pci2312 options are reread on each pass, so changes to Enabled, the channels or the
 * interval apply without a restart. Only a change of state acts: going active logs an error,
 * raises EmergencyStop and then sets the alarm output to its active level; going inactive restores
 * the output and logs the release. Read or write errors are logged as warnings and polling goes
 * on.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.UI.Services;

/// <summary>急停监视：轮询 PCI2312 急停输入，触发时置报警输出并发出 EmergencyStop。</summary>
public sealed class SafetyMonitorService(ISafetyDio dio, IOptions<DeviceOptions> options, UiLogSink log) : IDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private bool _active;

    public event Action? EmergencyStop;

    public void Start() => _ = PollAsync(_cts.Token);

    private async Task PollAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var o = options.Value.Pci2312;
            try
            {
                if (o.Enabled && dio.IsConnected)
                    await CheckAsync(o).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                log.Add(UiLogLevel.Warning, $"急停输入读取失败：{ex.Message}");
            }
            // The wait is at least 10 ms, so a zero or negative interval cannot make the loop
            // spin.
            try { await Task.Delay(Math.Max(10, o.PollIntervalMs), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task CheckAsync(Pci2312Options o)
    {
        var active = await dio.ReadInputAsync(o.EmergencyInputChannel).ConfigureAwait(false) == o.EmergencyInputActiveHigh;
        if (active == _active) return;
        _active = active;
        // The stop is raised first, so a failed alarm write cannot lose it.
        if (active)
        {
            log.Add(UiLogLevel.Error, "急停已触发：测试中止，报警输出已置位。");
            EmergencyStop?.Invoke();
        }
        await dio.WriteOutputAsync(o.AlarmOutputChannel, active ? o.AlarmOutputActiveHigh : !o.AlarmOutputActiveHigh).ConfigureAwait(false);
        if (!active) log.Add(UiLogLevel.Info, "急停已解除，报警输出已复位。");
    }

    public void Dispose() => _cts.Cancel();
}

/*
 * Runs one test across every SSPC channel. It checks the needed devices are connected, asks the
 * module whether to skip, clears old results, then tests channels 1 to ChannelCount in turn and
 * reports each one. A missing device or a skip returns before any result is cleared or any channel
 * is touched. Once the loop starts, every channel is switched off at the end, however the loop
 * ends.
 */
using System.Collections;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>测试模块的公共流程：检查设备、清空结果、逐通道测试，最后断开所有通道。</summary>
public abstract class TestModule : ITestModule
{
    public abstract string Name { get; }

    /// <summary>本模块需要的设备及其名称。</summary>
    protected abstract (string Label, IDeviceConnection Device)[] Needs(TestContext ctx);

    protected abstract IList Results(Project project);

    /// <summary>不能运行时给出跳过的原因。</summary>
    protected virtual string? SkipReason() => null;

    /// <summary>测试一个通道，把结果加入项目，返回是否通过与说明。</summary>
    protected abstract Task<(bool Ok, string Message)> TestChannelAsync(TestContext ctx, int channel, CancellationToken ct);

    public async Task<TestStatus> RunAsync(TestContext ctx, IProgress<TestProgress> progress, CancellationToken ct)
    {
        foreach (var (label, device) in Needs(ctx))
            if (!device.IsConnected) return Report(progress, $"{label}未连接，无法测试", TestStatus.Fail);
        if (SkipReason() is { } reason) return Report(progress, $"{reason}，跳过", TestStatus.Skipped);
        Results(ctx.Project).Clear();
        var pass = true;
        try
        {
            for (var ch = 1; ch <= ctx.Sspc.ChannelCount; ch++)
            {
                ct.ThrowIfCancellationRequested();
                var (ok, message) = await TestChannelAsync(ctx, ch, ct).ConfigureAwait(false);
                // One failing channel fails the module, but the remaining channels are still
                // tested.
                pass &= ok;
                Report(progress, $"CH{ch} {(ok ? "通过" : "失败")}：{message}", Verdict(ok));
            }
        }
        finally
        {
            // Also runs on cancellation or an exception, so no channel is left on.
            for (var ch = 1; ch <= ctx.Sspc.ChannelCount; ch++)
                await ctx.Sspc.SetChannelAsync(ch, false).ConfigureAwait(false);
        }
        return Verdict(pass);
    }

    protected static TestStatus Verdict(bool ok) => ok ? TestStatus.Pass : TestStatus.Fail;

    /// <summary>接通通道、设定负载电流后执行 body，再把负载归零并断开通道。</summary>
    protected static async Task<T> UnderLoadAsync<T>(TestContext ctx, int channel, double amps, CancellationToken ct, Func<Task<T>> body)
    {
        await ctx.Sspc.SetChannelAsync(channel, true).ConfigureAwait(false);
        T result;
        try
        {
            ct.ThrowIfCancellationRequested();
            await ctx.Load.SetCurrentAsync(amps).ConfigureAwait(false);
            result = await body().ConfigureAwait(false);
        }
        finally
        {
            // The load returns to 0 A even when body throws.
            await ctx.Load.SetCurrentAsync(0).ConfigureAwait(false);
        }
        // Reached only when body succeeds. Otherwise RunAsync's cleanup switches the channel off.
        await ctx.Sspc.SetChannelAsync(channel, false).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// Sends the message under this module's Name and returns the status, so early exits can report
    /// and return in one step.
    /// </summary>
    private TestStatus Report(IProgress<TestProgress> progress, string message, TestStatus status)
    {
        progress.Report(new TestProgress(Name, message, status));
        return status;
    }
}

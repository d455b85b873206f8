/*
 * Runs the given modules in order on one shared TestContext, reporting a start line and an end
 * line for each module, and sets the project's OverallStatus to Running, then Pass or Fail.
 * Cancellation is checked before each module. When it escapes, the status becomes NotRun, a cancel
 * line is reported and the exception is rethrown. Skipped modules don't make the run fail.
 */
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>按顺序运行测试模块并给出项目的总体结论。</summary>
public sealed class TestRunner
{
    public async Task RunAllAsync(TestContext ctx, IEnumerable<ITestModule> modules, IProgress<TestProgress> progress, CancellationToken ct)
    {
        ctx.Project.OverallStatus = TestStatus.Running;
        var failed = false;
        try
        {
            foreach (var module in modules)
            {
                ct.ThrowIfCancellationRequested();
                progress.Report(new TestProgress(module.Name, "开始", TestStatus.Running));
                TestStatus status;
                try
                {
                    status = await module.RunAsync(ctx, progress, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // An OperationCanceledException raised while ct is not cancelled, such as a
                    // module's own timeout, also lands here and counts as a failure.
                    progress.Report(new TestProgress(module.Name, $"出错：{ex.Message}", TestStatus.Fail));
                    status = TestStatus.Fail;
                }
                failed |= status == TestStatus.Fail;
                var text = status switch { TestStatus.Pass => "通过", TestStatus.Skipped => "跳过", _ => "失败" };
                progress.Report(new TestProgress(module.Name, $"结束：{text}", status));
            }
        }
        catch (OperationCanceledException)
        {
            ctx.Project.OverallStatus = TestStatus.NotRun;
            progress.Report(new TestProgress("测试", "已取消", TestStatus.NotRun));
            throw;
        }
        ctx.Project.OverallStatus = failed ? TestStatus.Fail : TestStatus.Pass;
    }
}

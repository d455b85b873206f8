/*
 * Defines the contract that a runner calls once per module, plus the project and devices a run
 * uses and the progress messages reported for each step.
 */
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;

namespace SSPCTester.Logic.Testing;

/// <summary>测试模块：对 SSPC 的每个通道执行一项测试。</summary>
public interface ITestModule
{
    string Name { get; }
    Task<TestStatus> RunAsync(TestContext ctx, IProgress<TestProgress> progress, CancellationToken ct);
}

/// <summary>一次测试运行所用的项目与设备。</summary>
public sealed record TestContext(Project Project, ISspc Sspc, IPowerSupply Power, ILoad Load, IDaq Daq);

/// <summary>测试进度：模块名、消息与该步状态。</summary>
public sealed record TestProgress(string ModuleName, string Message, TestStatus StepStatus);

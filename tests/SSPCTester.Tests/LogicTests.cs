/*
 * Runs the test modules on a bench of Configurable drivers, all set to their mocks, with each test
 * in its own temporary folder. BenchAsync connects power, load, DAQ and, unless told not to, the
 * SSPC, creates project P1 there and bundles everything into a TestContext. RunAsync runs
 * BasicTest, CurveTest, PowerTest and ProtectTest through TestRunner, collecting every progress
 * line in Lines. The other tests drive single modules, a throwing module, cancellation and
 * ProjectStore directly.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Pcie8586Probe.Hardware;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;
using SSPCTester.Logic.Models;
using SSPCTester.Logic.Storage;
using SSPCTester.Logic.Testing;

namespace SSPCTester.Tests;

public sealed class LogicTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test has its own folder, and Dispose
    /// deletes it with all project files.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("sspc-logic-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    /// <summary>
    /// Report adds synchronously, unlike Progress&lt;T&gt;, which posts to a captured context, so
    /// the asserts see every line right after the await.
    /// </summary>
    private sealed class Lines : List<TestProgress>, IProgress<TestProgress>
    {
        public void Report(TestProgress value) => Add(value);
    }

    private sealed record Bench(TestContext Ctx, MockSspc Mock, IOptions<DeviceOptions> Options);

    // The program's switchable drivers set to the simulated bench: two SSPC channels; a capture is 23 ms at 20 kHz, output volts = raw × 2 + 1.
    private async Task<Bench> BenchAsync(bool connectSspc = true)
    {
        var o = Options.Create(new DeviceOptions
        {
            Sspc = { UseMock = true, ModuleAddresses = [1], ChannelsPerModule = 2 },
            PowerSupply = { UseMock = true },
            Load = { UseMock = true },
            Daq =
            {
                UseMock = true, ChannelCount = 2, ClockDivider = 4000, PreTriggerMs = 3, PostTriggerMs = 20,
                Channels = [new() { PhysicalChannel = 1, Role = "OutputVoltage", Scale = 2, Offset = 1, IsCalibrated = true }],
            },
        });
        var mock = new MockSspc(o);
        var mockPower = new MockPowerSupply(mock);
        var sspc = new ConfigurableSspc(o, mock, new SspcModbus(o, NullLogger<SspcModbus>.Instance));
        var power = new ConfigurablePowerSupply(o, mockPower, new Udp5080(o));
        var load = new ConfigurableLoad(o, new MockLoad(mock, mockPower), new It87xxLoad(o));
        var daq = new ConfigurableDaq(o, new MockDaq(mock, o), new Pcie8586Daq(o, new Pcie8586Digitizer()));
        // The SSPC comes last in the array, so SkipLast(1) leaves exactly it unconnected when
        // connectSspc is false.
        foreach (var d in new IDeviceConnection[] { power, load, daq, sspc }.SkipLast(connectSspc ? 0 : 1))
            await d.ConnectAsync();
        var project = await new ProjectStore { ProjectsRoot = _root }.CreateAsync("P1", "SN1", "M1", "张三");
        return new Bench(new TestContext(project, sspc, power, load, daq), mock, o);
    }

    private static Task RunAsync(Bench b, Lines lines, Action<int, CurveData, CurveData>? ready = null, CancellationToken ct = default) =>
        new TestRunner().RunAllAsync(b.Ctx,
            [new BasicTest(), new CurveTest(b.Options, ready), new PowerTest(), new ProtectTest()], lines, ct);

    [Fact]
    public async Task WholeRun_OnTwoChannels_PassesFillsResultsAndSavesWaveforms()
    {
        var b = await BenchAsync();
        var p = b.Ctx.Project;
        var ready = new List<int>();
        // ready receives each channel as its curves are captured; with two SSPC channels counted
        // from 1, that gives [1, 2].
        await RunAsync(b, new Lines(), (ch, _, _) => ready.Add(ch));

        Assert.Equal(TestStatus.Pass, p.OverallStatus);
        Assert.Equal([1, 2], ready);
        Assert.Equal([2, 2, 2, 2], new[] { p.BasicResults.Count, p.CurveResults.Count, p.PowerResults.Count, p.ProtectResults.Count });
        Assert.All(p.BasicResults, r => Assert.True(r.OnOk && r.OffOk && r.Status == TestStatus.Pass));
        Assert.All(p.PowerResults, r => Assert.Equal((0.1, 1.0, TestStatus.Pass), (Math.Round(r.VoltageDrop, 6), Math.Round(r.PowerLoss, 6), r.Status)));
        Assert.All(p.ProtectResults, r => Assert.Equal((15.0, true, TestStatus.Pass), (r.TestCurrentA, r.Tripped, r.Status)));
        foreach (var r in p.CurveResults)
        {
            // first-order step with τ = 0.5 ms: 10 % → 90 % takes τ·ln 9 ≈ 1.1 ms
            Assert.All(new[] { r.RiseTimeMs, r.FallTimeMs }, t => Assert.InRange(t!.Value, 1.0, 1.2));
            var rising = await WaveformStore.LoadAsync(p, r.RisingWaveformPath);
            var falling = await WaveformStore.LoadAsync(p, r.FallingWaveformPath);
            // 80 MHz / 4000 = 20 kHz, and 20 samples per ms × (3 + 20) ms = 460 samples, starting
            // 3 ms before the trigger.
            Assert.Equal(($"waveforms/CH{r.Channel}_rising.json", -3.0, 460), (r.RisingWaveformPath, rising!.StartMs, rising.Values.Length));
            // Output = raw × 2 + 1, so the rising wave starts at 1.0 from raw 0 and settles at
            // 57.0 from raw 28, and the falling wave returns to 1.0.
            Assert.Equal((1.0, 57.0, 1.0), (rising.Values[0], Math.Round(rising.Values[^1], 3), Math.Round(falling!.Values[^1], 3)));
        }
    }

    [Fact]
    public async Task UnconnectedSspc_FailsEveryModule_RunGoesOn()
    {
        var b = await BenchAsync(connectSspc: false);
        var lines = new Lines();
        await RunAsync(b, lines);

        Assert.Equal(TestStatus.Fail, b.Ctx.Project.OverallStatus);
        // Even with the SSPC unconnected, all four modules still run; each reports the SSPC未连接
        // failure and ends with a Fail line.
        Assert.Equal(4, lines.Count(l => l.StepStatus == TestStatus.Fail && l.Message.Contains("SSPC未连接")));
        Assert.Equal(4, lines.Count(l => l.StepStatus == TestStatus.Fail && l.Message.StartsWith("结束")));
    }

    /// <summary>
    /// This RunAsync throws on the call instead of returning a faulted task; TestRunner still
    /// catches it, because the call sits inside its try.
    /// </summary>
    private sealed class Throwing : ITestModule
    {
        public string Name => "故障模块";
        public Task<TestStatus> RunAsync(TestContext ctx, IProgress<TestProgress> progress, CancellationToken ct) =>
            throw new InvalidOperationException("设备无应答");
    }

    [Fact]
    public async Task ModuleError_FailsThatModule_RunGoesOn()
    {
        var b = await BenchAsync();
        var lines = new Lines();
        await new TestRunner().RunAllAsync(b.Ctx, [new Throwing(), new BasicTest()], lines, default);

        Assert.Equal(TestStatus.Fail, b.Ctx.Project.OverallStatus);
        Assert.Contains(lines, l => l.StepStatus == TestStatus.Fail && l.Message.Contains("设备无应答"));
        // BasicTest still fills both channels after the throwing module.
        Assert.Equal(2, b.Ctx.Project.BasicResults.Count);
    }

    [Fact]
    public async Task PowerAndProtect_FailOnLargeDropOrNoTrip()
    {
        var b = await BenchAsync();
        b.Ctx.Project.Dut.RatedCurrentA = 6; // 9 A stays below the mock's 10 A trip
        Assert.Equal(TestStatus.Fail, await new ProtectTest().RunAsync(b.Ctx, new Lines(), default));
        Assert.All(b.Ctx.Project.ProtectResults, r => Assert.False(r.Tripped));
        b.Ctx.Project.Dut.RatedCurrentA = 150; // the channel trips, so the output collapses
        Assert.Equal(TestStatus.Fail, await new PowerTest().RunAsync(b.Ctx, new Lines(), default));
        // A drop of 28 V means the output fell to 0 against the 28 V supply.
        Assert.All(b.Ctx.Project.PowerResults, r => Assert.Equal(28, r.VoltageDrop, 6));
    }

    [Fact]
    public async Task CurveTest_SkippedWithoutOneCalibratedEnabledOutputChannel()
    {
        var b = await BenchAsync();
        var c = b.Options.Value.Daq.Channels[0];
        // Each spoil breaks one condition of the single output channel: uncalibrated, a NaN scale,
        // or a move to physical channel 2. The saved tuple is restored before the next spoil, so
        // only one condition is broken at a time.
        foreach (var spoil in new Action[] { () => c.IsCalibrated = false, () => c.Scale = double.NaN, () => c.PhysicalChannel = 2 })
        {
            var saved = (c.IsCalibrated, c.Scale, c.PhysicalChannel);
            spoil();
            Assert.Equal(TestStatus.Skipped, await new CurveTest(b.Options, null).RunAsync(b.Ctx, new Lines(), default));
            (c.IsCalibrated, c.Scale, c.PhysicalChannel) = saved;
        }
    }

    [Fact]
    public async Task Cancel_LeavesNotRunAndRethrows()
    {
        var b = await BenchAsync();
        using var cts = new CancellationTokenSource();
        var lines = new Lines();
        // The first ready callback cancels, so CurveTest stops after one channel's result; the
        // runner then sets NotRun, reports 已取消 last and rethrows.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RunAsync(b, lines, (_, _, _) => cts.Cancel(), cts.Token));

        Assert.Equal((TestStatus.NotRun, "已取消"), (b.Ctx.Project.OverallStatus, lines[^1].Message));
        Assert.Single(b.Ctx.Project.CurveResults);
    }

    [Fact]
    public async Task CurveTest_ChannelWithoutTransition_Fails()
    {
        var b = await BenchAsync();
        b.Mock.LoadCurrentA = 20; // every channel trips when switched on, so the output stays at the 1 V offset
        Assert.Equal(TestStatus.Fail, await new CurveTest(b.Options, null).RunAsync(b.Ctx, new Lines(), default));
        // A channel without a transition gets a null RiseTimeMs, not zero.
        Assert.All(b.Ctx.Project.CurveResults, r => Assert.Equal((null, TestStatus.Fail), (r.RiseTimeMs, r.Status)));
    }

    [Fact]
    public async Task ProjectStore_RoundTrips_ListsNewestFirst_RefusesDuplicate()
    {
        var store = new ProjectStore { ProjectsRoot = Path.Combine(_root, "projects") };
        Assert.Empty(await store.ListAsync());
        // The name a/b becomes folder a_b.
        var older = await store.CreateAsync("a/b", "SN1", "M1", "张三");
        var newer = await store.CreateAsync("新项目", "SN2", "M2", "李四");
        // Backdating older makes the newest-first order independent of how fast the two creates
        // run.
        older.CreatedAt = newer.CreatedAt.AddDays(-1);
        older.OverallStatus = TestStatus.Fail;
        older.BasicResults.Add(new BasicResult { Channel = 3, OnOk = true, Status = TestStatus.Fail });
        await store.SaveAsync(older);

        var loaded = await store.LoadAsync(older.FolderPath);
        Assert.Equal(Path.Combine(store.ProjectsRoot, "a_b"), loaded.FolderPath);
        // Comparing the serialized forms checks that every property survives the round trip,
        // including the added BasicResult.
        Assert.Equal(JsonSerializer.Serialize(older), JsonSerializer.Serialize(loaded));
        // The saved file is indented and writes enums as names.
        Assert.Contains("\"OverallStatus\": \"Fail\"", File.ReadAllText(Path.Combine(older.FolderPath, "project.json")));
        Assert.Equal(["新项目", "a/b"], (await store.ListAsync()).Select(x => x.Name));
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => store.CreateAsync("新项目", "SN3", "M3", "王五"));
        Assert.StartsWith("项目已存在：", ex.Message);
    }
}

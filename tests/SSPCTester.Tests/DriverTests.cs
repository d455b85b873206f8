/*
 * Runs the hardware drivers against local counterparts: SspcModbus over SspcModbusSim's
 * pseudo-terminal, Udp5080 and It87xxLoad over ScpiInstrumentSim's loopback TCP port, Pcie8586Daq
 * on Pcie8586Digitizer, and Pci2312SafetyDio on its own. It also covers the
 * ConfigurablePowerSupply and ConfigurableSafetyDio wrappers. Opts fills a fresh DeviceOptions and
 * wraps it with Options.Create, whose Value is that same object, so a test can change settings
 * after building a driver and the driver sees the change.
 */
using DeviceSim;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Pcie8586Probe.Hardware;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Drivers;
using SSPCTester.Devices.Drivers.Mock;
using SSPCTester.Devices.Drivers.Real;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Tests;

public class DriverTests
{
    private static IOptions<DeviceOptions> Opts(Action<DeviceOptions> set)
    {
        var options = new DeviceOptions();
        set(options);
        return Options.Create(options);
    }

    [Fact]
    public async Task SspcModbus_SwitchesSecondModuleChannel_AndThrowsAfterRetriesWhenSilent()
    {
        // The simulator answers only addresses 1 and 2, while the driver is also given 9, so that
        // module stays silent.
        using var sim = new SspcModbusSim(1, 2);
        var sspc = new SspcModbus(Opts(o => o.Sspc = new SspcOptions
        {
            PortName = sim.PortName, ModuleAddresses = [1, 2, 9], ChannelsPerModule = 4, ReadTimeoutMs = 200, Retry = 2,
        }), NullLogger<SspcModbus>.Instance);
        Assert.True(await sspc.ConnectAsync());

        await sspc.SetChannelAsync(7, true); // module 2, local index 2
        // The test expects channel 7 at key (2, 2). With channels counted from 1, (7 − 1) / 4 = 1
        // picks the second address, 2, and (7 − 1) % 4 = 2 picks the register. Likewise (9 − 1) /
        // 4 = 2 sends channel 9 to address 9.
        Assert.Equal(1, sim.States[(2, 2)]);
        Assert.Equal(SspcChannelState.On, await sspc.ReadChannelStateAsync(7));
        // Writing 2 straight into the simulator's state makes its register read return 2, which
        // the driver must report as Tripped; switching off then stores 0 again.
        sim.States[(2, 2)] = 2;
        Assert.Equal(SspcChannelState.Tripped, await sspc.ReadChannelStateAsync(7));
        await sspc.SetChannelAsync(7, false);
        Assert.Equal(SspcChannelState.Off, await sspc.ReadChannelStateAsync(7));

        // With Retry = 2 the test expects three frames, one try and two retries, before the
        // TimeoutException. FramesReceived counts them even though the simulator drops frames for
        // address 9.
        var sent = sim.FramesReceived;
        await Assert.ThrowsAsync<TimeoutException>(() => sspc.SetChannelAsync(9, true)); // address 9 never answers
        Assert.Equal(3, sim.FramesReceived - sent);
        await sspc.DisconnectAsync();
    }

    [Fact]
    public async Task Udp5080_QueriesWithConfiguredCommands()
    {
        // InputOn must be true, because the simulator reports zero current while the input is off.
        // Its pattern accepts long forms, so FETCh:CURRent? is answered too.
        using var sim = new ScpiInstrumentSim("UDP5080 SIM") { Volts = 27.5, Current = 3.25, InputOn = true };
        var power = new Udp5080(Opts(o => o.PowerSupply = new PowerSupplyOptions
        {
            Host = "127.0.0.1", Port = sim.Port, VoltageCommand = "MEAS:VOLT?", CurrentCommand = "FETCh:CURRent?",
        }));
        Assert.True(await power.ConnectAsync());
        Assert.Equal("UDP5080 SIM", await power.QueryIdentityAsync());
        Assert.Equal(27.5, await power.ReadVoltageAsync());
        Assert.Equal(3.25, await power.ReadCurrentAsync());
        await power.DisconnectAsync();
    }

    [Fact]
    public async Task It87xxLoad_ReadsCombinedAndSeparate_AndReflectsSetCurrent()
    {
        using var sim = new ScpiInstrumentSim("IT8702P SIM") { Volts = 27.9 };
        var options = Opts(o => o.Load = new LoadOptions { Host = "127.0.0.1", Port = sim.Port, Channel = 2, UseFetch = true });
        var load = new It87xxLoad(options);
        Assert.True(await load.ConnectAsync());
        Assert.Equal("IT8702P SIM", await load.QueryIdentityAsync());

        await load.SetCurrentAsync(2.5);
        Assert.Equal(2, sim.Channel);
        // The simulator multiplies volts by amps, 27.9 × 2.5; a current of 2.5 A here also shows
        // that the input was turned on.
        Assert.Equal(new LoadReading(27.9, 2.5, 27.9 * 2.5), await load.ReadPowerAsync());
        // Settings change on the live options object after connect. The simulator answers MEAS and
        // FETC alike, so the reading must not change whichever query form the driver now uses.
        options.Value.Load.QueryMode = LoadQueryMode.Separate;
        options.Value.Load.UseFetch = false;
        Assert.Equal(new LoadReading(27.9, 2.5, 27.9 * 2.5), await load.ReadPowerAsync());
        await load.SetCurrentAsync(0);
        Assert.Equal(new LoadReading(27.9, 0, 0), await load.ReadPowerAsync());
        await load.DisconnectAsync();
    }

    [Fact]
    public async Task Pcie8586Daq_EnumeratesReadsAndCapturesTheConfiguredWindow()
    {
        // 80 MHz / 8000 = 10 kHz; (2 + 8) ms → 100 samples per channel
        var daq = new Pcie8586Daq(Opts(o => o.Daq = new DaqOptions { ChannelCount = 4, ClockDivider = 8000, PreTriggerMs = 2, PostTriggerMs = 8 }),
            new Pcie8586Digitizer());
        // The digitizer used here gives channel n a level of n × 0.5 V, as the instant read
        // asserts, so channel 3's last captured sample is 1.5.
        Assert.Equal("PCIe8586 #0", Assert.Single(await daq.EnumerateDevicesAsync()).DisplayName);
        Assert.True(await daq.ConnectAsync());

        var instant = await daq.ReadInstantAsync([0, 1, 2, 3]);
        Assert.All(instant.Select((v, ch) => (v, ch)), x => Assert.Equal(x.ch * 0.5, x.v, 0.001));

        var triggered = false;
        var waves = await daq.CaptureAsync(() => { triggered = true; return Task.CompletedTask; });
        Assert.True(triggered);
        Assert.Equal(4, waves.Length);
        Assert.All(waves, w => Assert.Equal(100, w.Length));
        Assert.Equal(1.5, waves[3][99], 0.001);
        await daq.DisconnectAsync();
    }

    [Fact]
    public async Task Pci2312SafetyDio_OutputsReadBackThroughTheLoop_AndIsRefusedWhileDisabled()
    {
        // With default options the wrapper's connect returns false and leaves the real driver
        // unconnected; the driver itself then connects when called directly.
        var options = Opts(_ => { });
        var dio = new Pci2312SafetyDio(options);
        Assert.False(await new ConfigurableSafetyDio(options, new MockSafetyDio(), dio).ConnectAsync());
        Assert.False(dio.IsConnected);
        Assert.True(await dio.ConnectAsync());
        await dio.WriteOutputAsync(5, true);
        await dio.WriteOutputAsync(3, true);
        await dio.WriteOutputAsync(3, false);
        // Output 3, set and then cleared, reads false on input 3, so each output is read back on
        // the input with the same number.
        Assert.False(await dio.ReadInputAsync(3));
        Assert.True(await dio.ReadInputAsync(5)); // kept and written again with each change
        await dio.DisconnectAsync();
    }

    [Fact]
    public async Task ConfigurablePowerSupply_FollowsUseMockAsItStandsAtConnect()
    {
        using var sim = new ScpiInstrumentSim("UDP5080 SIM");
        var options = Opts(o => o.PowerSupply = new PowerSupplyOptions { Host = "127.0.0.1", Port = sim.Port });
        var mock = new MockPowerSupply(new MockSspc(options));
        var power = new ConfigurablePowerSupply(options, mock, new Udp5080(options));
        var senders = new List<object?>();
        power.ConnectionChanged += (s, _) => senders.Add(s);

        Assert.True(await power.ConnectAsync());
        options.Value.PowerSupply.UseMock = true; // takes effect on the next connect
        Assert.Equal("UDP5080 SIM", await power.QueryIdentityAsync());
        await power.DisconnectAsync();
        Assert.True(await power.ConnectAsync());
        Assert.True(mock.IsConnected);
        Assert.Equal("模拟 UDP5080", await power.QueryIdentityAsync());
        (options.Value.PowerSupply.UseMock, options.Value.MockMode) = (false, true); // global switch alone
        await power.DisconnectAsync();
        Assert.True(await power.ConnectAsync());
        Assert.Equal("模拟 UDP5080", await power.QueryIdentityAsync());
        // Three connects and two disconnects give five events, each with the wrapper, not the
        // inner driver, as sender.
        Assert.Equal(5, senders.Count);
        Assert.All(senders, s => Assert.Same(power, s));
    }
}

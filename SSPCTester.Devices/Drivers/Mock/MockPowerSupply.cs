/*
 * A simulated supply that reads a fixed 28 V and reports the SSPC load current only while some
 * SSPC channel is on, otherwise 0 A.
 */
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟电源：恒定 28 V 输出，通道接通时电流等于负载电流。</summary>
public sealed class MockPowerSupply(MockSspc sspc) : MockDevice, IPowerSupply
{
    public const double OutputVolts = 28;

    public Task<string> QueryIdentityAsync() => Task.FromResult("模拟 UDP5080");
    public Task<double> ReadVoltageAsync() => Task.FromResult(OutputVolts);
    public Task<double> ReadCurrentAsync() => Task.FromResult(sspc.AnyOn ? sspc.LoadCurrentA : 0);
}

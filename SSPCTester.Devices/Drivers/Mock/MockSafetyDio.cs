/*
 * A simulated DIO whose inputs always read low; outputs are stored in a 16-entry array, so
 * channels outside 0..15 throw.
 */
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟急停 DIO：输入恒为低电平，输出只记录。</summary>
public sealed class MockSafetyDio : MockDevice, ISafetyDio
{
    private readonly bool[] _outputs = new bool[16];

    public Task<bool> ReadInputAsync(int channel) => Task.FromResult(false);

    public Task WriteOutputAsync(int channel, bool level)
    {
        _outputs[channel] = level;
        return Task.CompletedTask;
    }
}

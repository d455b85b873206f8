/*
 * Checks that DaqChannelOptionsNormalizer returns eight channels numbered 0 to 7 in order. Of two
 * entries for the same channel the first is kept, channels outside 0 to 7 are dropped, and gaps
 * are padded with role Unconfigured, name CHn, scale 1, offset 0 and uncalibrated. A null list
 * also gives eight channels.
 */
using SSPCTester.Devices.Config;

namespace SSPCTester.Tests;

public class DeviceConfigTests
{
    [Fact]
    public void Normalizer_OrdersChannels_FirstEntryWins_PadsAndDropsOutOfRange()
    {
        var result = DaqChannelOptionsNormalizer.Normalize(
        [
            new DaqChannelOptions { PhysicalChannel = 3, Name = "first", Role = "OutputVoltage" },
            new DaqChannelOptions { PhysicalChannel = 3, Name = "second" },
            new DaqChannelOptions { PhysicalChannel = 0, Name = "zero" },
            new DaqChannelOptions { PhysicalChannel = 8, Name = "dropped" },
            new DaqChannelOptions { PhysicalChannel = -1, Name = "dropped" },
        ]);

        Assert.Equal(Enumerable.Range(0, 8), result.Select(x => x.PhysicalChannel));
        Assert.Equal("first", result[3].Name);
        Assert.Equal("zero", result[0].Name);
        Assert.DoesNotContain(result, x => x.Name == "dropped");
        var padded = result[5];
        Assert.Equal(("Unconfigured", "CH5", 1d, 0d, false), (padded.Role, padded.Name, padded.Scale, padded.Offset, padded.IsCalibrated));
        Assert.Equal(8, DaqChannelOptionsNormalizer.Normalize(null).Count);
    }
}

/*
 * Turns any channel list into exactly eight entries ordered by physical channel 0 to 7, filling
 * gaps with default entries.
 */
namespace SSPCTester.Devices.Config;

/// <summary>把通道列表整理为物理通道 0..7 各一项。</summary>
public static class DaqChannelOptionsNormalizer
{
    /// <summary>采集卡物理通道数。</summary>
    public const int PhysicalChannelCount = 8;

    public static List<DaqChannelOptions> Normalize(IEnumerable<DaqChannelOptions>? channels)
    {
        // A null list counts as empty, and entries outside 0..7 are dropped; when several entries
        // share a channel, only the first in input order is kept.
        var given = (channels ?? [])
            .Where(x => x.PhysicalChannel is >= 0 and < PhysicalChannelCount)
            .GroupBy(x => x.PhysicalChannel)
            .ToDictionary(g => g.Key, g => g.First());
        // Example: input channels 2, 2 and 9 yield defaults CH0 and CH1, then the first channel-2
        // entry, then defaults CH3 to CH7.
        return Enumerable.Range(0, PhysicalChannelCount)
            .Select(n => given.TryGetValue(n, out var c) ? c : new DaqChannelOptions { PhysicalChannel = n, Name = $"CH{n}" })
            .ToList();
    }
}

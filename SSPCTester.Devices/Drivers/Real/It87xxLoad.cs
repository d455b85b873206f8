/*
 * Drives the IT8702P load through ScpiTcpClient and selects the configured channel with CHAN
 * before each operation. Readings come from one combined query or from three separate ones.
 * Setting the current either programs constant-current mode and turns the input on, or turns the
 * input off.
 */
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>IT8702P 电子负载（SCPI/TCP），每次操作前先选通道。</summary>
public sealed class It87xxLoad(IOptions<DeviceOptions> options) : ScpiTcpClient, ILoad
{
    private LoadOptions O => options.Value.Load;
    protected override (string, int, double, string) Endpoint => (O.Host, O.Port, O.TimeoutSeconds, O.Terminator);

    public async Task<string> QueryIdentityAsync()
    {
        await SendAsync($"CHAN {O.Channel}").ConfigureAwait(false);
        return await QueryAsync("*IDN?").ConfigureAwait(false);
    }

    public async Task<LoadReading> ReadPowerAsync()
    {
        var o = O;
        await SendAsync($"CHAN {o.Channel}").ConfigureAwait(false);
        var p = o.UseFetch ? "FETC" : "MEAS";
        // A combined reply such as 12.0;1.5;18.0 splits into volts, amps and watts in that order,
        // and each part is parsed with the invariant culture.
        var values = o.QueryMode == LoadQueryMode.Combined
            ? (await QueryAsync($"{p}:VOLT?;:{p}:CURR?;:{p}:POW?").ConfigureAwait(false)).Split(';').Select(ParseNumber).ToArray()
            : [await QueryNumberAsync($"{p}:VOLT?").ConfigureAwait(false), await QueryNumberAsync($"{p}:CURR?").ConfigureAwait(false),
                await QueryNumberAsync($"{p}:POW?").ConfigureAwait(false)];
        return new LoadReading(values[0], values[1], values[2]);
    }

    public async Task SetCurrentAsync(double amps)
    {
        await SendAsync($"CHAN {O.Channel}").ConfigureAwait(false);
        // A value at or below zero sends only INP OFF. The Invariant format keeps a decimal point,
        // as in CURR 2.5.
        string[] commands = amps > 0 ? ["FUNC CURR", FormattableString.Invariant($"CURR {amps}"), "INP ON"] : ["INP OFF"];
        foreach (var command in commands) await SendAsync(command).ConfigureAwait(false);
    }
}

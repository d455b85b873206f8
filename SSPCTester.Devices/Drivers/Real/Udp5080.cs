/*
 * Drives the power supply through ScpiTcpClient with command strings taken from
 * PowerSupplyOptions, so the identity, voltage and current queries follow configuration.
 */
using System.Net.NetworkInformation;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>UDP5080 程控电源（SCPI/TCP），命令取自配置。</summary>
public sealed class Udp5080(IOptions<DeviceOptions> options) : ScpiTcpClient, IPowerSupply
{
    private PowerSupplyOptions O => options.Value.PowerSupply;
    protected override (string, int, double, string) Endpoint => (O.Host, O.Port, O.TimeoutSeconds, O.Terminator);

    public override async Task<bool> ConnectAsync()
    {
        // The ping runs only when not yet connected, and a non-success status returns false
        // without opening the TCP connection.
        if (O.RequirePingBeforeConnect && !IsConnected)
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(O.Host, TimeSpan.FromSeconds(O.TimeoutSeconds)).ConfigureAwait(false);
            if (reply.Status != IPStatus.Success) return false;
        }
        return await base.ConnectAsync().ConfigureAwait(false);
    }

    public Task<string> QueryIdentityAsync() => QueryAsync(O.IdnCommand);
    /// <summary>
    /// Each reply must parse as an invariant-culture number, or FormatException is thrown.
    /// </summary>
    public Task<double> ReadVoltageAsync() => QueryNumberAsync(O.VoltageCommand);
    public Task<double> ReadCurrentAsync() => QueryNumberAsync(O.CurrentCommand);
}

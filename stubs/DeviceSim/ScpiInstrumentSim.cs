// Stand-in for the UDP5080 power supply and the IT8702P electronic load (SCPI text over TCP).
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace DeviceSim;

/// <summary>SCPI 仪器模拟：在 127.0.0.1 的随机端口上应答标识与测量查询，记住 CHAN、CURR、INP。</summary>
public sealed class ScpiInstrumentSim : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly string _identity;

    public ScpiInstrumentSim(string identity)
    {
        _identity = identity;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;
    public double Volts { get; set; } = 28;
    public double Current { get; set; }
    public bool InputOn { get; set; }
    public int Channel { get; private set; }

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true) _ = ServeAsync(await _listener.AcceptTcpClientAsync());
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var reader = new StreamReader(stream);
        while (await reader.ReadLineAsync() is { } line)
        {
            var answers = line.Split(';').Select(c => Handle(c.Trim().TrimStart(':'))).OfType<string>().ToList();
            if (answers.Count > 0) await stream.WriteAsync(Encoding.ASCII.GetBytes(string.Join(";", answers) + "\n"));
        }
    }

    private string? Handle(string command)
    {
        var m = Regex.Match(command, @"^(MEAS|FETC)\w*:(VOLT|CURR|POW)\w*\?$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var amps = InputOn ? Current : 0;
            var value = m.Groups[2].Value.ToUpperInvariant() switch { "VOLT" => Volts, "CURR" => amps, _ => Volts * amps };
            return value.ToString(CultureInfo.InvariantCulture);
        }
        var parts = command.Split(' ', 2);
        switch (parts[0].ToUpperInvariant())
        {
            case "*IDN?": return _identity;
            // This stub accepts CHAN, CURR and INP only in short form, whereas SCPI also takes
            // long forms such as CURRent. It also counts only ON as on for INP, whereas SCPI
            // booleans also take 1.
            case "CHAN": Channel = int.Parse(parts[1]); break;
            case "CURR": Current = double.Parse(parts[1], CultureInfo.InvariantCulture); break;
            case "INP": InputOn = parts[1] == "ON"; break;
        }
        return null;
    }
}

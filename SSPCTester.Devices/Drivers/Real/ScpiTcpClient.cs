/*
 * A base SCPI-over-TCP client. ConnectAsync opens one TcpClient with a timeout and wraps its
 * stream in a reader. SendAsync writes the ASCII command plus the terminator, and QueryAsync sends
 * a command and then reads one line. Subclasses supply host, port, timeout and terminator through
 * Endpoint, which is read again on every call.
 */
using System.Globalization;
using System.Net.Sockets;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>SCPI 文本 over TCP 客户端（电源与负载共用）：命令加结束符发送，应答以 "\n" 结束。</summary>
public abstract class ScpiTcpClient : IDeviceConnection
{
    private TcpClient? _tcp;
    private StreamReader? _reader;

    protected abstract (string Host, int Port, double TimeoutSeconds, string Terminator) Endpoint { get; }
    public bool IsConnected => _tcp is not null;
    public event EventHandler? ConnectionChanged;

    public virtual async Task<bool> ConnectAsync()
    {
        // If already connected, returns true without reconnecting or raising an event.
        if (_tcp is not null) return true;
        var (host, port, timeout, _) = Endpoint;
        var tcp = new TcpClient();
        // The token cancels the connect after TimeoutSeconds; the exception then propagates and
        // both fields stay null.
        using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeout)))
            await tcp.ConnectAsync(host, port, cts.Token).ConfigureAwait(false);
        (_tcp, _reader) = (tcp, new StreamReader(tcp.GetStream()));
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public Task DisconnectAsync()
    {
        if (_tcp is null) return Task.CompletedTask;
        _tcp.Dispose();
        (_tcp, _reader) = (null, null);
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    protected async Task SendAsync(string command)
    {
        var tcp = _tcp ?? throw new InvalidOperationException("设备未连接");
        var bytes = System.Text.Encoding.ASCII.GetBytes(command + Endpoint.Terminator);
        await tcp.GetStream().WriteAsync(bytes).ConfigureAwait(false);
    }

    protected async Task<string> QueryAsync(string command)
    {
        await SendAsync(command).ConfigureAwait(false);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(Endpoint.TimeoutSeconds));
        // The read is cancelled after TimeoutSeconds. A null line means the peer closed the
        // stream, which is reported as IOException.
        return await _reader!.ReadLineAsync(cts.Token).ConfigureAwait(false) ?? throw new IOException("设备已断开连接");
    }

    protected async Task<double> QueryNumberAsync(string command) =>
        ParseNumber(await QueryAsync(command).ConfigureAwait(false));

    /// <summary>
    /// The invariant culture makes replies such as 27.95 parse the same under any machine locale.
    /// </summary>
    protected static double ParseNumber(string text) => double.Parse(text, CultureInfo.InvariantCulture);
}

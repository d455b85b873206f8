/*
 * Controls SSPC modules over Modbus RTU on a serial port. ConnectAsync loads a JSON profile
 * holding the coil and state register bases, then opens the port. SetChannelAsync writes one coil
 * (function 05) and ReadChannelStateAsync reads one holding register (function 03). Each request
 * maps a 1-based channel to a module address and register, appends a CRC, and runs on a worker
 * thread with retries.
 */
using System.IO.Ports;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>SSPC 驱动：串口 Modbus RTU（05 写线圈开关通道，03 读保持寄存器取状态）。</summary>
public sealed class SspcModbus(IOptions<DeviceOptions> options, ILogger<SspcModbus> logger) : ISspc
{
    private sealed record Profile(int CoilBase, int StateRegisterBase);

    private SerialPort? _port;
    private Profile _profile = new(0, 0);

    private SspcOptions O => options.Value.Sspc;
    public bool IsConnected => _port is not null;
    public int ChannelCount => O.ModuleAddresses.Length * O.ChannelsPerModule;
    public event EventHandler? ConnectionChanged;

    public async Task<bool> ConnectAsync()
    {
        if (_port is not null) return true;
        var o = O;
        var json = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, o.DeviceProfilePath)).ConfigureAwait(false);
        // A JSON null keeps the previous bases. A missing file throws before the port is opened.
        _profile = JsonSerializer.Deserialize<Profile>(json) ?? _profile;
        var port = new SerialPort(o.PortName, o.BaudRate, o.Parity, o.DataBits, o.StopBits) { ReadTimeout = o.ReadTimeoutMs };
        port.Open();
        _port = port;
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
        return true;
    }

    public async Task DisconnectAsync()
    {
        if (_port is null) return;
        // Channels are 1-based; an error on one channel is swallowed so the port still closes.
        if (O.CloseAllRelaysOnDisconnect)
            for (var ch = 1; ch <= ChannelCount; ch++)
                try { await SetChannelAsync(ch, false).ConfigureAwait(false); } catch { }
        _port.Dispose();
        _port = null;
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// 0xFF00 switches the coil on and 0 switches it off; the echo reply is 8 bytes.
    /// </summary>
    public Task SetChannelAsync(int channel, bool on) =>
        RequestAsync(channel, 5, _profile.CoilBase, on ? 0xFF00 : 0, 8);

    public async Task<SspcChannelState> ReadChannelStateAsync(int channel)
    {
        var reply = await RequestAsync(channel, 3, _profile.StateRegisterBase, 1, 7).ConfigureAwait(false);
        // Bytes 3 and 4 hold the register value big-endian, and 0, 1 and 2 cast to Off, On and
        // Tripped.
        return (SspcChannelState)(reply[3] << 8 | reply[4]);
    }

    private Task<byte[]> RequestAsync(int channel, byte function, int registerBase, int value, int replyLength) => Task.Run(() =>
    {
        var o = O;
        // Example: with 8 channels per module, channel 10 goes to ModuleAddresses[1] at
        // registerBase + 1.
        var register = registerBase + (channel - 1) % o.ChannelsPerModule;
        var frame = WithCrc([(byte)o.ModuleAddresses[(channel - 1) / o.ChannelsPerModule], function,
            (byte)(register >> 8), (byte)register, (byte)(value >> 8), (byte)value]);
        for (var attempt = 0; ; attempt++)
        {
            // Attempts count from 0, so Retry 2 allows three tries; other exceptions and the last
            // failure propagate.
            try { return Exchange(frame, replyLength); }
            catch (Exception ex) when (attempt < o.Retry && ex is TimeoutException or InvalidDataException)
            {
                logger.LogWarning("SSPC 通讯失败，第 {Attempt} 次重试：{Message}", attempt + 1, ex.Message);
            }
        }
    });

    private byte[] Exchange(byte[] frame, int length)
    {
        var port = _port ?? throw new InvalidOperationException("SSPC 未连接");
        port.DiscardInBuffer();
        LogFrame("TX", frame);
        port.Write(frame, 0, frame.Length);
        var buffer = new byte[length];
        var n = 0;
        while (n < length)
        {
            n += port.Read(buffer, n, length - n);
            // A set high bit in the function byte marks an exception reply, which is only 5 bytes,
            // so the read stops there.
            if (n >= 2 && (buffer[1] & 0x80) != 0) length = Math.Min(length, 5);
        }
        var reply = buffer[..length];
        LogFrame("RX", reply);
        // The last two bytes must equal the CRC recomputed over the rest of the reply.
        if (!WithCrc(reply[..^2]).SequenceEqual(reply)) throw new InvalidDataException("SSPC 应答 CRC 错误");
        if ((reply[1] & 0x80) != 0) throw new InvalidDataException($"SSPC 异常应答，异常码 {reply[2]}");
        return reply;
    }

    private void LogFrame(string direction, byte[] frame)
    {
        if (O.LogRawFrames) logger.LogInformation("{Direction} {Frame}", direction, BitConverter.ToString(frame).Replace('-', ' '));
    }

    private static byte[] WithCrc(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            // Modbus CRC-16 with reflected polynomial 0xA001 and start value 0xFFFF; the low byte
            // is appended first.
            for (var i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
        }
        return [.. data, (byte)crc, (byte)(crc >> 8)];
    }
}

// Stand-in for the SSPC modules on their Modbus RTU serial bus, served on a pseudo-terminal.
using System.Runtime.InteropServices;

namespace DeviceSim;

/// <summary>SSPC 从站模拟：伪终端上对给定地址应答 05（写线圈）与 03（读状态寄存器）。</summary>
public sealed class SspcModbusSim : IDisposable
{
    private readonly int _master, _slave;
    private readonly int[] _addresses;

    public SspcModbusSim(params int[] addresses)
    {
        _addresses = addresses;
        _master = posix_openpt(0x102); // O_RDWR | O_NOCTTY
        grantpt(_master);
        unlockpt(_master);
        PortName = Marshal.PtrToStringAnsi(ptsname(_master))!;
        // A slave descriptor kept open spares the master a hang-up between connects.
        _slave = open(PortName, 0x102);
        var termios = new byte[256];
        tcgetattr(_slave, termios);
        cfmakeraw(termios);
        tcsetattr(_slave, 0, termios);
        new Thread(Serve) { IsBackground = true }.Start();
    }

    public string PortName { get; }
    /// <summary>(slave, register) → 0 off, 1 on, 2 tripped.</summary>
    public Dictionary<(int Slave, int Register), int> States { get; } = [];
    public int FramesReceived { get; private set; }

    public void Dispose()
    {
        close(_slave);
        close(_master);
    }

    private void Serve()
    {
        var frame = new byte[8];
        while (true)
        {
            for (var n = 0; n < 8;)
            {
                var r = read(_master, ref frame[n], 8 - n);
                if (r <= 0) return;
                n += (int)r;
            }
            FramesReceived++;
            int slave = frame[0], register = frame[2] << 8 | frame[3];
            if (!_addresses.Contains(slave) || !WithCrc(frame[..6]).SequenceEqual(frame)) continue;
            byte[] reply;
            // Unlike a Modbus slave, this stub answers unknown function codes with silence rather
            // than an exception. It stores any coil value whose high byte is not 0xFF as off
            // instead of refusing it, and it answers function 03 with one register whatever
            // quantity was asked.
            if (frame[1] == 5)
            {
                States[(slave, register)] = frame[4] == 0xFF ? 1 : 0;
                reply = frame;
            }
            else if (frame[1] == 3) reply = WithCrc([frame[0], 3, 2, 0, (byte)States.GetValueOrDefault((slave, register))]);
            else continue;
            write(_master, reply, reply.Length);
        }
    }

    private static byte[] WithCrc(byte[] data)
    {
        ushort crc = 0xFFFF;
        foreach (var b in data)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++) crc = (ushort)((crc & 1) != 0 ? crc >> 1 ^ 0xA001 : crc >> 1);
        }
        return [.. data, (byte)crc, (byte)(crc >> 8)];
    }

    [DllImport("libc")] private static extern int posix_openpt(int flags);
    [DllImport("libc")] private static extern int grantpt(int fd);
    [DllImport("libc")] private static extern int unlockpt(int fd);
    [DllImport("libc")] private static extern nint ptsname(int fd);
    [DllImport("libc")] private static extern int open(string path, int flags);
    [DllImport("libc")] private static extern int close(int fd);
    [DllImport("libc")] private static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] private static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] private static extern int tcsetattr(int fd, int action, byte[] termios);
    [DllImport("libc")] private static extern nint read(int fd, ref byte buffer, nint count);
    [DllImport("libc")] private static extern nint write(int fd, byte[] buffer, nint count);
}

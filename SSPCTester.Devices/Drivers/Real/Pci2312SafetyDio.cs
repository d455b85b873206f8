/*
 * Talks to the PCI2312 card through its native library. ConnectAsync creates a handle from
 * Pci2312.DeviceId and DisconnectAsync releases it, and each raises ConnectionChanged only when
 * the handle changes. Inputs are read as a 16-byte block on every call. Outputs keep a 16-byte
 * image, so each write sends all channels together.
 */
using System.Runtime.InteropServices;
using Microsoft.Extensions.Options;
using SSPCTester.Devices.Config;
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Real;

/// <summary>PCI2312 急停 DIO 卡（调用厂商库 PCI2312）；保存 16 路输出电平，每次改动全部写出。</summary>
public sealed class Pci2312SafetyDio(IOptions<DeviceOptions> options) : ISafetyDio
{
    private readonly byte[] _outputs = new byte[16];
    private nint _handle;

    public bool IsConnected => _handle != 0;
    public event EventHandler? ConnectionChanged;

    public Task<bool> ConnectAsync()
    {
        if (_handle == 0)
        {
            _handle = PCI2312_CreateDevice(options.Value.Pci2312.DeviceId);
            // A zero handle means the card was not opened: false is returned and no event fires.
            if (_handle == 0) return Task.FromResult(false);
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        if (_handle != 0)
        {
            PCI2312_ReleaseDevice(_handle);
            _handle = 0;
            ConnectionChanged?.Invoke(this, EventArgs.Empty);
        }
        return Task.CompletedTask;
    }

    public Task<bool> ReadInputAsync(int channel)
    {
        var inputs = new byte[16];
        if (PCI2312_GetDeviceDI(_handle, inputs) == 0) throw new InvalidOperationException("PCI2312 读取输入失败");
        // Any non-zero byte counts as high.
        return Task.FromResult(inputs[channel] != 0);
    }

    public Task WriteOutputAsync(int channel, bool level)
    {
        // Only this channel's byte changes; the other channels are rewritten with their last
        // stored level.
        _outputs[channel] = (byte)(level ? 1 : 0);
        if (PCI2312_SetDeviceDO(_handle, _outputs) == 0) throw new InvalidOperationException("PCI2312 写输出失败");
        return Task.CompletedTask;
    }

    [DllImport("PCI2312")] private static extern nint PCI2312_CreateDevice(int deviceId);
    [DllImport("PCI2312")] private static extern int PCI2312_GetDeviceDI(nint h, byte[] di16);
    [DllImport("PCI2312")] private static extern int PCI2312_SetDeviceDO(nint h, byte[] do16);
    [DllImport("PCI2312")] private static extern int PCI2312_ReleaseDevice(nint h);
}

/*
 * Shared connection state for the mocks: connecting always succeeds, and ConnectionChanged fires
 * only when IsConnected actually flips, so repeated connects or disconnects raise nothing.
 */
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers.Mock;

/// <summary>模拟设备的连接状态基类。</summary>
public abstract class MockDevice : IDeviceConnection
{
    public bool IsConnected { get; private set; }
    public event EventHandler? ConnectionChanged;

    public Task<bool> ConnectAsync()
    {
        SetConnected(true);
        return Task.FromResult(true);
    }

    public Task DisconnectAsync()
    {
        SetConnected(false);
        return Task.CompletedTask;
    }

    private void SetConnected(bool value)
    {
        if (IsConnected == value) return;
        IsConnected = value;
        ConnectionChanged?.Invoke(this, EventArgs.Empty);
    }
}

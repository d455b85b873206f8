/*
 * Base class for the switching wrappers: it holds a mock and a real driver and routes every call
 * through Current. ConnectAsync fixes the choice in _chosen until DisconnectAsync clears it. Both
 * drivers' ConnectionChanged events are re-raised with the wrapper as sender.
 */
using SSPCTester.Devices.Interfaces;

namespace SSPCTester.Devices.Drivers;

/// <summary>可切换设备基类：连接时按 MockMode 或 UseMock 选用模拟或真实设备，直到断开。</summary>
public abstract class ConfigurableDevice<T> : IDeviceConnection where T : class, IDeviceConnection
{
    private readonly T _mock, _real;
    private readonly Func<bool> _useMock;
    private T? _chosen;

    protected ConfigurableDevice(T mock, T real, Func<bool> useMock)
    {
        (_mock, _real, _useMock) = (mock, real, useMock);
        mock.ConnectionChanged += Forward;
        real.ConnectionChanged += Forward;
    }

    /// <summary>
    /// When no choice is fixed, the setting is read anew on every access.
    /// </summary>
    protected T Current => _chosen ?? (_useMock() ? _mock : _real);
    public bool IsConnected => Current.IsConnected;
    public event EventHandler? ConnectionChanged;

    public virtual Task<bool> ConnectAsync()
    {
        // A chosen driver that is still connected is kept even if the setting has changed;
        // otherwise the choice is made afresh.
        if (_chosen is not { IsConnected: true }) _chosen = _useMock() ? _mock : _real;
        return _chosen.ConnectAsync();
    }

    public async Task DisconnectAsync()
    {
        await Current.DisconnectAsync().ConfigureAwait(false);
        _chosen = null;
    }

    private void Forward(object? sender, EventArgs e) => ConnectionChanged?.Invoke(this, e);
}

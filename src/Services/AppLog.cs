/*
 * Resolves the UiLogSink from the app's service container on first access and caches it; a null
 * result is retried on the next access.
 */
namespace SSPCTester.UI.Services;

public static class AppLog
{
    private static UiLogSink? _sink;

    public static UiLogSink? Sink
    {
        get => _sink ??= (UiLogSink?)App.Services.GetService(typeof(UiLogSink));
    }
}

/*
 * Collects timestamped log entries in a bindable collection that belongs to the thread that
 * created the sink. Adds from other threads are queued onto that thread, and the oldest entries
 * are dropped once the collection grows past a cap.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows.Threading;

namespace SSPCTester.UI.Services;

/// <summary>
/// 日志接收端：把日志记录写进一个可绑定的集合，超过上限时丢弃最早的记录。
/// </summary>
public sealed class UiLogSink
{
    private const int DefaultMaxEntries = 500;

    /// <summary>
    /// This is captured when the sink is constructed, so the sink must be created on the UI thread
    /// for CheckAccess to mean the UI thread.
    /// </summary>
    private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

    public ObservableCollection<LogEntry> Entries { get; } = new();

    public int MaxEntries { get; set; } = DefaultMaxEntries;

    /// <summary>向日志里追加一条记录。线程安全：非 UI 线程会自动封送到 UI 线程。</summary>
    public void Add(UiLogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);
        if (_dispatcher.CheckAccess()) Append(entry);
        else _dispatcher.BeginInvoke(() => Append(entry));
    }

    private void Append(LogEntry entry)
    {
        Entries.Add(entry);
        while (Entries.Count > MaxEntries) Entries.RemoveAt(0);
    }
}

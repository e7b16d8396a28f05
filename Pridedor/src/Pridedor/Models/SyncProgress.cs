using System;

namespace Pridedor.Models;

/// <summary>
/// Synchronously invokes a callback on report.
/// </summary>
public sealed class SyncProgress<T> : IProgress<T>
{
    private readonly Action<T> _handler;
    /// <summary>
    /// Unlike Progress&lt;T&gt;, the handler runs on the reporting thread at once, with no
    /// synchronization context posting.
    /// </summary>
    public SyncProgress(Action<T> handler) => _handler = handler ?? throw new ArgumentNullException(nameof(handler));
    public void Report(T value) => _handler(value);
}

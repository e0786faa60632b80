namespace RENTATRO.Recovery.Core.Tests;

/// <summary>
/// IProgress que informa en el mismo hilo, sin contexto de sincronización.
/// </summary>
internal sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    /// <summary>
    /// Report calls the callback directly, so every value is recorded before the scan returns.
    /// </summary>
    public void Report(T value) => report(value);
}

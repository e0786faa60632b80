namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Pausa y reanuda el escaneo profundo entre lecturas.
/// </summary>
public sealed class DeepScanPauseController
{
    private readonly ManualResetEventSlim _running = new(initialState: true);

    public bool IsPaused => !_running.IsSet;

    public void Pause() => _running.Reset();

    public void Resume() => _running.Set();

    /// <summary>
    /// Espera mientras el escaneo está en pausa; vuelve al reanudarse o al cancelarse, sin lanzar.
    /// </summary>
    public void Checkpoint(CancellationToken cancellationToken)
    {
        try
        {
            // Wait blocks only while the event is reset. It throws on cancellation even when the
            // event is set, so the catch below turns that into a plain return.
            _running.Wait(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // El escáner comprueba el token justo después y devuelve sus resultados parciales.
        }
    }
}

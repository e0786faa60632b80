namespace RENTATRO.Recovery.Core.LowLevel;

/// <summary>
/// Resultado de una lectura tolerante a fallos.
/// </summary>
/// <param name="Data">Datos leídos (ceros donde no se pudo leer).</param>
/// <param name="UnreadableBytes">Bytes que no se pudieron leer.</param>
/// <param name="ReadErrors">Número de errores de lectura.</param>
public sealed record TolerantReadResult(byte[] Data, long UnreadableBytes, int ReadErrors);

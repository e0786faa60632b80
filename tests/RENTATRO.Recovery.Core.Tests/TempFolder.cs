namespace RENTATRO.Recovery.Core.Tests;

/// <summary>
/// Carpeta temporal que se borra al terminar la prueba.
/// </summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("welnetix-").FullName;

    public string File(string name) => System.IO.Path.Combine(Path, name);

    /// <summary>
    /// Temp is declared first in each test, so it is disposed after the readers and streams opened
    /// later.
    /// </summary>
    public void Dispose() => Directory.Delete(Path, recursive: true);
}

namespace RENTATRO.Recovery.Core.Services;

/// <summary>
/// Identidad real del origen frente al destino: mismo volumen o mismo disco físico.
/// </summary>
public sealed record VolumeIdentityComparison(bool IsVerified, bool IsSameVolume, bool IsSamePhysicalDevice);

/*
 * Result of resolving a scanner registry entry, carrying its kind, session and optional error.
 */
namespace DraneRo.Services.ScannerEndpoints;

internal sealed record ScannerRegistryResolution(
    ScannerRegistryResolutionKind Kind,
    ScannerDeviceSession? Session,
    string? Error = null)
{
    /// <summary>
    /// Every kind except Conflict and Invalid counts as accepted.
    /// </summary>
    public bool IsAccepted => Kind is not ScannerRegistryResolutionKind.Conflict
        and not ScannerRegistryResolutionKind.Invalid;
}

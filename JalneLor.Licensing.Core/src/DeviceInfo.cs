namespace JalneLor.Licensing.Core
{
    /// <summary>
    /// Device record tracked against an entitlement.
    /// </summary>
    public sealed record DeviceInfo(
        string Id,
        string Name,
        string Fingerprint,
        long FirstSeenUnix,
        long LastSeenUnix,
        string AppVersion);
}

using System.Collections.Generic;

namespace JalneLor.Licensing.Core
{
    /// <summary>
    /// One file of the personal cloud: Kind is "project" or "stl"; Sha256 is hex.
    /// </summary>
    public sealed record CloudFileInfo(
        string Id,
        string Name,
        string Kind,
        long Size,
        string Sha256,
        long UpdatedUnix);

    /// <summary>A storage plan held by the account; ExpiresUnix is null while it renews.</summary>
    public sealed record CloudPlan(
        string Code,
        string Name,
        long? ExpiresUnix);

    /// <summary>
    /// Cloud overview: whether it is open to this account (Unavailable says why not), quota and
    /// use in bytes, counts, storage plans held and the files.
    /// </summary>
    public sealed record CloudSummary(
        bool Enabled,
        string? Unavailable,
        bool CanUpload,
        long QuotaBytes,
        long UsedBytes,
        int Projects,
        int StlFiles,
        List<CloudPlan> Plans,
        List<CloudFileInfo> Files);

    /// <summary>Error body of the API: a semantic code (<see cref="ApiErrors"/>) and a message.</summary>
    public sealed record ApiError(string? Code, string? Message);
}

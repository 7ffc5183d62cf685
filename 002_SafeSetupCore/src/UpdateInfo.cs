using System.Net.Http;

namespace SafeSetup.Core;

public sealed record UpdateInfo(Version Current, Version Latest, DateTime? BuiltUtc)
{
    /// <summary>
    /// Compares all version parts, though the text forms show only three.
    /// </summary>
    public bool IsNewer => Latest > Current;
    public string LatestText => Latest.ToString(3);
    public string CurrentText => Current.ToString(3);
}

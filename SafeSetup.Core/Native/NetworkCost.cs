namespace SafeSetup.Core.Native;

/// <summary>
/// The Windows network cost API, asked through a PowerShell statement.
/// </summary>
internal static class NetworkCost
{
    /// <summary>
    /// On a machine with no internet profile the statement prints NONE, which the switch below maps
    /// to null.
    /// </summary>
    private const string CostScript =
        "$null = [Windows.Networking.Connectivity.NetworkInformation, Windows.Networking.Connectivity, ContentType=WindowsRuntime]\r\n"
        + "$profile = [Windows.Networking.Connectivity.NetworkInformation]::GetInternetConnectionProfile()\r\n"
        + "if ($profile -eq $null) { Write-Output 'NONE' } else { Write-Output ([string]$profile.GetConnectionCost().NetworkCostType) }";

    /// <summary>
    /// Whether the active internet connection is metered, or <see langword="null"/> when there is no internet connection,
    /// the statement fails, or the cost category is not one of the known ones.
    /// </summary>
    /// <remarks>
    /// The answer is the last line the statement prints. <c>Unrestricted</c> is not metered, <c>Fixed</c> and
    /// <c>Variable</c> are; anything else leaves the answer unknown.
    /// </remarks>
    public static bool? IsMetered()
    {
        (bool ok, string output) = Shell.RunPowerShell(CostScript, TimeSpan.FromSeconds(20));
        if (!ok)
        {
            return null;
        }

        // Only the last printed line counts, so anything the statement writes earlier is ignored;
        // with empty output LastOrDefault gives an empty string, which falls through to null.
        string? cost = output.Trim().Split('\n').LastOrDefault()?.Trim();

        return cost switch
        {
            "Unrestricted" => false,
            "Fixed" or "Variable" => true,
            _ => null,
        };
    }
}

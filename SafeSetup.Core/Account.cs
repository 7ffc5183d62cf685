namespace SafeSetup.Core;

/// <summary>
/// One person's account on this PC. A class rather than a record: Inventory.Gather fills in what
/// it learns about the account after making it.
/// </summary>
public sealed class Account
{
    public required string Name { get; init; }
    public required string Sid { get; init; }
    /// <summary>The last part of the SID, which names the built-in accounts whatever they are called.</summary>
    public int Rid { get; init; }
    public string? FullName { get; init; }
    public bool IsDisabled { get; init; }
    public bool PasswordNotRequired { get; init; }
    public bool IsAdministrator { get; init; }

    /// <summary>The profile folder; null when the account has never signed in.</summary>
    public string? ProfilePath { get; set; }
    /// <summary>The Microsoft account address Windows has cached for it, when one is known.</summary>
    public string? MicrosoftAccount { get; set; }
    /// <summary>True when the identity cache exists but could not be read from here.</summary>
    public bool IdentityLookupDenied { get; set; }
    public bool HiveLoaded { get; set; }
    /// <summary>The account's key under HKEY_USERS while its hive is loaded, else null.</summary>
    public string? HiveRoot { get; set; }
    public bool IsFamilyManaged { get; set; }
    public AccountKind Kind { get; set; }

    /// <summary>Windows' own local accounts: Administrator, Guest, DefaultAccount and WDAGUtilityAccount.</summary>
    public bool IsBuiltIn => Rid is 500 or 501 or 503 or 504;

    public bool IsMicrosoftAccount => Kind == AccountKind.MicrosoftAccount;

    public override string ToString() => Name;
}

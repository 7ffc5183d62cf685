using System.Security.AccessControl;
using System.Security.Principal;

namespace SafeSetup.Core.Remote;

/// <summary>
/// The administrators' key file, administrators_authorized_keys. sshd ignores it unless only
/// Administrators and SYSTEM can write it.
/// </summary>
public sealed class AdministratorKeys
{
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string SystemSid = "S-1-5-18";

    /// <summary>Rights that let a holder change the file or its permissions.</summary>
    private const FileSystemRights WriteRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.WriteExtendedAttributes | FileSystemRights.WriteAttributes | FileSystemRights.Delete
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;

    public bool Exists { get; private init; }
    public bool Readable { get; private init; }
    public IReadOnlyList<PublicKey> Keys { get; private init; } = [];
    /// <summary>True when only Administrators and SYSTEM can write the file; null when that cannot be read.</summary>
    public bool? AclSecure { get; private init; }
    public string AclDetail { get; private init; } = "";

    /// <summary>The key file as it is now.</summary>
    public static AdministratorKeys Read()
    {
        var path = SshdConfig.AdministratorsKeysPath;
        if (!File.Exists(path)) return new AdministratorKeys();
        var (secure, detail) = InspectAcl(path);
        try
        {
            return new AdministratorKeys
            {
                Exists = true, Readable = true, Keys = PublicKey.ParseFile(File.ReadAllLines(path)),
                AclSecure = secure, AclDetail = detail,
            };
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new AdministratorKeys { Exists = true, AclSecure = secure, AclDetail = detail };
        }
    }

    /// <summary>The account's name where Windows can say it, else its SID.</summary>
    private static string Name(string? sid) => sid is null ? "nobody" : Inventory.ResolveName(sid) ?? sid;

    /// <summary>Whether only Administrators and SYSTEM own and can write the file, as sshd requires.</summary>
    public static (bool? Secure, string Detail) InspectAcl(string path)
    {
        try
        {
            var security = new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
            var owner = security.GetOwner(typeof(SecurityIdentifier))?.Value;
            if (owner is not (AdministratorsSid or SystemSid))
                return (false, $"owned by {Name(owner)} rather than Administrators");
            var writers = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<FileSystemAccessRule>()
                .Where(r => r.AccessControlType == AccessControlType.Allow && (r.FileSystemRights & WriteRights) != 0)
                .Select(r => r.IdentityReference.Value)
                .Where(sid => sid is not (AdministratorsSid or SystemSid))
                .Distinct()
                .ToList();
            return writers.Count == 0
                ? (true, "writable only by Administrators and SYSTEM")
                : (false, "writable by " + string.Join(", ", writers.Select(Name)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
                                      or PlatformNotSupportedException)
        {
            return (null, "its permissions could not be read: " + e.Message);
        }
    }
}

using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SafeSetup.Core.Native;

/// <summary>
/// The local account pieces of <c>netapi32.dll</c> that the baseline needs.
/// </summary>
/// <remarks>
/// <para>
/// <c>NetUserEnum</c> at level 20 (<c>USER_INFO_20</c>) carries the disabled and the password-not-required flags, and the
/// full name, for every normal local account.
/// </para>
/// <para>
/// <c>NetLocalGroupGetMembers</c> lists the direct members of the local Administrators group, domain accounts and groups
/// included, by SID.
/// </para>
/// </remarks>
internal static class NetApi
{
    /// <summary>
    /// Zero is NERR_Success; ERROR_MORE_DATA (234) means this page was filled and more entries
    /// remain, so the loop calls again with the updated resume handle.
    /// </summary>
    private const int NerrSuccess = 0;
    private const int ErrorMoreData = 234;
    /// <summary>
    /// MAX_PREFERRED_LENGTH: -1 lets the API allocate a buffer large enough for all entries, so
    /// paging usually ends after one call.
    /// </summary>
    private const int MaxPreferredLength = -1;
    private const int FilterNormalAccount = 2;
    private const uint UfAccountDisable = 0x00000002;
    private const uint UfPasswdNotreqd = 0x00000020;

    /// <summary>The per-account state: the two account flags and the full name.</summary>
    public sealed record LocalUser(string Name, string? FullName, bool Disabled, bool PasswordNotRequired);

    /// <summary>
    /// Field order and widths must match USER_INFO_20 exactly, because entries are read at fixed
    /// strides of Marshal.SizeOf of this struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct UserInfo20
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Name;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? FullName;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string? Comment;

        public uint Flags;

        public uint UserId;
    }

    /// <summary>
    /// Must match LOCALGROUP_MEMBERS_INFO_2 in order and width; the SID is left as a raw pointer
    /// into the API buffer and is copied out before the buffer is freed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct LocalGroupMembersInfo2
    {
        public nint Sid;

        public int SidUsage;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string DomainAndName;
    }

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(
        string? serverName,
        int level,
        int filter,
        out nint bufPtr,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        ref int resumeHandle);

    [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
    private static extern int NetLocalGroupGetMembers(
        string? serverName,
        string localGroupName,
        int level,
        out nint bufPtr,
        int prefMaxLen,
        out int entriesRead,
        out int totalEntries,
        ref int resumeHandle);

    [DllImport("netapi32.dll")]
    private static extern int NetApiBufferFree(nint buffer);

    /// <summary>Reads USER_INFO_20 for every normal local account, paging through <c>ERROR_MORE_DATA</c>.</summary>
    /// <remarks>
    /// Filtered to normal accounts: machine accounts and inter-domain trust accounts are not local users. Disabled
    /// accounts are kept and carry the flag.
    /// </remarks>
    public static List<LocalUser> LocalUsers()
    {
        List<LocalUser> users = new List<LocalUser>();
        int resume = 0;
        int status;
        do
        {
            status = NetUserEnum(null, 20, FilterNormalAccount, out nint buffer, MaxPreferredLength,
                out int read, out _, ref resume);
            // A failed page returns whatever earlier pages collected, so a failure can yield a
            // partial or empty list rather than an exception.
            if (status != NerrSuccess && status != ErrorMoreData)
            {
                return users;
            }

            try
            {
                // Entries are contiguous, so entry i starts at buffer + i * size; with a 24-byte
                // struct, entry 3 starts at offset 72.
                int size = Marshal.SizeOf<UserInfo20>();
                for (int i = 0; i < read; i++)
                {
                    UserInfo20 info = Marshal.PtrToStructure<UserInfo20>(buffer + (i * size));
                    // PtrToStructure copies the strings into managed memory, which is why the
                    // buffer can be freed right after this loop.
                    users.Add(new LocalUser(
                        info.Name,
                        string.IsNullOrWhiteSpace(info.FullName) ? null : info.FullName,
                        (info.Flags & UfAccountDisable) != 0,
                        (info.Flags & UfPasswdNotreqd) != 0));
                }
            }
            finally
            {
                // Freed on every page, including one that returns ERROR_MORE_DATA, because each
                // call allocates a fresh buffer.
                NetApiBufferFree(buffer);
            }
        }
        while (status == ErrorMoreData);
        return users;
    }

    /// <summary>The SIDs of the direct members of the local Administrators group.</summary>
    /// <remarks>
    /// Level 2 (<c>LOCALGROUP_MEMBERS_INFO_2</c>) carries the SID. The group is resolved through the well-known builtin
    /// SID rather than the name "Administrators", so a renamed group is still found.
    /// </remarks>
    public static HashSet<string> AdministratorSids()
    {
        // SID strings are compared without regard to case, so the same SID written in different
        // letter case is stored once.
        HashSet<string> sids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /* The group name through the OS's own SID-to-name translation, so a renamed or localised group still
         * resolves; the English name is the fallback. */
        string groupName;
        try
        {
            // Translate can throw when the name cannot be mapped; the catch below then falls back
            // to the English name.
            NTAccount account = (NTAccount)new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                .Translate(typeof(NTAccount));
            int slash = account.Value.IndexOf('\\');
            // The translated form is "DOMAIN\Name", and NetLocalGroupGetMembers takes only the
            // part after the slash, for example "BUILTIN\Administrators" gives "Administrators".
            groupName = slash < 0 ? account.Value : account.Value[(slash + 1)..];
        }
        catch (Exception e) when (e is IdentityNotMappedException or SystemException)
        {
            groupName = "Administrators";
        }

        int resume = 0;
        int status;
        do
        {
            status = NetLocalGroupGetMembers(null, groupName, 2, out nint buffer, MaxPreferredLength,
                out int read, out _, ref resume);
            if (status != NerrSuccess && status != ErrorMoreData)
            {
                return sids;
            }

            try
            {
                int size = Marshal.SizeOf<LocalGroupMembersInfo2>();
                for (int i = 0; i < read; i++)
                {
                    LocalGroupMembersInfo2 member = Marshal.PtrToStructure<LocalGroupMembersInfo2>(buffer + (i * size));
                    // A null SID pointer cannot be turned into a SecurityIdentifier, so the member
                    // is skipped.
                    if (member.Sid == 0)
                    {
                        continue;
                    }

                    try
                    {
                        // The SecurityIdentifier constructor reads the SID from the native buffer,
                        // so it has to run before NetApiBufferFree in the finally block.
                        sids.Add(new SecurityIdentifier(member.Sid).Value);
                    }
                    catch (ArgumentException)
                    {
                        // A malformed SID pointer is skipped rather than aborting the whole enumeration.
                    }
                }
            }
            finally
            {
                NetApiBufferFree(buffer);
            }
        }
        while (status == ErrorMoreData);
        return sids;
    }
}

/*
 * Turns a SID string into the name and domain LSA gives it. The SID is converted to binary and
 * copied into unmanaged memory, a local policy handle is opened for name lookups, and
 * LsaLookupSids2 translates that one SID. Its name array and domain list are allocated by LSA and
 * released in the finally block, together with the handle and the SID copy, so the early null
 * returns free them too. IsMicrosoftAccount then judges a result by its domain alone.
 */
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace SafeSetup.Core.Native;

/// <summary>
/// Asks the Local Security Authority what a SID is called, preferring the Internet name, which
/// is how Windows tells a Microsoft account apart: its domain is "MicrosoftAccount".
/// </summary>
internal static class LsaLookup
{
    private const uint PolicyLookupNames = 0x00000800;
    private const uint PreferInternetNames = 0x40000000;

    /// <summary>The account's name and domain as LSA gives them.</summary>
    public sealed record Result(string Domain, string Name);

    /// <summary>
    /// These sequential layouts mirror the native LSA structures field for field; reordering or
    /// retyping a field would misread the buffers LSA returns.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LsaUnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;

        /// <summary>
        /// Length is counted in bytes, so it is halved to get UTF-16 characters, and exactly that
        /// many are read; for example, Length 12 reads 6 characters.
        /// </summary>
        public override string ToString() => Buffer == 0 ? "" : Marshal.PtrToStringUni(Buffer, Length / 2);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaObjectAttributes
    {
        public int Length;
        public nint RootDirectory, ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor, SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaTranslatedName
    {
        public int Use;
        public LsaUnicodeString Name;
        public int DomainIndex;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaReferencedDomainList
    {
        public uint Entries;
        public nint Domains;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LsaTrustInformation
    {
        public LsaUnicodeString Name;
        public nint Sid;
    }

    [DllImport("advapi32.dll")]
    private static extern uint LsaOpenPolicy(nint system, ref LsaObjectAttributes attributes, uint access, out nint policy);

    [DllImport("advapi32.dll")]
    private static extern uint LsaLookupSids2(nint policy, uint options, uint count, nint[] sids, out nint domains, out nint names);

    [DllImport("advapi32.dll")]
    private static extern uint LsaFreeMemory(nint buffer);

    [DllImport("advapi32.dll")]
    private static extern uint LsaClose(nint policy);

    /// <summary>The name LSA gives the SID, or null when the lookup fails.</summary>
    public static Result? Query(string sid)
    {
        // Every pointer starts at zero, so the finally block frees only what was actually
        // obtained.
        nint policy = 0, domains = 0, names = 0, binary = 0;
        try
        {
            // A malformed SID string throws ArgumentException here, which the catch turns into
            // null.
            var identifier = new SecurityIdentifier(sid);
            var bytes = new byte[identifier.BinaryLength];
            identifier.GetBinaryForm(bytes, 0);
            binary = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, binary, bytes.Length);

            // Only Length is set and the other fields stay zero; a system argument of 0 opens the
            // local machine's policy.
            var attributes = new LsaObjectAttributes { Length = Marshal.SizeOf<LsaObjectAttributes>() };
            if (LsaOpenPolicy(0, ref attributes, PolicyLookupNames, out policy) != 0) return null;
            // Partial results (STATUS_SOME_NOT_MAPPED) still fill the buffers; a name of use 8 (unknown) is not a result.
            var status = LsaLookupSids2(policy, PreferInternetNames, 1, [binary], out domains, out names);
            if (names == 0 || (status != 0 && status != 0x00000107)) return null;

            var name = Marshal.PtrToStructure<LsaTranslatedName>(names);
            if (name.Use == 8 || name.DomainIndex < 0 || domains == 0) return null;
            var list = Marshal.PtrToStructure<LsaReferencedDomainList>(domains);
            // DomainIndex must fall inside the list. With one entry, only index 0 passes.
            if (name.DomainIndex >= list.Entries) return null;
            // The entry's address is the array base plus the index times the structure size, so
            // index 1 lands one whole entry past the base.
            var domain = Marshal.PtrToStructure<LsaTrustInformation>(
                list.Domains + name.DomainIndex * Marshal.SizeOf<LsaTrustInformation>());
            return new Result(domain.Name.ToString(), name.Name.ToString());
        }
        catch (Exception e) when (e is ArgumentException or DllNotFoundException or EntryPointNotFoundException
                                      or PlatformNotSupportedException)
        {
            return null;
        }
        finally
        {
            // LSA's buffers go back through LsaFreeMemory and the handle through LsaClose, while
            // the SID copy is released with FreeHGlobal to match AllocHGlobal.
            if (names != 0) LsaFreeMemory(names);
            if (domains != 0) LsaFreeMemory(domains);
            if (policy != 0) LsaClose(policy);
            if (binary != 0) Marshal.FreeHGlobal(binary);
        }
    }

    /// <summary>A failed lookup reads as not a Microsoft account.</summary>
    public static bool IsMicrosoftAccount(Result? result) =>
        result?.Domain.Equals("MicrosoftAccount", StringComparison.OrdinalIgnoreCase) == true;
}

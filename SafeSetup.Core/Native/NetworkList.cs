using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace SafeSetup.Core.Native;

/// <summary>
/// The Network List Manager.
/// </summary>
/// <remarks>
/// <para>
/// The Network List Manager's <c>INetwork</c> gives the category of every connected network.
/// </para>
/// <para>
/// The COM interfaces are hand-declared: <c>INetworkListManager</c> <c>DCB00000</c>, <c>IEnumNetworks</c>
/// <c>DCB00003</c> and <c>INetwork</c> <c>DCB00002</c>, all dual, with their methods in the interfaces' own order.
/// </para>
/// </remarks>
internal static partial class NetworkList
{
    /// <summary>NLM_ENUM_NETWORK_CONNECTED: <c>GetNetworks</c> with this flag yields the networks the machine is connected to now.</summary>
    private const uint EnumConnected = 0x1;

    /// <summary>
    /// The category of a connected network; the numeric values are <c>NLM_NETWORK_CATEGORY</c>'s.
    /// </summary>
    public enum Category
    {
        /// <summary>
        /// These values must stay equal to NLM_NETWORK_CATEGORY, because GetCategory's raw integer
        /// is cast straight to this enum.
        /// </summary>
        Public = 0,
        Private = 1,
        Domain = 2,
    }

    /// <summary>One entry of the connected-networks list.</summary>
    public sealed record ConnectedNetwork(string Name, Category Category);

    /// <summary>
    /// Only GetNetworks is declared, so it must remain the first method after the IDispatch slots;
    /// adding members out of order would call the wrong vtable entry.
    /// </summary>
    [ComImport, Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetworkListManager
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumNetworks GetNetworks(uint flags);
    }

    [ComImport, Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface IEnumNetworks
    {
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetNewEnum();

        /// <summary>
        /// PreserveSig keeps S_FALSE (1) at the end of the list from being treated as an error, and
        /// the loop stops on any value that is not zero.
        /// </summary>
        [PreserveSig]
        int Next(uint count, [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 0), Out] INetwork[] networks, out uint fetched);

        void Skip(uint count);

        void Reset();

        [return: MarshalAs(UnmanagedType.Interface)]
        IEnumNetworks Clone();
    }

    /// <summary>
    /// Every method is declared, up to GetCategory, so that the vtable slots line up; removing or
    /// reordering one would shift the slots of all later methods.
    /// </summary>
    [ComImport, Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B"), InterfaceType(ComInterfaceType.InterfaceIsDual)]
    private interface INetwork
    {
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();

        void SetName([MarshalAs(UnmanagedType.BStr)] string name);

        [return: MarshalAs(UnmanagedType.BStr)]
        string GetDescription();

        void SetDescription([MarshalAs(UnmanagedType.BStr)] string description);

        Guid GetNetworkId();

        int GetDomainType();

        [return: MarshalAs(UnmanagedType.IUnknown)]
        object GetNetworkConnections();

        void GetTimeCreatedAndConnected(out uint createdLow, out uint createdHigh, out uint connectedLow, out uint connectedHigh);

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetIsConnectedToInternet();

        [return: MarshalAs(UnmanagedType.VariantBool)]
        bool GetIsConnected();

        int GetConnectivity();

        int GetCategory();

        void SetCategory(int category);
    }

    /// <summary>The Network List Manager's COM class.</summary>
    [ComImport, Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    private class NetworkListManagerClass
    {
    }

    /// <summary>
    /// The connected networks and their categories, with <see cref="Category.Public"/> for an unrecognised one.
    /// </summary>
    /// <remarks>
    /// An empty list is the answer on a machine not connected to any network, and also what an unavailable COM
    /// activation yields.
    /// </remarks>
    public static List<ConnectedNetwork> Connected()
    {
        List<ConnectedNetwork> networks = new List<ConnectedNetwork>();
        try
        {
            // A COM activation failure is caught below and leaves the list empty.
            INetworkListManager manager = (INetworkListManager)new NetworkListManagerClass();
            IEnumNetworks enumerator = manager.GetNetworks(EnumConnected);
            // A single-element array is reused, so networks are fetched and released one at a
            // time.
            INetwork[] slot = new INetwork[1];
            while (enumerator.Next(1, slot, out uint fetched) == 0 && fetched == 1)
            {
                INetwork network = slot[0];
                int category = network.GetCategory();
                networks.Add(new ConnectedNetwork(
                    network.GetName(),
                    Enum.IsDefined(typeof(Category), category) ? (Category)category : Category.Public));
                // Releases each network on the spot instead of waiting for finalisation; if an
                // exception is thrown earlier, the release is skipped.
                Marshal.ReleaseComObject(network);
            }

            Marshal.ReleaseComObject(enumerator);
            Marshal.ReleaseComObject(manager);
        }
        catch (Exception ex) when (ex is COMException or InvalidCastException or NotSupportedException or NotImplementedException)
        {
            /* The service is stopped, or the manager is unavailable or answers a call with E_NOTIMPL; the empty list is this path's answer. */
        }

        return networks;
    }
}

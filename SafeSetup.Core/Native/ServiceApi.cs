using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SafeSetup.Core.Native;

/// <summary>
/// The Service Control Manager, read-only.
/// </summary>
/// <remarks>
/// Declared raw rather than against <c>System.ServiceProcess.ServiceController</c>: one manager handle, one service
/// handle and one status query per name.
/// </remarks>
public static class ServiceApi
{
    /// <summary>SC_MANAGER_CONNECT, the least access that still permits <c>OpenService</c>.</summary>
    private const uint ScManagerConnect = 0x0001;
    /// <summary>SERVICE_QUERY_STATUS, the least access that still permits <c>QueryServiceStatus</c>.</summary>
    private const uint ServiceQueryStatus = 0x0004;
    /// <summary><c>ERROR_SERVICE_DOES_NOT_EXIST</c>: the name is not registered.</summary>
    private const int ErrorServiceDoesNotExist = 1060;

    /// <summary>The <c>SERVICE_STATUS.dwCurrentState</c> values, plus two of this layer's own.</summary>
    /// <remarks>
    /// <c>NotInstalled</c> and <c>Unknown</c> are not SCM states: the first is <c>ERROR_SERVICE_DOES_NOT_EXIST</c>; the
    /// second covers every other failure and any unrecognised state, so a denied handle is not mistaken for an
    /// unregistered service.
    /// </remarks>
    public enum State
    {
        /// <summary>
        /// The declared order matters: Stopped through Paused are numbered 1 to 7, but the mapping
        /// below is explicit, so the enum values do not have to equal the SCM codes.
        /// </summary>
        NotInstalled,
        Stopped,
        StartPending,
        StopPending,
        Running,
        ContinuePending,
        PausePending,
        Paused,
        Unknown,
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenSCManagerW(string? machineName, string? databaseName, uint access);

    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint OpenServiceW(nint scManager, string serviceName, uint access);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool QueryServiceStatus(nint service, out ServiceStatus status);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>The service's current SCM state, or <see cref="State.NotInstalled"/>/<see cref="State.Unknown"/> where no state exists.</summary>
    public static State Query(string serviceName)
    {
        nint manager = nint.Zero;
        nint service = nint.Zero;
        try
        {
            manager = OpenSCManagerW(null, null, ScManagerConnect);
            if (manager == nint.Zero)
            {
                return State.Unknown;
            }

            service = OpenServiceW(manager, serviceName, ServiceQueryStatus);
            if (service == nint.Zero)
            {
                // GetLastWin32Error must be read immediately after OpenServiceW, before any other
                // P/Invoke call overwrites the last error.
                return Marshal.GetLastWin32Error() == ErrorServiceDoesNotExist ? State.NotInstalled : State.Unknown;
            }

            if (!QueryServiceStatus(service, out ServiceStatus status))
            {
                return State.Unknown;
            }

            // The codes are the SERVICE_STATUS dwCurrentState values 1 to 7; anything else maps to
            // Unknown.
            return status.CurrentState switch
            {
                0x00000001 => State.Stopped,
                0x00000002 => State.StartPending,
                0x00000003 => State.StopPending,
                0x00000004 => State.Running,
                0x00000005 => State.ContinuePending,
                0x00000006 => State.PausePending,
                0x00000007 => State.Paused,
                _ => State.Unknown,
            };
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            /* A missing advapi32 entry point answers Unknown, the same answer a denied handle gives. */
            return State.Unknown;
        }
        finally
        {
            // Handles are closed in the reverse order they were opened, and only those that were
            // actually opened, whichever path returned.
            if (service != nint.Zero)
            {
                CloseServiceHandle(service);
            }

            if (manager != nint.Zero)
            {
                CloseServiceHandle(manager);
            }
        }
    }

    /// <summary>The service's configured start type.</summary>
    /// <remarks>
    /// The numeric values are those of the <c>Start</c> value under the service's registry key; <c>Unknown</c> covers
    /// a missing value and any other number.
    /// </remarks>
    public enum StartType
    {
        Unknown = -1,
        Automatic = 2,
        Manual = 3,
        Disabled = 4,
    }

    /// <summary>The service's configured start type, read from the <c>Start</c> value under its registry key.</summary>
    public static StartType ConfiguredStart(string serviceName)
    {
        // A missing key or value, or a value that is not a DWORD, falls to Unknown, like Boot (0)
        // and System (1), which are not listed here.
        int? start = Reg.Dword(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + serviceName, "Start");
        return start switch
        {
            2 => StartType.Automatic,
            3 => StartType.Manual,
            4 => StartType.Disabled,
            _ => StartType.Unknown,
        };
    }
}

/*
 * Wraps Windows Service Control Manager calls made through Advapi32 to query, create, start, stop,
 * delete and list services. Each public method opens its own manager handle with only the access
 * it needs, then a service handle. Both handles are disposed by `using` when the method returns,
 * so no state is shared between calls. Each failure becomes a Win32Exception holding the last
 * P/Invoke error, which is read before any further call can replace it. Query returns null for a
 * missing service, and Stop and Delete return quietly, so callers can repeat them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Native;
using GalbeRa.Backup.Modules.Vpn.WireGuard.Tunnels;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Services;

public sealed class ScmServiceControlManager : IServiceControlManager
{
    public ServiceStatusInfo? Query(string serviceName)
    {
        using var manager = OpenManager(Advapi32.ScManagerConnect);
        using var service = Advapi32.OpenService(manager, serviceName, Advapi32.ServiceQueryStatus);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            // Only the does-not-exist error yields null; any other open failure throws.
            return error == Advapi32.ErrorServiceDoesNotExist ? null : throw new Win32Exception(error);
        }

        if (!Advapi32.QueryServiceStatusEx(
            service,
            0,
            out var status,
            (uint)Marshal.SizeOf<Advapi32.ServiceStatusProcess>(),
            out _)) throw new Win32Exception(Marshal.GetLastPInvokeError());
        uint current = status.CurrentState;
        // Any state value not listed is reported as Starting.
        var state = current switch
        {
            Advapi32.ServiceRunning => TunnelState.Running,
            Advapi32.ServiceStartPending => TunnelState.Starting,
            Advapi32.ServiceStopPending => TunnelState.Stopping,
            Advapi32.ServiceStopped => TunnelState.Stopped,
            _ => TunnelState.Starting,
        };
        // A Win32ExitCode of 1066 makes ExitCode come from ServiceSpecificExitCode, and the
        // ServiceSpecific flag records which field was used.
        bool special = status.Win32ExitCode == 1066;
        // The unchecked cast keeps the bit pattern, so 0xFFFFFFFF becomes -1 rather than
        // overflowing.
        int exit = unchecked((int)(special ? status.ServiceSpecificExitCode : status.Win32ExitCode));
        // The checked cast throws OverflowException if ProcessId exceeds int.MaxValue.
        return new ServiceStatusInfo(state, exit, checked((int)status.ProcessId), special);
    }

    public unsafe void Create(TunnelServiceSpec spec)
    {
        ArgumentNullException.ThrowIfNull(spec);
        using var manager = OpenManager(Advapi32.ScManagerConnect | Advapi32.ScManagerCreateService);
        // Builds a null-separated multi-string: ["A","B"] becomes "A\0B\0" and an empty list gives
        // "\0".
        string dependencies = string.Join('\0', spec.Dependencies) + '\0';
        // Requests full access on the new handle so the same handle can later set the SID type and
        // delete the service.
        using var service = Advapi32.CreateService(
            manager,
            spec.ServiceName,
            spec.DisplayName,
            Advapi32.ServiceAllAccess,
            Advapi32.ServiceWin32OwnProcess,
            Advapi32.ServiceDemandStart,
            Advapi32.ServiceErrorNormal,
            spec.BinaryPath,
            null,
            0,
            dependencies,
            null,
            null);
        if (service.IsInvalid) throw new Win32Exception(Marshal.GetLastPInvokeError());
        var sidInfo = new Advapi32.ServiceSidInfo
        {
            ServiceSidType = Advapi32.ServiceSidTypeUnrestricted,
        };
        // If setting the unrestricted SID type fails, the service just created is deleted so it is
        // not left half-configured. The error is captured first because DeleteService would
        // overwrite it.
        if (!Advapi32.ChangeServiceConfig2(service, Advapi32.ServiceConfigServiceSidInfo, &sidInfo))
        {
            int error = Marshal.GetLastPInvokeError();
            _ = Advapi32.DeleteService(service);
            throw new Win32Exception(error);
        }
    }

    public void StartService(string serviceName)
    {
        using var manager = OpenManager(Advapi32.ScManagerConnect);
        using var service = OpenOrThrow(manager, serviceName, Advapi32.ServiceStart);
        if (!Advapi32.StartService(service, 0, 0))
        {
            int error = Marshal.GetLastPInvokeError();
            // Error 1056 from StartService is not treated as a failure; every other error throws.
            if (error != 1056) throw new Win32Exception(error);
        }
    }

    public void StopService(string serviceName)
    {
        using var manager = OpenManager(Advapi32.ScManagerConnect);
        using var service = Advapi32.OpenService(
            manager,
            serviceName,
            Advapi32.ServiceStop);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == Advapi32.ErrorServiceDoesNotExist) return;
            throw new Win32Exception(error);
        }
        // Sends control code 1; error 1062 is swallowed, as is a missing service above.
        if (!Advapi32.ControlService(service, 1, out _))
        {
            int error = Marshal.GetLastPInvokeError();
            if (error != 1062) throw new Win32Exception(error);
        }
    }

    public void DeleteService(string serviceName)
    {
        using var manager = OpenManager(Advapi32.ScManagerConnect);
        using var service = Advapi32.OpenService(manager, serviceName, Advapi32.Delete);
        if (service.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            if (error == Advapi32.ErrorServiceDoesNotExist) return;
            throw new Win32Exception(error);
        }
        if (!Advapi32.DeleteService(service))
        {
            int error = Marshal.GetLastPInvokeError();
            // Error 1072 is swallowed, so a repeated delete does not throw.
            if (error != 1072) throw new Win32Exception(error);
        }
    }

    /// <summary>
    /// Pages through every Win32 service in any state and keeps names that start with the prefix,
    /// ignoring case; a null or empty prefix throws.
    /// </summary>
    public unsafe IReadOnlyList<string> ListServiceNames(string prefix)
    {
        ArgumentException.ThrowIfNullOrEmpty(prefix);
        using var manager = OpenManager(Advapi32.ScManagerConnect | Advapi32.ScManagerEnumerateService);
        var result = new List<string>();
        uint resume = 0;
        byte[] buffer = new byte[64 * 1024];
        while (true)
        {
            bool ok;
            int error;
            uint needed, returned;
            // Entries are read inside the fixed block because their name pointers refer into this
            // same buffer.
            fixed (byte* pointer = buffer)
            {
                ok = Advapi32.EnumServicesStatusEx(
                    manager,
                    0,
                    Advapi32.ServiceWin32,
                    Advapi32.ServiceStateAll,
                    pointer,
                    (uint)buffer.Length,
                    out needed,
                    out returned,
                    ref resume,
                    null);
                error = ok ? 0 : Marshal.GetLastPInvokeError();
                // Error 234 is handled as a partial page: the returned entries are still read, and
                // `resume` carries the position into the next call.
                if (!ok && error != 234) throw new Win32Exception(error);
                var services = (Advapi32.EnumServiceStatusProcess*)pointer;
                for (int i = 0; i < returned; i++)
                {
                    string? name = Marshal.PtrToStringUni(services[i].ServiceName);
                    if (name != null && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        result.Add(name);
                }
            }
            // Success means the last page has been read.
            if (ok) return result;
            // The buffer grows only when no entry fit. For example, 64 KiB with needed = 100000
            // grows to 131072 bytes.
            if (returned == 0) buffer = new byte[Math.Max(needed, (uint)buffer.Length * 2)];
        }
    }

    /// <summary>
    /// The invalid handle is disposed before throwing, so callers only ever receive a valid handle.
    /// </summary>
    private static Advapi32.ServiceHandle OpenManager(uint access)
    {
        var handle = Advapi32.OpenSCManager(null, null, access);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        return handle;
    }

    /// <summary>
    /// Unlike the inline OpenService calls in Stop and Delete, this helper throws even when the
    /// service does not exist.
    /// </summary>
    private static Advapi32.ServiceHandle OpenOrThrow(Advapi32.ServiceHandle manager, string serviceName, uint access)
    {
        var handle = Advapi32.OpenService(manager, serviceName, access);
        if (handle.IsInvalid)
        {
            int error = Marshal.GetLastPInvokeError();
            handle.Dispose();
            throw new Win32Exception(error);
        }
        return handle;
    }
}

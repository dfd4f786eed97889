using System.Runtime.InteropServices;

namespace GalbeRa.Backup.Modules.Vpn.WireGuard.Native;

/// <summary>advapi32.dll: the service control manager calls of the tunnel services.</summary>
internal static unsafe partial class Advapi32
{
    internal const uint ScManagerConnect = 0x1;
    internal const uint ScManagerCreateService = 0x2;
    internal const uint ScManagerEnumerateService = 0x4;
    internal const uint ServiceQueryStatus = 0x4;
    internal const uint ServiceStart = 0x10;
    internal const uint ServiceStop = 0x20;
    internal const uint Delete = 0x10000;
    internal const uint ServiceAllAccess = 0xF01FF;
    internal const uint ServiceWin32OwnProcess = 0x10;
    internal const uint ServiceWin32 = 0x30;
    internal const uint ServiceStateAll = 0x3;
    internal const uint ServiceDemandStart = 0x3;
    internal const uint ServiceErrorNormal = 0x1;
    internal const uint ServiceConfigServiceSidInfo = 5;
    internal const uint ServiceSidTypeUnrestricted = 1;
    internal const uint ServiceStopped = 1;
    internal const uint ServiceStartPending = 2;
    internal const uint ServiceStopPending = 3;
    internal const uint ServiceRunning = 4;
    internal const int ErrorServiceDoesNotExist = 1060;

    /// <summary>A handle of the manager or of a service, closed with CloseServiceHandle.</summary>
    internal sealed partial class ServiceHandle : SafeHandle
    {
        public ServiceHandle() : base(0, ownsHandle: true)
        {
        }

        public override bool IsInvalid => handle == 0;

        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    /// <summary>SERVICE_STATUS_PROCESS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatusProcess
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>SERVICE_STATUS.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceStatus
    {
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
    }

    /// <summary>SERVICE_SID_INFO.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct ServiceSidInfo
    {
        public uint ServiceSidType;
    }

    /// <summary>ENUM_SERVICE_STATUS_PROCESSW; the names point into the same buffer.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct EnumServiceStatusProcess
    {
        public nint ServiceName;
        public nint DisplayName;
        public ServiceStatusProcess Status;
    }

    [LibraryImport("advapi32.dll", EntryPoint = "OpenSCManagerW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial ServiceHandle OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    [LibraryImport("advapi32.dll", EntryPoint = "OpenServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial ServiceHandle OpenService(ServiceHandle manager, string serviceName, uint desiredAccess);

    /// <summary><paramref name="dependencies"/> is a list of names each ended by a NUL, the last one doubled.</summary>
    [LibraryImport("advapi32.dll", EntryPoint = "CreateServiceW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    internal static partial ServiceHandle CreateService(ServiceHandle manager, string serviceName, string displayName,
        uint desiredAccess, uint serviceType, uint startType, uint errorControl, string binaryPathName,
        string? loadOrderGroup, nint tagId, string? dependencies, string? serviceStartName, string? password);

    [LibraryImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool ChangeServiceConfig2(ServiceHandle service, uint infoLevel, ServiceSidInfo* info);

    [LibraryImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool StartService(ServiceHandle service, uint argumentCount, nint arguments);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool ControlService(ServiceHandle service, uint control, out ServiceStatus status);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool DeleteService(ServiceHandle service);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool QueryServiceStatusEx(ServiceHandle service, uint infoLevel,
        out ServiceStatusProcess status, uint bufferSize, out uint bytesNeeded);

    [LibraryImport("advapi32.dll", EntryPoint = "EnumServicesStatusExW", SetLastError = true, StringMarshalling = StringMarshalling.Utf16)]
    [return: MarshalAs(UnmanagedType.Bool)]
    internal static partial bool EnumServicesStatusEx(ServiceHandle manager, uint infoLevel, uint serviceType,
        uint serviceState, byte* services, uint bufferSize, out uint bytesNeeded, out uint servicesReturned,
        ref uint resumeHandle, string? groupName);

    [LibraryImport("advapi32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool CloseServiceHandle(nint handle);
}

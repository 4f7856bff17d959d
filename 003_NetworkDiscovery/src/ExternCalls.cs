using System;
using System.Runtime.InteropServices;

namespace NetworkDiscovery
{
    /// <summary>
    /// The Win32 calls of the program. kernel32 is named without ".dll" so that Mono looks for
    /// libkernel32.so beside the executable instead of its own internal kernel32 map.
    /// </summary>
    internal class ExternCalls
    {
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr LoadLibrary(string a_szFileName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr GetProcAddress(IntPtr a_hModule, string a_szProcName);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool FreeLibrary(IntPtr a_hModule);

        /// <summary>
        /// On failure CreateNamedPipe returns INVALID_HANDLE_VALUE, which is -1, not IntPtr.Zero.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern IntPtr CreateNamedPipe(string a_szName, uint a_uiOpenMode, uint a_uiPipeMode, uint a_uiMaxInstances,
            uint a_uiOutBufferSize, uint a_uiInBufferSize, uint a_uiDefaultTimeOut, IntPtr a_pSecurityAttributes);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool ConnectNamedPipe(IntPtr a_hNamedPipe, IntPtr a_pOverlapped);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool DisconnectNamedPipe(IntPtr a_hNamedPipe);

        /// <summary>
        /// Any pointer passed as IntPtr.Zero is skipped, so the pipe can be polled for waiting data
        /// without reading it.
        /// </summary>
        [DllImport("kernel32", SetLastError = true)]
        public static extern bool PeekNamedPipe(IntPtr a_hNamedPipe, IntPtr a_pBuffer, uint a_uiBufferSize, IntPtr a_pBytesRead,
            IntPtr a_pTotalBytesAvail, IntPtr a_pBytesLeftThisMessage);

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool CloseHandle(IntPtr a_hObject);

        [DllImport("kernel32", CharSet = CharSet.Ansi, SetLastError = true)]
        public static extern bool DeleteFile(string a_szFileName);

        /// <summary>
        /// A zero return is NERR_Success. The buffer it fills is allocated by netapi32 and must be
        /// released with NetApiBufferFree. A a_uiPrefMaxLen of uint.MaxValue lets it allocate as
        /// much as the list needs.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetServerEnum(string a_szServerName, int a_iLevel, out IntPtr a_pBuffer, uint a_uiPrefMaxLen,
            out uint a_uiEntriesRead, out uint a_uiTotalEntries, uint a_uiServerType, string a_szDomain, IntPtr a_pResumeHandle);

        /// <summary>
        /// Level 101 fills a SERVER_INFO_101; the buffer is released with NetApiBufferFree.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetServerGetInfo(string a_szServerName, int a_iLevel, ref IntPtr a_pBuffer);

        /// <summary>
        /// Level 100 fills a WKSTA_INFO_100, released the same way.
        /// </summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int NetWkstaGetInfo(string a_szServerName, int a_iLevel, ref IntPtr a_pBuffer);

        [DllImport("netapi32.dll")]
        public static extern int NetApiBufferFree(IntPtr a_pBuffer);
    }

    /// <summary>
    /// Sequential layout mirrors the native struct, so fields must keep their order and types. The
    /// strings are wide-character pointers, hence CharSet.Unicode.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WKSTA_INFO_100
    {
        public int wki100_platform_id;
        public string wki100_computername;
        public string wki100_langroup;
        public int wki100_ver_major;
        public int wki100_ver_minor;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct SERVER_INFO_101
    {
        public int sv101_platform_id;
        public string sv101_name;
        public int sv101_version_major;
        public int sv101_version_minor;
        /// <summary>
        /// A bit mask of SV_TYPE flags.
        /// </summary>
        public uint sv101_type;
        public string sv101_comment;
    }

    /// <summary>
    /// The platform ids that NetServerEnum, NetServerGetInfo and NetWkstaGetInfo report.
    /// </summary>
    internal enum PlatformId
    {
        /// <summary>
        /// Values match the native PLATFORM_ID constants; 500 is the NT family.
        /// </summary>
        MSDOSPlatform = 300,
        OS2Platform = 400,
        WindowsNtPlatform = 500,
        OSFPlatform = 600,
        VMSPlatform = 700
    }
}

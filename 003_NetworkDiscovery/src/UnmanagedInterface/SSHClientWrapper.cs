/*
 * Loads a native SSH library at run time and binds six of its exports to delegates, then offers
 * session operations over them. Calls must come in order: Init loads and binds, Connect creates
 * and opens a session, and SendFile or ExecuteCommand use it. Disconnect or Dispose end the
 * session. Two fields carry the state: a non-zero m_SessionID means a session exists, and
 * m_hSSHApiModule holds the loaded library. Every native call returns 0 on failure and may hand
 * back text the library allocated, which must go back through SSHFreeMemory. Strings passed in are
 * ANSI copies in COM task memory, freed once the call returns.
 */
namespace NetworkDiscovery.UnmanagedInterface
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public class SSHClientWrapper : IDisposable
    {
        /// <summary>
        /// SetLastError lets Init read the Windows error code of a failed load through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        /// <summary>
        /// Zero means no session. Connect creates one only while this is zero, and a successful
        /// Disconnect resets it.
        /// </summary>
        protected UInt32 m_SessionID = 0;

        /// <summary>
        /// Zero means the library is not loaded. Init loads it once, and a successful Disconnect or
        /// Dispose frees it and sets this back to zero.
        /// </summary>
        protected IntPtr m_hSSHApiModule = IntPtr.Zero;

        /// <summary>
        /// These delegates are null until Init succeeds, so Connect, SendFile and ExecuteCommand
        /// depend on Init having run first.
        /// </summary>
        protected SSHClientWrapper.SSHCreateInstanceDelegate m_pSSHCreateInstanceProc;
        protected SSHClientWrapper.SSHConnectDelegate m_pSSHConnectProc;
        protected SSHClientWrapper.SSHDisconnectDelegate m_pSSHDisconnectProc;
        protected SSHClientWrapper.SSHSendFileDelegate m_pSSHSendFileProc;
        protected SSHClientWrapper.SSHExecuteCommandDelegate m_pSSHExecuteCommandProc;
        protected SSHClientWrapper.SSHFreeMemoryDelegate m_pSSHFreeMemoryProc;

        /// <summary>
        /// Each delegate must match its native export's stdcall signature. The int result is read
        /// as 0 for failure, and the ref IntPtr receives an error string owned by the library.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]

        protected delegate int SSHCreateInstanceDelegate(IntPtr a_szSSHServerAddress, IntPtr a_szUserName, IntPtr a_szPassword, ref UInt32 a_SSHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHConnectDelegate(UInt32 a_SSHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHDisconnectDelegate(UInt32 a_SSHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHSendFileDelegate(UInt32 a_SSHClientID, IntPtr a_szSourceFilePath, IntPtr a_szSDestinationFilePath, ref IntPtr a_ErrorDescription);

        /// <summary>
        /// The command output also comes back as a library-owned buffer, which RunCommand releases
        /// with SSHFreeMemory.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHExecuteCommandDelegate(UInt32 a_SSHClientID, IntPtr a_szCommand, ref IntPtr a_szCommandResult, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHFreeMemoryDelegate(IntPtr a_pBuffer);

        public SSHClientWrapper()
        {
        }

        /// <summary>
        /// If the library is already loaded, Init skips everything and returns true. A failed load
        /// returns false and leaves every delegate unbound.
        /// </summary>
        public bool Init()
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:Init");
            bool bResult = true;
            string szSSHApiLibraryPath = null;
            IntPtr pFunctionAddress = IntPtr.Zero;
            if (m_hSSHApiModule == IntPtr.Zero)
            {
                szSSHApiLibraryPath = GetSSHApiLibraryPath();
                m_hSSHApiModule = SSHClientWrapper.LoadLibrary(szSSHApiLibraryPath);
                if (m_hSSHApiModule == IntPtr.Zero)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to load SSH library, system error {0}",Marshal.GetLastWin32Error()));
                    bResult = false;
                }
                else
                {
                    // Each export is looked up by its exact name, so these strings must match the
                    // names the native library exports.
                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHCreateInstance");
                    m_pSSHCreateInstanceProc = (SSHClientWrapper.SSHCreateInstanceDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHCreateInstanceDelegate));

                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHConnect");
                    m_pSSHConnectProc = (SSHClientWrapper.SSHConnectDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHConnectDelegate));

                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHDisconnect");
                    m_pSSHDisconnectProc = (SSHClientWrapper.SSHDisconnectDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHDisconnectDelegate));

                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHSendFile");
                    m_pSSHSendFileProc = (SSHClientWrapper.SSHSendFileDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHSendFileDelegate));

                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHExecuteCommand");
                    m_pSSHExecuteCommandProc = (SSHClientWrapper.SSHExecuteCommandDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHExecuteCommandDelegate));

                    pFunctionAddress = GetProcAddress(m_hSSHApiModule, "SSHFreeMemory");
                    m_pSSHFreeMemoryProc = (SSHClientWrapper.SSHFreeMemoryDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SSHClientWrapper.SSHFreeMemoryDelegate));
                }
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:Init");
            return bResult;
        }

        /// <summary>
        /// When a session already exists, nothing is sent and true is returned. Otherwise an
        /// instance is created and then connected, each failure is logged with the library's text,
        /// and the ANSI copies of the arguments are freed afterward.
        /// </summary>
        public bool Connect(string a_szSSHServerAddress, string a_szUserName, string a_szPassword)
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:Connect");
            bool bResult = true;
            IntPtr pSSHServerAddress = IntPtr.Zero;
            IntPtr pUserName = IntPtr.Zero;
            IntPtr pPassword = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;
            DateTime l_StartTime = DateTime.MinValue;
            DateTime l_EndTime = DateTime.MinValue;
            try
            {
                l_StartTime = DateTime.Now;

                if (m_SessionID == 0)
                {
                    // The delegates take raw pointers, so each argument is copied to unmanaged
                    // ANSI memory and released after the native calls.
                    pSSHServerAddress = Marshal.StringToCoTaskMemAnsi(a_szSSHServerAddress);
                    pUserName = Marshal.StringToCoTaskMemAnsi(a_szUserName);
                    pPassword = Marshal.StringToCoTaskMemAnsi(a_szPassword);
                    // The native call writes the new session id straight into m_SessionID through
                    // the ref argument.
                    if (m_pSSHCreateInstanceProc(pSSHServerAddress, pUserName, pPassword, ref m_SessionID, ref pErrorDescription) == 0)
                    {
                        string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to create SSH instance, {0}", szErrorDescription));
                        // The library allocated the error text, so it is released with its own
                        // free function and then zeroed so the shared cleanup below does not free
                        // it a second time.
                        m_pSSHFreeMemoryProc(pErrorDescription);
                        pErrorDescription = IntPtr.Zero;
                        bResult = false;
                    }
                    else if (m_pSSHConnectProc(m_SessionID, ref pErrorDescription) == 0)
                    {
                        string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to connect SSH, {0}", szErrorDescription));
                        m_pSSHFreeMemoryProc(pErrorDescription);
                        pErrorDescription = IntPtr.Zero;
                        // No session is connected, so a later Connect tries again.
                        m_SessionID = 0;
                        bResult = false;
                    }
                }
                // This also releases error text the library set on a call that succeeded.
                if (pErrorDescription != IntPtr.Zero)
                {
                    m_pSSHFreeMemoryProc(pErrorDescription);
                }
                if (pSSHServerAddress != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pSSHServerAddress);
                }
                if (pUserName != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pUserName);
                }
                if (pPassword != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pPassword);
                }
            }
            catch (Exception l_Ex)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Unexpected exception occurred, system description {0}", l_Ex.Message));
                bResult = false;
            }
            finally 
            {
                // Runs even after an exception, so the timing is always logged. For example, a
                // start at 10:00:00.000 and an end at 10:00:01.250 logs 1250 milliseconds, and an
                // existing session logs a time near zero.
                l_EndTime = DateTime.Now;
                Log4cplus.INFO_LogMessage(String.Format("SHH total work time on {0}: {1} Milliseconds", a_szSSHServerAddress, (l_EndTime - l_StartTime).TotalMilliseconds));
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:Connect");
            return bResult;
        }

        /// <summary>
        /// On success the session id is cleared and the library is unloaded, so Init must run again
        /// before the next Connect; with the handle back at zero, Init reloads the library. On
        /// failure the error text is freed without being logged, and both the session id and the
        /// library stay in place.
        /// </summary>
        public bool Disconnect()
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:Disconnect");
            bool bResult = true;
            IntPtr pErrorDescription = IntPtr.Zero;

            if (m_pSSHDisconnectProc(m_SessionID, ref pErrorDescription) == 0)
            {
                m_pSSHFreeMemoryProc(pErrorDescription);
                bResult = false;
            }
            else
            {
                m_SessionID = 0;
                FreeLibrary(m_hSSHApiModule);
                m_hSSHApiModule = IntPtr.Zero;
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:Disconnect");
            return bResult;
        }

        /// <summary>
        /// Returns the native result. Any error text is discarded, not logged, and both path copies
        /// are freed whatever the outcome.
        /// </summary>
        public bool SendFile(string a_szSourceFilePath, string a_szDestinationFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:SendFile");
            bool bResult = true;
            IntPtr pSourceFilePath = IntPtr.Zero;
            IntPtr pDestinationFilePath = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;

            pSourceFilePath = Marshal.StringToCoTaskMemAnsi(a_szSourceFilePath);
            pDestinationFilePath = Marshal.StringToCoTaskMemAnsi(a_szDestinationFilePath);
            if (m_pSSHSendFileProc(m_SessionID, pSourceFilePath, pDestinationFilePath, ref pErrorDescription) == 0)
            {
                bResult = false;
            }
            if (pErrorDescription != IntPtr.Zero)
            {
                m_pSSHFreeMemoryProc(pErrorDescription);
            }
            if (pSourceFilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pSourceFilePath);
            }
            if (pDestinationFilePath != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pDestinationFilePath);
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:SendFile");
            return bResult;
        }

        /// <summary>
        /// On success the output is copied into a managed string before its native buffer is freed;
        /// this order matters because the text cannot be read after the free. On failure
        /// a_szCommandResult is left as the caller passed it.
        /// </summary>
        protected bool RunCommand(string a_szCommand, ref string a_szCommandResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:RunCommand");
            bool bResult = true;
            IntPtr pCommandResult = IntPtr.Zero;
            IntPtr pCommand = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;

            pCommand = Marshal.StringToCoTaskMemAnsi(a_szCommand);
            if (m_pSSHExecuteCommandProc(m_SessionID, pCommand, ref pCommandResult, ref pErrorDescription) == 0)
            {
                bResult = false;
            }
            else
            {
                a_szCommandResult = Marshal.PtrToStringAnsi(pCommandResult);
            }
            if (pErrorDescription != IntPtr.Zero)
            {
                m_pSSHFreeMemoryProc(pErrorDescription);
            }
            if (pCommandResult != IntPtr.Zero)
            {
                m_pSSHFreeMemoryProc(pCommandResult);
            }
            if (pCommand != IntPtr.Zero)
            {
                Marshal.FreeCoTaskMem(pCommand);
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:RunCommand");
            return bResult;
        }

        /// <summary>
        /// Keeps every output line except the first and last, then trims. For example,
        /// "cmd\r\nline1\r\nline2\r\nprompt" splits into four pieces, the loop takes pieces 1 and
        /// 2, and the result is "line1\r\nline2". Lines are appended to whatever a_szCommandResult
        /// already holds.
        /// </summary>
        public bool ExecuteCommand(string a_szCommand, ref string a_szCommandResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:ExecuteCommand");
            bool bResult = true;
            string szRawCommandResult = null;
            string[] l_QueryCurrentDateAndTimeResult = null;
            bResult = RunCommand(a_szCommand, ref szRawCommandResult);
            if (bResult == false)
            {
                // A failed command gives an empty string rather than null.
                a_szCommandResult = string.Empty;
            }
            else
            {
                // Environment.NewLine has no regex metacharacters, so Regex.Split treats it as a
                // literal separator.
                l_QueryCurrentDateAndTimeResult = Regex.Split(szRawCommandResult, Environment.NewLine);
                for (int i = 1; i < l_QueryCurrentDateAndTimeResult.Length - 1; i++)
                {
                    a_szCommandResult += l_QueryCurrentDateAndTimeResult[i];
                    a_szCommandResult += Environment.NewLine;
                }
                a_szCommandResult = a_szCommandResult.Trim();
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:ExecuteCommand");
            return bResult;
        }

        /// <summary>
        /// Prefers a copy in a deploy folder beside the assembly's parent directory and otherwise
        /// falls back to the assembly's own directory. The fallback is not checked for existence,
        /// so a missing file surfaces as a load failure in Init.
        /// </summary>
        protected string GetSSHApiLibraryPath()
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:GetSSHApiLibraryPath");
            string szSSHApiLibraryPath = null;
            string szDeployLibraryPath = null;

            // The path is built from the executing assembly's location, so the process's current
            // directory does not change the result.
            szSSHApiLibraryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            szDeployLibraryPath = Path.Combine(szSSHApiLibraryPath, "..\\deploy\\FenbeRexSHHApi.dll");
            if(File.Exists(szDeployLibraryPath))
            {
                szSSHApiLibraryPath = szDeployLibraryPath;
            }
            else
            {
                szSSHApiLibraryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FenbeRexSHHApi.dll");
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:GetSSHApiLibraryPath");
            return szSSHApiLibraryPath;
        }

        /// <summary>
        /// A successful Disconnect already frees the library and zeroes the handle, so the check
        /// below then does nothing. A second Dispose finds both fields at zero and does nothing.
        /// </summary>
        public void Dispose()
        {
            Log4cplus.DEBUG_LogMessage("Enter SSHClientWrapper:Dispose");
            if (m_SessionID != 0)
            {
                Disconnect();
            }
            // Loaded without a session, or kept by a failed Disconnect, the library is freed here.
            if (m_hSSHApiModule != IntPtr.Zero)
            {
                FreeLibrary(m_hSSHApiModule);
                m_hSSHApiModule = IntPtr.Zero;
            }
            Log4cplus.DEBUG_LogMessage("Leave SSHClientWrapper:Dispose");
        }
    }
}

namespace NetworkDiscovery.UnmanagedInterface
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text.RegularExpressions;

    public class SHHClientWrapper : IDisposable
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr LoadLibrary(string dllToLoad);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);

        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);

        protected UInt32 m_SeesionID = 0;

        protected IntPtr m_hHHApiModule = IntPtr.Zero;

        protected SHHClientWrapper.SSHCreateInstanceDelegate m_pSSHCreateInstanceProc;
        protected SHHClientWrapper.SSHConnectDelegate m_pSSHConnectProc;
        protected SHHClientWrapper.SSHDisconnectDelegate m_pSSHDisconnectProc;
        protected SHHClientWrapper.SSHSendFileDelegate m_pSSHSendFileProc;
        protected SHHClientWrapper.SSHExecuteCommandDelegate m_pSSHExecuteCommandProc;
        protected SHHClientWrapper.SSHFreeMemoryDelegate m_pSSHFreeMemoryProc;

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]

        protected delegate int SSHCreateInstanceDelegate(IntPtr a_szShhServerAddress, IntPtr a_szUserName, IntPtr a_szPassword, ref UInt32 a_SHHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHConnectDelegate(UInt32 a_SHHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHDisconnectDelegate(UInt32 a_SHHClientID, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHSendFileDelegate(UInt32 a_SHHClientID, IntPtr a_szSourceFilePath, IntPtr a_szSDestinationFilePath, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHExecuteCommandDelegate(UInt32 a_SHHClientID, IntPtr a_szCommand, ref IntPtr a_szCommandResult, ref IntPtr a_ErrorDescription);

        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        protected delegate int SSHFreeMemoryDelegate(IntPtr a_pBuffer);

        public SHHClientWrapper()
        {
        }

        public bool Init()
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:Init");
            bool bResult = true;
            string szSHHApiLibraryPath = null;
            IntPtr pFunctionAddress = IntPtr.Zero;
            if (m_hHHApiModule == IntPtr.Zero)
            {
                szSHHApiLibraryPath = GetSHHApiLibraryPath();
                m_hHHApiModule = SHHClientWrapper.LoadLibrary(szSHHApiLibraryPath);
                if (m_hHHApiModule == IntPtr.Zero)
                {
                    Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to load SSH library, system error {0}",Marshal.GetLastWin32Error()));
                    bResult = false;
                }
                else
                {
                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHCreateInstance");
                    m_pSSHCreateInstanceProc = (SHHClientWrapper.SSHCreateInstanceDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHCreateInstanceDelegate));

                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHConnect");
                    m_pSSHConnectProc = (SHHClientWrapper.SSHConnectDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHConnectDelegate));

                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHDisconnect");
                    m_pSSHDisconnectProc = (SHHClientWrapper.SSHDisconnectDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHDisconnectDelegate));

                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHSendFile");
                    m_pSSHSendFileProc = (SHHClientWrapper.SSHSendFileDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHSendFileDelegate));

                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHExecuteCommand");
                    m_pSSHExecuteCommandProc = (SHHClientWrapper.SSHExecuteCommandDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHExecuteCommandDelegate));

                    pFunctionAddress = GetProcAddress(m_hHHApiModule, "SSHFreeMemory");
                    m_pSSHFreeMemoryProc = (SHHClientWrapper.SSHFreeMemoryDelegate)Marshal.GetDelegateForFunctionPointer(pFunctionAddress, typeof(SHHClientWrapper.SSHFreeMemoryDelegate));
                }
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:Init");
            return bResult;
        }

        public bool Connect(string a_szShhServerAddress, string a_szUserName, string a_szPassword)
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:Connect");
            bool bResult = true;
            IntPtr pShhServerAddress = IntPtr.Zero;
            IntPtr pUserName = IntPtr.Zero;
            IntPtr pPassword = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;
            DateTime l_StartTime = DateTime.MinValue;
            DateTime l_EndTime = DateTime.MinValue;
            try
            {
                l_StartTime = DateTime.Now;

                if (m_SeesionID == 0)
                {
                    pShhServerAddress = Marshal.StringToCoTaskMemAnsi(a_szShhServerAddress);
                    pUserName = Marshal.StringToCoTaskMemAnsi(a_szUserName);
                    pPassword = Marshal.StringToCoTaskMemAnsi(a_szPassword);
                    if (m_pSSHCreateInstanceProc(pShhServerAddress, pUserName, pPassword, ref m_SeesionID, ref pErrorDescription) == 0)
                    {
                        string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to create SSH instance, {0}", szErrorDescription));
                        m_pSSHFreeMemoryProc(pErrorDescription);
                        pErrorDescription = IntPtr.Zero;
                        bResult = false;
                    }
                    else if (m_pSSHConnectProc(m_SeesionID, ref pErrorDescription) == 0)
                    {
                        string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
                        Log4cplus.ERROR_LogMessage(String.Format("Error: Failed to connect SSH, {0}", szErrorDescription));
                        m_pSSHFreeMemoryProc(pErrorDescription);
                        pErrorDescription = IntPtr.Zero;
                        // No session is connected, so a later Connect tries again.
                        m_SeesionID = 0;
                        bResult = false;
                    }
                }
                if (pErrorDescription != IntPtr.Zero)
                {
                    m_pSSHFreeMemoryProc(pErrorDescription);
                }
                if (pShhServerAddress != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(pShhServerAddress);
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
                l_EndTime = DateTime.Now;
                Log4cplus.INFO_LogMessage(String.Format("SHH total work time on {0}: {1} Milliseconds", a_szShhServerAddress, (l_EndTime - l_StartTime).TotalMilliseconds));
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:Connect");
            return bResult;
        }

        public bool Disconnect()
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:Disconnect");
            bool bResult = true;
            IntPtr pErrorDescription = IntPtr.Zero;

            if (m_pSSHDisconnectProc(m_SeesionID, ref pErrorDescription) == 0)
            {
                String szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
                m_pSSHFreeMemoryProc(pErrorDescription);
                bResult = false;
            }
            else
            {
                m_SeesionID = 0;
                FreeLibrary(m_hHHApiModule);
                m_hHHApiModule = IntPtr.Zero;
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:Disconnect");
            return bResult;
        }

        public bool SendFile(string a_szSourceFilePath, string a_szDestinationFilePath)
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:SendFile");
            bool bResult = true;
            IntPtr pSourceFilePath = IntPtr.Zero;
            IntPtr pDestinationFilePath = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;

            pSourceFilePath = Marshal.StringToCoTaskMemAnsi(a_szSourceFilePath);
            pDestinationFilePath = Marshal.StringToCoTaskMemAnsi(a_szDestinationFilePath);
            if (m_pSSHSendFileProc(m_SeesionID, pSourceFilePath, pDestinationFilePath, ref pErrorDescription) == 0)
            {
                string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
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
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:SendFile");
            return bResult;
        }

        protected bool RunCommand(string a_szCommand, ref string a_szCommandResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:RunCommand");
            bool bResult = true;
            IntPtr pCommandResult = IntPtr.Zero;
            IntPtr pCommand = IntPtr.Zero;
            IntPtr pErrorDescription = IntPtr.Zero;

            pCommand = Marshal.StringToCoTaskMemAnsi(a_szCommand);
            if (m_pSSHExecuteCommandProc(m_SeesionID, pCommand, ref pCommandResult, ref pErrorDescription) == 0)
            {
                string szErrorDescription = Marshal.PtrToStringAnsi(pErrorDescription);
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
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:RunCommand");
            return bResult;
        }

        public bool ExecuteCommand(string a_szCommand, ref string a_szCommandResult)
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:ExecuteCommand");
            bool bResult = true;
            string szRawCommandResult = null;
            string[] l_QueryCurrentDateAndTimeResult = null;
            bResult = RunCommand(a_szCommand, ref szRawCommandResult);
            if (bResult == false)
            {
                a_szCommandResult = string.Empty;
            }
            else
            {
                l_QueryCurrentDateAndTimeResult = Regex.Split(szRawCommandResult, Environment.NewLine);
                for (int i = 1; i < l_QueryCurrentDateAndTimeResult.Length - 1; i++)
                {
                    a_szCommandResult += l_QueryCurrentDateAndTimeResult[i];
                    a_szCommandResult += Environment.NewLine;
                }
                a_szCommandResult = a_szCommandResult.Trim();
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:ExecuteCommand");
            return bResult;
        }

        protected string GetSHHApiLibraryPath()
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:GetSHHApiLibraryPath");
            string szSHHApiLibraryPath = null;
            string szSHHApiLibraryPath1 = null;

            szSHHApiLibraryPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            szSHHApiLibraryPath1 = Path.Combine(szSHHApiLibraryPath, "..\\deploy\\FenbeRexSHHApi.dll");
            if(File.Exists(szSHHApiLibraryPath1))
            {
                szSHHApiLibraryPath = szSHHApiLibraryPath1;
            }
            else
            {
                szSHHApiLibraryPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "FenbeRexSHHApi.dll");
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:GetSHHApiLibraryPath");
            return szSHHApiLibraryPath;
        }

        public void Dispose()
        {
            Log4cplus.DEBUG_LogMessage("Enter SHHClientWrapper:Dispose");
            if (m_SeesionID != 0)
            {
                Disconnect();
            }
            // Loaded without a session, or kept by a failed Disconnect, the library is freed here.
            if (m_hHHApiModule != IntPtr.Zero)
            {
                FreeLibrary(m_hHHApiModule);
                m_hHHApiModule = IntPtr.Zero;
            }
            Log4cplus.DEBUG_LogMessage("Leave SHHClientWrapper:Dispose");
        }
    }
}

/*
 * Routes the program's log calls to a native logging DLL loaded from the folder of the executing
 * assembly. InitLogger loads the DLL, binds seven exports to delegates and runs the native
 * initialiser. Each of the six level methods forwards a message only while its delegate is set.
 * Before InitLogger, after a failed load, or after close, logging silently does nothing.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.IO;
using System.Reflection;


namespace NetworkDiscovery.UnmanagedInterface
{
    class Log4cplus
    {
        /// <summary>
        /// Module handle shared by all callers; zero means the library is not loaded.
        /// </summary>
        protected static IntPtr m_hInst = IntPtr.Zero;

        static InitLoggerDelegate m_pInitLoggerProc = null;
        static TraceLogMessageDelegate m_pTraceLogMessageProc = null;
        static DebugLogMessageDelegate m_pDebugLogMessageProc = null;
        static InfoLogMessageDelegate m_pInfoLogMessageProc = null;
        static WarnLogMessageDelegate m_pWarnLogMessageProc = null;
        static ErrorLogMessageDelegate m_pErrorLogMessageProc = null;
        static FatalLogMessageDelegate m_pFatalLogMessageProc = null;

        /// <summary>
        /// No calling-convention attribute is given, so the exports must match the default
        /// convention used by marshaling.
        /// </summary>
        private delegate void DebugLogMessageDelegate(Byte[] a_szMessage);
        private delegate void ErrorLogMessageDelegate(Byte[] a_szMessage);
        private delegate void FatalLogMessageDelegate(Byte[] a_szMessage);
        private delegate void InfoLogMessageDelegate(Byte[] a_szMessage);
        private delegate void InitLoggerDelegate();
        private delegate void TraceLogMessageDelegate(Byte[] a_szMessage);
        private delegate void WarnLogMessageDelegate(Byte[] a_szMessage);

        public static void InitLogger()
        {
            IntPtr pInitLogger = IntPtr.Zero;
            IntPtr pTraceMessage = IntPtr.Zero;
            IntPtr pDebugMessage = IntPtr.Zero;
            IntPtr pInfoMessage = IntPtr.Zero;
            IntPtr pWarnMessage = IntPtr.Zero;
            IntPtr pErrorMessage = IntPtr.Zero;
            IntPtr pFatalMessage = IntPtr.Zero;

            string DllFolderPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string DllFilePath = System.IO.Path.Combine(DllFolderPath, "SALog4cplus.dll");

            m_hInst = ExternCalls.LoadLibrary(DllFilePath);
        
            // If the DLL cannot be loaded, every delegate stays null and all logging is skipped.
            if (m_hInst == IntPtr.Zero)
                return;

            pInitLogger = ExternCalls.GetProcAddress(m_hInst, "InitLogger");
            pTraceMessage = ExternCalls.GetProcAddress(m_hInst, "TraceMessage");
		    pDebugMessage = ExternCalls.GetProcAddress(m_hInst, "DebugMessage");
            pInfoMessage = ExternCalls.GetProcAddress(m_hInst, "InfoMessage");
            pWarnMessage = ExternCalls.GetProcAddress(m_hInst, "WarnMessage");
            pErrorMessage = ExternCalls.GetProcAddress(m_hInst, "ErrorMessage");
            pFatalMessage = ExternCalls.GetProcAddress(m_hInst, "FatalMessage");

                 

            // GetDelegateForFunctionPointer throws on a zero pointer, so a missing export ends
            // InitLogger with an exception before the native initialiser runs.
            m_pInitLoggerProc = (InitLoggerDelegate)Marshal.GetDelegateForFunctionPointer(pInitLogger, typeof(InitLoggerDelegate));
            m_pTraceLogMessageProc = (TraceLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pTraceMessage, typeof(TraceLogMessageDelegate));
            m_pDebugLogMessageProc = (DebugLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pDebugMessage, typeof(DebugLogMessageDelegate));
            m_pInfoLogMessageProc = (InfoLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pInfoMessage, typeof(InfoLogMessageDelegate));
            m_pWarnLogMessageProc = (WarnLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pWarnMessage, typeof(WarnLogMessageDelegate));
            m_pErrorLogMessageProc = (ErrorLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pErrorMessage, typeof(ErrorLogMessageDelegate));
            m_pFatalLogMessageProc = (FatalLogMessageDelegate)Marshal.GetDelegateForFunctionPointer(pFatalMessage, typeof(FatalLogMessageDelegate));
        
        
            // Runs last, after every delegate is bound, so the native side is initialised before
            // the first message arrives.
            m_pInitLoggerProc();
        }


        /// <summary>
        /// An instance method although the handle is static. Logging is off again afterwards, as
        /// before InitLogger.
        /// </summary>
        public void close()
        {
            if (m_hInst != IntPtr.Zero)
            {
                m_pTraceLogMessageProc = null;
                m_pDebugLogMessageProc = null;
                m_pInfoLogMessageProc = null;
                m_pWarnLogMessageProc = null;
                m_pErrorLogMessageProc = null;
                m_pFatalLogMessageProc = null;
                // The delegates are cleared first so later log calls see null rather than call
                // into an unloaded module.
                ExternCalls.FreeLibrary(m_hInst);
                m_hInst = IntPtr.Zero;
            }
        }

        //used for log4cplus log messages; the native side takes a zero-terminated string
        public static void TRACE_LogMessage(string a_szMessage)    
        {
            // ASCII encoding replaces any non-ASCII character with '?'. A null message still
            // works, because null + "\0" is just the terminator.
            if (m_pTraceLogMessageProc != null)
                m_pTraceLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
        public static void DEBUG_LogMessage(string a_szMessage)    
        {
            if (m_pDebugLogMessageProc != null)
                m_pDebugLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
        public static void INFO_LogMessage(string a_szMessage)    
        {
            if (m_pInfoLogMessageProc != null)
                m_pInfoLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
        public static void WARN_LogMessage(string a_szMessage)    
        {
            if (m_pWarnLogMessageProc != null)
                m_pWarnLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
        public static void ERROR_LogMessage(string a_szMessage)    
        {
            if (m_pErrorLogMessageProc != null)
                m_pErrorLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
        public static void FATAL_LogMessage(string a_szMessage)    
        {
            if (m_pFatalLogMessageProc != null)
                m_pFatalLogMessageProc(Encoding.ASCII.GetBytes(a_szMessage + "\0"));
        }
    }
}

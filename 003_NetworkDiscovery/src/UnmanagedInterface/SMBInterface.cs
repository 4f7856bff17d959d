/*
 * Loads SmbEngine.dll from the running assembly's directory and binds its exported Smb function as
 * a cdecl delegate. GetDomainName gives that function two 1024-byte unmanaged buffers and reads
 * the domain and OS names back as ANSI strings. The module stays loaded for the object's lifetime
 * and is freed by the finalizer.
 */
using System;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security;

namespace NetworkDiscovery.UnmanagedInterface {
    class SMBInterface {

        /// <summary>
        /// 定义委托对象
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate bool SMBDelegate(byte[] target, byte[] compname, int delay, IntPtr a_DomainName,IntPtr a_OSName);


        /// <summary>
        ///全局回调方法 
        /// </summary>
        private SMBDelegate m_pSMBProc;

        /// <summary>
        /// 模块指针
        /// </summary>
        private IntPtr m_hModule = IntPtr.Zero;

        /// <summary>
        /// If the DLL fails to load or has no Smb export, m_pSMBProc stays null, and every later
        /// GetDomainName call returns null without calling into native code.
        /// </summary>
        public SMBInterface() {
            string szPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string szDllPath = Path.Combine(szPath, "SmbEngine.dll");

            IntPtr pProc = IntPtr.Zero;
            m_hModule = ExternCalls.LoadLibrary(szDllPath);
            if (m_hModule != IntPtr.Zero) {
                pProc = ExternCalls.GetProcAddress(m_hModule, "Smb");
                if (pProc != IntPtr.Zero) {
                    m_pSMBProc = (SMBDelegate)Marshal.GetDelegateForFunctionPointer(pProc, typeof(SMBDelegate));
                }
            }
        }

        /// <summary>
        /// Releases the module only if it was loaded. Any delegate bound to it must not be used
        /// after this point.
        /// </summary>
        ~SMBInterface() {
            if (m_hModule != IntPtr.Zero) {
                ExternCalls.FreeLibrary(m_hModule);
            }
        }

        /// <summary>
        /// Passes 500 as the delay argument. It returns the domain name, appending the OS name to
        /// a_osName, only when the native call returns true; otherwise it returns null and leaves
        /// a_osName unchanged.
        /// </summary>
        public string GetDomainName(Byte[] a_szName, Byte[] a_target, StringBuilder a_osName) {
            IntPtr pDomainName = IntPtr.Zero;
            IntPtr pOSName = IntPtr.Zero;

            string szDomainName = null;
            
            bool nRet = false;
            try {
                if (m_pSMBProc != null) {
                    pDomainName = Marshal.AllocHGlobal(1024);
                    pOSName = Marshal.AllocHGlobal(1024);
                    nRet = m_pSMBProc(a_szName, a_target , 500, pDomainName,pOSName);
                    // Keeps the finalizer, which frees the module, from running during the call.
                    GC.KeepAlive(this);
                    if (nRet) {
                        szDomainName = Marshal.PtrToStringAnsi(pDomainName);
                        a_osName.Append(Marshal.PtrToStringAnsi(pOSName));
                    }
                }
            }
            finally {
                // The buffers are freed even if the native call throws, and only the ones actually
                // allocated are released.
                if (pDomainName != IntPtr.Zero) {
                    Marshal.FreeHGlobal(pDomainName);
                }

                if (pOSName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(pOSName);
                }
            }

            return szDomainName;
        }
    }
}

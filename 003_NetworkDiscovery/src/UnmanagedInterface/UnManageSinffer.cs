/*
 * Wraps a native sniffer library loaded from the assembly's folder. The constructor binds three
 * exports to delegates. Callers then build an engine handle, use it to read addresses into their
 * own array, and close it. The library is freed only when this object is finalised.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NetworkDiscovery.UnmanagedInterface
{
    class UnManageSinffer
    {
        //Delegate
        protected delegate IntPtr BuildSinfferEngineDelegate();
        protected delegate void CloseSinfferEngineDelegate(IntPtr Object);
        /// <summary>
        /// [Out] makes the native writes visible in the caller's array; the return value is the
        /// number of entries written.
        /// </summary>
        protected delegate int  GetAddressesListDelegate(IntPtr Object, [Out] uint[] AddressesArray, int AddressesSize);

        //Instances
        protected BuildSinfferEngineDelegate    m_pBuildSinfferEngineProc;
        protected GetAddressesListDelegate      m_pGetAddressesListProc;
        protected CloseSinfferEngineDelegate    m_pCloseSinfferEngineProc;
        protected IntPtr                        m_hModule = IntPtr.Zero;

        public UnManageSinffer()
        {
            string DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string DllFilePath = Path.Combine(DllFolderPath, "UnManageSinfferEngine.dll");
            IntPtr  hProc = IntPtr.Zero;

            // Each export lookup below uses this handle; a zero pointer from any lookup makes the
            // delegate conversion throw, so the constructor fails.
            m_hModule = ExternCalls.LoadLibrary(DllFilePath);
            hProc = ExternCalls.GetProcAddress(m_hModule, "BuildSinfferEngine");
            m_pBuildSinfferEngineProc = (BuildSinfferEngineDelegate)Marshal.GetDelegateForFunctionPointer(hProc, typeof(BuildSinfferEngineDelegate));

            hProc = ExternCalls.GetProcAddress(m_hModule, "GetAddressesList");
            m_pGetAddressesListProc = (GetAddressesListDelegate)Marshal.GetDelegateForFunctionPointer(hProc, typeof(GetAddressesListDelegate));

            hProc = ExternCalls.GetProcAddress(m_hModule, "CloseSinfferEngine");
            m_pCloseSinfferEngineProc = (CloseSinfferEngineDelegate)Marshal.GetDelegateForFunctionPointer(hProc, typeof(CloseSinfferEngineDelegate));
        }

        ~UnManageSinffer()
        {
            // Frees the library when the garbage collector finalises this object; the delegates
            // point into it, so none of them may be called afterwards.
            ExternCalls.FreeLibrary(m_hModule);
            m_hModule = IntPtr.Zero;
        }

        public IntPtr BuildSinfferEngine()
        {
            return m_pBuildSinfferEngineProc();
        }

        public int GetAddressesList(IntPtr Obj, uint[] AddressesList, int AddressesSize)
        {
            return m_pGetAddressesListProc(Obj, AddressesList, AddressesSize);
        }

        public void CloseSinfferEngine(IntPtr Obj)
        {
            // Any exception from the native close is swallowed so the caller's shutdown continues.
            try
            {
                m_pCloseSinfferEngineProc(Obj);
            }
            catch(Exception)
            { }
        }

    }
}

using System;
using System.Net;
using System.Collections.Generic;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.DiscoveryEngine.IPRange
{
    /// <summary>
    /// Keeps one AppDomain with its AppDomainPing per key, so each caller pings in a domain of its
    /// own that is unloaded afterwards, and hands the ARP table to one engine at a time.
    /// </summary>
    class AppDomainPingManager
    {
        protected Dictionary<string, AppDomainObjectHold> m_oAppDomainList;
        protected int m_iPingTimeOut;
        protected bool m_bARPInUse;

        public AppDomainPingManager()
        {
            Log4cplus.DEBUG_LogMessage("Enter AppDomainPingManager::Constructor");
            m_oAppDomainList = new Dictionary<string, AppDomainObjectHold>();
            m_iPingTimeOut = SmartList.NetWorkMapping.ReadTimeOutVaueFromConfig("PING_TIME_OUT", 500);
            m_bARPInUse = false;
            Log4cplus.DEBUG_LogMessage("Exit AppDomainPingManager::Constructor");
        }

        /// <summary>
        /// Creates an AppDomain holding one AppDomainPing and returns the key that names it.
        /// </summary>
        public string CreateAppDomain(string a_szName)
        {
            Log4cplus.DEBUG_LogMessage("Enter AppDomainPingManager::CreateAppDomain");
            AppDomainObjectHold oHold = new AppDomainObjectHold();
            // A fresh Guid makes every key unique, so two callers passing the same name still get
            // separate domains and Add never meets a duplicate. For example, "scan" gives "scan_"
            // followed by the Guid.
            string szKey = string.Format("{0}_{1}", a_szName, Guid.NewGuid());
            oHold.AppDomainObject = AppDomain.CreateDomain(szKey);
            // The AppDomainPing is created inside the new domain from this assembly's file, not in
            // the caller's domain.
            oHold.PingEngine = (AppDomainPing)oHold.AppDomainObject.CreateInstanceFromAndUnwrap(typeof(AppDomainPing).Assembly.Location, typeof(AppDomainPing).FullName);
            // Dictionary is not thread-safe. Every read and write of it, and of the ARP flag, goes
            // under this one lock.
            lock (m_oAppDomainList)
            {
                m_oAppDomainList.Add(szKey, oHold);
            }
            Log4cplus.DEBUG_LogMessage("Exit AppDomainPingManager::CreateAppDomain");
            return szKey;
        }

        public void UnLoadAppDomain(string a_szKey)
        {
            Log4cplus.DEBUG_LogMessage("Enter AppDomainPingManager::UnLoadAppDomain");
            AppDomainObjectHold oHold = null;
            // A null or empty key names no domain, so there is nothing to unload.
            if (string.IsNullOrEmpty(a_szKey))
            {
                return;
            }
            // Only the lookup and removal are locked. The slow unload runs outside the lock, so
            // callers using other keys are not held up.
            lock (m_oAppDomainList)
            {
                if (m_oAppDomainList.TryGetValue(a_szKey, out oHold))
                {
                    m_oAppDomainList.Remove(a_szKey);
                }
            }
            if (oHold != null)
            {
                try
                {
                    // The engine is disposed while its domain still exists; after Unload, calls
                    // through it throw AppDomainUnloadedException.
                    oHold.PingEngine.Dispose();
                    AppDomain.Unload(oHold.AppDomainObject);
                }
                catch (Exception oEx)
                {
                    // The key is already removed, so a failed unload is only logged and never
                    // retried.
                    Log4cplus.ERROR_LogMessage(string.Format("Error in UnLoadAppDomain {0} System Description {1}", a_szKey, oEx.Message));
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit AppDomainPingManager::UnLoadAppDomain");
        }

        protected AppDomainPing GetPingEngine(string a_szKey)
        {
            lock (m_oAppDomainList)
            {
                // An unknown or already unloaded key throws KeyNotFoundException.
                return m_oAppDomainList[a_szKey].PingEngine;
            }
        }

        public void InvokeFastPing(string a_szKey, ref Dictionary<IPAddress, string> a_oAddressToCheck, bool a_bRunMode)
        {
            GetPingEngine(a_szKey).FastPing(ref a_oAddressToCheck, m_iPingTimeOut, a_bRunMode);
        }

        public void InvokeFastPing(string a_szKey, List<string> a_oComputeToCheck, ref Dictionary<IPAddress, string> a_OnLineList, int a_iTimeOut, ref bool a_bIsRuning)
        {
            GetPingEngine(a_szKey).FastPing(a_oComputeToCheck, ref a_OnLineList, a_iTimeOut, ref a_bIsRuning);
        }

        public void InvokeFastPingForAD(string a_szKey, Dictionary<string, string> a_oComputeToCheck, ref Dictionary<string, IPAddress> a_OnLineList, int a_iTimeOut)
        {
            GetPingEngine(a_szKey).FastPingForAD(a_oComputeToCheck, ref a_OnLineList, a_iTimeOut);
        }

        /// <summary>
        /// true asks for the ARP table and is granted only when nobody holds it; false releases it.
        /// </summary>
        public bool ARPAcessControl(bool a_bMode)
        {
            lock (m_oAppDomainList)
            {
                // A request while someone holds the table is refused, and the caller gains no
                // claim.
                if (a_bMode && m_bARPInUse)
                {
                    return false;
                }
                // A release always succeeds, even when nobody held the table.
                m_bARPInUse = a_bMode;
                return true;
            }
        }
    }
}

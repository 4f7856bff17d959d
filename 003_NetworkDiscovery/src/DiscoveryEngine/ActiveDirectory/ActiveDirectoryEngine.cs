/*
 * Finds computers listed in an Active Directory domain, pings the ones not already known, hands
 * those that answer to the shared NetWorkMapping, and remembers the silent ones per domain.
 * InvokeActiveDirectoryThread runs InvokeActiveDirectory on its own thread and waits until that
 * thread finishes, a stop is signalled or a configured timeout passes. The worker decrypts the
 * request's password, reads computers over LDAP, filters them, pings them in an app domain from
 * AppDomainPingManager and merges the results. Names that do not answer go into m_OffLineList,
 * which the loop started by Start revisits once per span period when dead-IP recheck is enabled.
 * AppDomainManager must be set before any ping runs.
 */
using System;
using System.Security.Cryptography;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net;
using System.Runtime.InteropServices;
using NetworkDiscovery.SmartList;
using NetworkDiscovery.DiscoveryEngine.IPRange;
using NetworkDiscovery.UnmanagedInterface;
using System.IO;
using System.Net.NetworkInformation;

namespace NetworkDiscovery.DiscoveryEngine.ActiveDirectory
{
    internal class ActiveDirectoryEngine : INetWorkSanner
    {
        /// <summary>
        /// Background thread running RunActiveDirectoryEngine; Start creates a new one on each
        /// start but only starts it when dead-IP recheck is enabled.
        /// </summary>
        protected Thread m_oWoringThread = null;
        protected AutoResetEvent m_oAtiveDirectoryThreadEvent = null;
        /// <summary>
        /// Manual-reset so that, once set, it stays signalled for the recheck loop and for every
        /// InvokeActiveDirectoryThread wait until Start resets it.
        /// </summary>
        protected ManualResetEvent m_oStopEvent = null;
        protected NetWorkMapping m_oNetWorkMapping = null;
        protected AppDomainPingManager m_oAppDomainPingManager = null;
        /// <summary>
        /// Key of the ping app domain used by the latest offline recheck, kept so Stop can unload
        /// it.
        /// </summary>
        protected string m_szAppDomainKey = null;
        /// <summary>
        /// Maps an upper-cased domain name to the computer names in it that did not answer a ping.
        /// The dictionary lock guards the map, and each list's own lock guards its contents,
        /// because AppendOnLineList and the recheck loop change the same list objects from
        /// different threads.
        /// </summary>
        protected Dictionary<string, List<string>> m_OffLineList= null;
        /// <summary>
        /// Milliseconds InvokeActiveDirectoryThread waits for its worker; the default from the
        /// constructor is 10000, so 10 seconds.
        /// </summary>
        protected Int32 m_iActiveDirectoryThreadTimeout;
        /// <summary>
        /// Read as a number but used as a switch: any value other than 0 makes Start run the
        /// recheck thread and makes Stop join it.
        /// </summary>
        protected Int32 m_bActiveDirectoryDeadIPRecheck;

        public ActiveDirectoryEngine(NetWorkMapping a_oNetWorkMapping)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::Constructor");
            // The default is 300000 ms, so a recheck pass runs about every 5 minutes.
            this.m_iSpanSleepTime = ReadTimeOutVaueFromConfig("ACTIVE_DIRECTORY_SPAN_TIME", 300000);
            this.m_oStopEvent = new ManualResetEvent(false);
            this.m_oNetWorkMapping = a_oNetWorkMapping;
            this.m_OffLineList = new Dictionary<string, List<string>>();
            this.m_bActiveDirectoryDeadIPRecheck = ReadTimeOutVaueFromConfig("ACTIVE_DIRECTORY_DEADIP_RECHECK", 0);
            this.m_iActiveDirectoryThreadTimeout = ReadTimeOutVaueFromConfig("ACTIVE_DIRECTORY_THREAD_TIME_OUT", 10000);
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::Constructor");
        }

        /// <summary>
        /// Runs until Stop clears m_bIsRuning. Each pass rechecks every domain's offline list and
        /// then waits for one span on the stop event, so a stop ends the wait at once instead of
        /// after up to 5 minutes.
        /// </summary>
        public void RunActiveDirectoryEngine()
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::RunActiveDirectoryEngine");
            List<String> oOffLineList = null;
            string[] arrDomainKey = null;
            do
            {
                // The keys are copied under the lock so that InvokeActiveDirectory can add a new
                // domain through GetOffLineList while this pass walks the copy.
                lock (m_OffLineList)
                {
                    arrDomainKey = new string[m_OffLineList.Count];
                    m_OffLineList.Keys.CopyTo(arrDomainKey, 0);
                }
                if (arrDomainKey.Length > 0)
                {
                    foreach (string szKey in arrDomainKey)
                    {
                        lock (m_OffLineList)
                        {
                            // Only the list reference is taken under the dictionary lock;
                            // ChakeOffLinePerDomain locks the list itself while it reads and
                            // changes it.
                            oOffLineList = m_OffLineList[szKey];
                        }
                        ChakeOffLinePerDomain(szKey, oOffLineList);
                        // A stop ends the pass between domains, so at most the domain in progress
                        // is finished.
                        if (m_bIsRuning == false)
                        {
                            break;
                        }
                    }
                }
                // PrivateMemorySize64 is the process's private memory in bytes.
                Log4cplus.INFO_LogMessage(string.Format("{0} finsh Work :Memorey Use {1}", GetType().Name, System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64));
                if (m_bIsRuning == true)
                {
                    m_oStopEvent.WaitOne(this.m_iSpanSleepTime);
                }
            } while (m_bIsRuning == true);
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::RunActiveDirectoryEngine");
        }

        /// <summary>
        /// Pings every name held for a domain. Names that answer are removed from the list and
        /// queued to the mapping with their address. Names that stay silent remain for the next
        /// pass.
        /// </summary>
        protected void ChakeOffLinePerDomain(string a_szDomain, List<string> a_OffLineList)
        {
            Dictionary<string, string> oVerifyOnLine = new Dictionary<string, string>();
            Dictionary<string, IPAddress> oVerifyComputersList = new Dictionary<string, IPAddress>();
            string[] arrOffLines = null;
            ComputerInfo oComputerInfo = null;

            // The names are copied under the lock and the ping runs outside it, so
            // AppendOnLineList is not blocked while the ping runs.
            lock (a_OffLineList)
            {
                arrOffLines = new string[a_OffLineList.Count];
                a_OffLineList.CopyTo(arrOffLines);
            }

            foreach (string szName in arrOffLines)
            {
                // InvokeFastPingForAD takes a name-to-text map; here the value repeats the name
                // because no operating system text is needed for a recheck.
                oVerifyOnLine.Add(szName, szName);
            }
            // The key goes into the field, not a local, so Stop can unload this app domain while a
            // recheck is under way.
            m_szAppDomainKey = m_oAppDomainPingManager.CreateAppDomain(GetType().Name);
            m_oAppDomainPingManager.InvokeFastPingForAD(m_szAppDomainKey, oVerifyOnLine, ref oVerifyComputersList, m_iPingTimeOut);
            m_oAppDomainPingManager.UnLoadAppDomain(m_szAppDomainKey);

            // The removals and enqueues happen under the list lock so that a concurrent
            // AppendOnLineList sees either the old list or the updated one, never a half-updated
            // list.
            lock (a_OffLineList)
            {
                foreach (string szName in oVerifyComputersList.Keys)
                {
                    a_OffLineList.Remove(szName);
                    oComputerInfo = new ComputerInfo(oVerifyComputersList[szName], szName, a_szDomain, m_iPingTimeOut, m_iDNSTimeOut);
                    m_oNetWorkMapping.Enqueue(oComputerInfo, GetType().Name);
                }
            }
        }

        /// <summary>
        /// Pings DNS names through the app domain whose key is stored in m_szAppDomainKey, and
        /// queues one ComputerInfo for each address that answered. The platform comes from
        /// NetServerGetInfo when that call returns a buffer. The flag is passed by reference so the
        /// ping call reads the current run state.
        /// </summary>
        protected void VerifyOnlineOnline(List<string> a_oDNSNames, string a_szDomainName)
        {
            Dictionary<IPAddress, string> oPingList = new Dictionary<IPAddress, string>();
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::VerifyOnlineOnline");
            if (m_bIsRuning == true)
            {
                m_oAppDomainPingManager.InvokeFastPing(m_szAppDomainKey, a_oDNSNames, ref oPingList, m_iPingTimeOut, ref  m_bIsRuning);
                foreach (IPAddress oIP in oPingList.Keys)
                {
                    if (m_bIsRuning == false)
                    {
                        break;
                    }
                    ComputerInfo oComputer = new ComputerInfo(oIP, oPingList[oIP], a_szDomainName, m_iPingTimeOut, m_iDNSTimeOut);
                    IntPtr bufptr = IntPtr.Zero;
                    // Level 101 returns a SERVER_INFO_101 record. When bufptr stays zero, OSType
                    // keeps the value set by the ComputerInfo constructor.
                    ExternCalls.NetServerGetInfo(oIP.ToString(), 101, ref bufptr);
                    if (bufptr != IntPtr.Zero)
                    {
                        SERVER_INFO_101 info_101 = (SERVER_INFO_101)Marshal.PtrToStructure(bufptr, typeof(SERVER_INFO_101));
                        // PtrToStructure has already copied the record into a managed value, so
                        // the native buffer can be freed before the platform id is read.
                        ExternCalls.NetApiBufferFree(bufptr);
                        oComputer.OSType = (PlatformId)info_101.sv101_platform_id;
                    }
                    m_oNetWorkMapping.Enqueue(oComputer, GetType().Name);
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::VerifyOnlineOnline");
        }

        /// <summary>
        /// Blocks the caller for at most m_iActiveDirectoryThreadTimeout ms. WaitAny returns 0 when
        /// the worker sets its finish event and 1 when the stop event is set. After a timeout or a
        /// stop, the worker keeps running and can still add to a_oComputerNameList after this
        /// method returns.
        /// </summary>
        public void InvokeActiveDirectoryThread(getNds a_oXSDNdsRequest, List<ComputerInfo> a_oComputerNameList, Dictionary<string, string> a_oIgnorDictionaryList)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::InvokeActiveDirectoryThread");
            Thread objWorkingThread = new Thread(new ParameterizedThreadStart(InvokeActiveDirectory));
            AutoResetEvent oFinishEvent = new AutoResetEvent(false);
            // Thread start takes one object, so the request, result list, ignore map and finish
            // event travel as a four-element array in the order InvokeActiveDirectory unpacks
            // them.
            object[] Args = new object[4] { a_oXSDNdsRequest, a_oComputerNameList, a_oIgnorDictionaryList, oFinishEvent };
            int iResult = 0;
            objWorkingThread.Start(Args);
            WaitHandle[] oWaitHandle = new WaitHandle[2] { oFinishEvent, m_oStopEvent };
            iResult = WaitHandle.WaitAny(oWaitHandle, m_iActiveDirectoryThreadTimeout);
            switch (iResult)
            {
                case WaitHandle.WaitTimeout:
                    Log4cplus.INFO_LogMessage("Thead timeout happed in InvokeActiveDirectoryThread");
                    break;
                case 0:
                    Log4cplus.INFO_LogMessage("Thead finish on time");
                    break;
                case 1:
                    Log4cplus.INFO_LogMessage("Shutdown Event been call");
                    break;
                default:
                    break;
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::InvokeActiveDirectoryThread");
        }

        /// <summary>
        /// Runs on the thread started by InvokeActiveDirectoryThread. It sets the finish event once
        /// the domain has been read, filtered, pinged and merged, and also when no password was
        /// obtained, so the waiter is released without a timeout in those cases.
        /// </summary>
        public void InvokeActiveDirectory(object a_Args)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::InvokeActiveDirectory");
            object[] Args = (object[])a_Args;
            getNds oXSDNdsRequest = (getNds)Args[0];
            List<ComputerInfo> oComputerNameList = (List<ComputerInfo>)Args[1];
            Dictionary<string, string> oIgnorDictionaryList = (Dictionary<string, string>)Args[2];
            AutoResetEvent oFinishEvent = (AutoResetEvent)Args[3];
            string szDomain = null;
            string szUserName = null;
            string szPassword = null;
            Dictionary<string, string> oDomainComputers = null;
            Dictionary<string, IPAddress> oOnLineComputersList = new Dictionary<string, IPAddress>();
            List<string> oOffLineComputersInDomain = null;

            Log4cplus.INFO_LogMessage(string.Format("Asset That Found {0}", oComputerNameList.Count));
            // The domain is upper-cased so the same domain written in any case maps to one key in
            // m_OffLineList.
            szDomain = oXSDNdsRequest.GetHostsByDomain.credentials.domain.ToUpper();
            szUserName = oXSDNdsRequest.GetHostsByDomain.credentials.user;
            try
            {
                szPassword = EncryptionTools.DecryptPassword(Convert.FromBase64String(oXSDNdsRequest.GetHostsByDomain.credentials.password));
            }
            catch (FormatException oException)
            {
                // A password that is no Base64 is refused like one that does not decrypt.
                Log4cplus.ERROR_LogMessage(string.Format("Error happed in DecryptPassword System Description {0}", oException.Message));
            }
            
            if (szPassword != null)
            {
                oDomainComputers = GetComputersInDomain(szDomain, szUserName, szPassword);
                // GetComputersInDomain returns an empty dictionary when the LDAP query fails, so a
                // count of 0 covers both an empty domain and an error.
                if (oDomainComputers.Count != 0)
                {
                    Log4cplus.INFO_LogMessage(string.Format("Asset From ActiveDirectory {0}",oDomainComputers.Count));
                    // The returned list is the same object stored in m_OffLineList, so names added
                    // to it below are seen by the recheck loop.
                    oOffLineComputersInDomain = GetOffLineList(szDomain);
                    Log4cplus.INFO_LogMessage(string.Format("Asset That  Offline {0}", oOffLineComputersInDomain.Count));
                    FilterComputersInDomain(oDomainComputers, oComputerNameList, oIgnorDictionaryList, oOffLineComputersInDomain);
                    Log4cplus.INFO_LogMessage(string.Format("Asset For Ping {0}", oDomainComputers.Count));
                    VerifyOnlineOnline(oDomainComputers, ref oOnLineComputersList);
                    Log4cplus.INFO_LogMessage(string.Format("Asset that Return From Ping {0}", oOnLineComputersList.Count));
                    AppendOnLineList(oDomainComputers, oOnLineComputersList, oComputerNameList, (OSDFilterType)oXSDNdsRequest.GetHostsByDomain.listType,
                        oOffLineComputersInDomain, szDomain);
                }
            }
            oFinishEvent.Set();
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::InvokeActiveDirectory");
        }

        /// <summary>
        /// Decrypts with TripleDES in ECB mode with PKCS7 padding, using a key built from the ASCII
        /// bytes of a constant string, and reads the result as ASCII. Any failure, such as a wrong
        /// length or bad padding, is logged and null is returned.
        /// </summary>
        protected string DecryptPassword(byte[] a_EncrypPassword)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::DecryptPassword");
            byte[] bKey = Encoding.ASCII.GetBytes("TRIPLE_DES_KEY_PLACEHOLDER");
            TripleDESCryptoServiceProvider m_TripleDESCrypto = null;
            ICryptoTransform m_Decrypter = null;
            byte[] oDesPassword = null;
            string szPassword = null;
            try
            {
                m_TripleDESCrypto = new TripleDESCryptoServiceProvider();
                m_TripleDESCrypto.Key = bKey;
                m_TripleDESCrypto.Mode = CipherMode.ECB;
                m_TripleDESCrypto.Padding = PaddingMode.PKCS7;
                m_Decrypter = m_TripleDESCrypto.CreateDecryptor();
                oDesPassword = m_Decrypter.TransformFinalBlock(a_EncrypPassword, 0, a_EncrypPassword.Length);
                szPassword = Encoding.ASCII.GetString(oDesPassword);
            }
            catch (Exception oException)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error happed in DecryptPassword System Description {0}", oException.Message));
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::DecryptPassword");
            return szPassword;
        }

        /// <summary>
        /// Returns a map from each computer's short name to its operatingSystem value, or an empty
        /// string when that attribute is absent. Any exception is logged and the map built so far
        /// is returned. The searcher, results and entry are released in the finally block on every
        /// path.
        /// </summary>
        protected Dictionary<string, string> GetComputersInDomain(string a_szDomain, string a_szUserName, string a_szPassword)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::GetComputersInDomain");
            string szLDAP = null;
            DirectoryEntry oDirectoryEntry = null;
            DirectorySearcher oSearcher = null;
            SearchResultCollection oAllComputers = null;
            string[] arrNames = null;
            int iEqualsIndex = 0;
            string szChildName = null;
            string szPlatformId = string.Empty;
            ResultPropertyValueCollection oOsPropery = null;
            Dictionary<string, string> oDomainComputers = new Dictionary<string, string>();

            // Call BuildLDAPPath to build the LDAP string
            // parameter a_szDomain is the name of the domain 
            // up that is trying to be browsed.
            try
            {
                szLDAP = BuildLDAPPath(a_szDomain);
                // Create new Directory Entry using the LDAP path
                // and the login information passed in.
                oDirectoryEntry = new DirectoryEntry(szLDAP, a_szUserName, a_szPassword);
                // Search the current DirectoryEntry using a 
                // directory object searcher.
                oSearcher = new DirectorySearcher(oDirectoryEntry);
                // Matches every directory object whose objectCategory is computer, with no other
                // condition.
                oSearcher.Filter = "(&(ObjectCategory=computer))";
                // Get everything found with the search and put it into the SearchResultCollection object.
                oAllComputers = oSearcher.FindAll();

                // Iterate through the collection called oAllComputers.
                foreach (SearchResult oComputerResult in oAllComputers)
                {
                    szChildName = string.Empty;
                    szPlatformId = string.Empty;
                    // The path is the LDAP path. 
                    // Split it into substrings using the commas for separation.
                    char[] delimiterChars = { ',' };
                    arrNames = oComputerResult.Path.Split(delimiterChars);

                    // Look for child name after the ( = ) character.
                    iEqualsIndex = arrNames[0].LastIndexOf('=');
                    // A first part without '=' gives no name, so that result is skipped.
                    if (iEqualsIndex != -1)
                    {
                        szChildName = arrNames[0].Substring(iEqualsIndex + 1);
                        // Look for Platform Version
                        // OperatingSystem property
                        try
                        {
                            oOsPropery = oComputerResult.Properties["operatingsystem"];
                            if ((oOsPropery != null) && (oOsPropery.Count > 0))
                            {
                                // Only the first value is kept; AppendOnLineList later checks it
                                // for the word windows.
                                szPlatformId = oOsPropery[0].ToString();
                            }
                        }
                        catch (Exception exc)
                        {
                            exc.Message.ToString();
                        }
                        // Computers of one name in several containers are listed once.
                        if (!oDomainComputers.ContainsKey(szChildName))
                        {
                            oDomainComputers.Add(szChildName, szPlatformId);
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error happend in GetComputersInDomain -Domain {0} UserName {1} System Description {2}", a_szDomain, a_szUserName, exc.Message));
            }
            finally
            {
                if (oAllComputers != null)
                {
                    oAllComputers.Dispose();
                }
                if (oSearcher != null)
                {
                    oSearcher.Dispose();
                }
                if (oDirectoryEntry != null)
                {
                    oDirectoryEntry.Close();
                    oDirectoryEntry.Dispose();
                }              
            }

            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::GetComputersInDomain");
            return oDomainComputers;
        }

        protected string BuildLDAPPath(string a_szDomain)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::BuildLDAPPath");
            IntPtr pBuffer = IntPtr.Zero;
            uint pdwEntriesRead = 0;
            uint pdwTotalEntries = 0;
            const uint sv101_type = 8;

            SERVER_INFO_101 oDomainFound;
            string szGetLDAPPath = null;

            // UInt32.MaxValue as the preferred length lets the call allocate as much as it needs
            // for every entry.
            ExternCalls.NetServerEnum(null, 101, out pBuffer, UInt32.MaxValue,
                out pdwEntriesRead, out pdwTotalEntries, sv101_type, a_szDomain, new IntPtr(0));
            if (pBuffer != IntPtr.Zero && pdwTotalEntries > 0)
            {
                oDomainFound = (SERVER_INFO_101)Marshal.PtrToStructure(pBuffer, typeof(SERVER_INFO_101));
                ExternCalls.NetApiBufferFree(pBuffer);
                szGetLDAPPath = string.Format("LDAP://{0}", oDomainFound.sv101_name);
            }
            else
            {
                szGetLDAPPath = string.Format("LDAP://{0}", a_szDomain);
            }
            Log4cplus.INFO_LogMessage(string.Format("LDAP Path {0}", szGetLDAPPath));
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::BuildLDAPPath");
            return szGetLDAPPath;
        }

        /// <summary>
        /// Gets the domain's offline list, or creates and registers an empty one. The check and the
        /// add happen under one lock, so two workers for the same domain share a single list.
        /// </summary>
        protected List<string> GetOffLineList(string a_szDomain)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::GetOffLineList");
            List<string> oOffLineList = null;
            lock (m_OffLineList)
            {
                if (m_OffLineList.ContainsKey(a_szDomain))
                {
                    oOffLineList = m_OffLineList[a_szDomain];
                }
                else
                {
                    oOffLineList = new List<string>();
                    m_OffLineList.Add(a_szDomain, oOffLineList);
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::GetOffLineList");
            return oOffLineList;
        }

        /// <summary>
        /// Narrows a_oDomainComputers in place to names that still need a ping. Names already found
        /// by other scans, names in the ignore map and names known to be offline are removed.
        /// Example: AD gives A, B, C, D; A is in the online list and C in the offline list, so B
        /// and D remain.
        /// </summary>
        protected void FilterComputersInDomain(Dictionary<string, string> a_oDomainComputers, List<ComputerInfo> a_OnlineList,
            Dictionary<string, string> a_oIgnorDictionaryList, List<string> a_OffLineComputersInDomain)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::FilterComputersInDomain");
            string szNetBiosName = null;
            // The online list is locked because other threads may add to it while it is being
            // enumerated here.
            lock (a_OnlineList)
            {
                foreach (ComputerInfo oComputerInfo in a_OnlineList)
                {
                    szNetBiosName = oComputerInfo.NetBiosName;
                    if (a_oDomainComputers.ContainsKey(szNetBiosName) == true)
                    {
                        a_oDomainComputers.Remove(szNetBiosName);
                    }
                }
            }
            foreach (string szKey in a_oIgnorDictionaryList.Keys)
            {
                if (a_oDomainComputers.ContainsKey(szKey) == true)
                {
                    a_oDomainComputers.Remove(szKey);
                }
            }
            foreach (string szKey in a_OffLineComputersInDomain)
            {
                if (a_oDomainComputers.ContainsKey(szKey) == true)
                {
                    a_oDomainComputers.Remove(szKey);
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::FilterComputersInDomain");
        }

        /// <summary>
        /// Pings the filtered names in a fresh app domain. The app domain is unloaded right after
        /// the ping, and the stored key is then cleared.
        /// </summary>
        protected void VerifyOnlineOnline(Dictionary<string, string> a_oDomainComputers, ref Dictionary<string, IPAddress> a_OnLineComputersList)
        {
            string szAppDomainName = null;
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::VerifyOnlineOnline");
            szAppDomainName = m_oAppDomainPingManager.CreateAppDomain(GetType().Name);
            m_oAppDomainPingManager.InvokeFastPingForAD(szAppDomainName, a_oDomainComputers, ref a_OnLineComputersList, m_iPingTimeOut);
            m_oAppDomainPingManager.UnLoadAppDomain(szAppDomainName);
            m_szAppDomainKey = string.Empty;
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::VerifyOnlineOnline");
        }

        /// <summary>
        /// Merges the ping results. An answering name whose address the mapping does not know
        /// becomes a new ComputerInfo that is queued and, when it passes the OS filter, returned to
        /// the caller. An answering name with a known address only adds its name and refreshes the
        /// access time. Silent names join the domain's offline list.
        /// </summary>
        protected void AppendOnLineList(Dictionary<string, string> a_oDomainComputers, Dictionary<string, IPAddress> a_OnLineComputersList,
            List<ComputerInfo> a_oComputerNameList, OSDFilterType a_eOSFilter, List<string> a_OffLineComputersInDomain, string a_szDomainName)
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::AppendOnLineList");
            ComputerInfo oComputerInfo = null;
            IPAddress oAddress = null;

            foreach (string szName in a_oDomainComputers.Keys)
            {
                if (a_OnLineComputersList.ContainsKey(szName) == true)
                {
                    oAddress = a_OnLineComputersList[szName];
                    oComputerInfo = m_oNetWorkMapping.GetComputerInfo(ref oAddress);
                    if (oComputerInfo == null)
                    {   
                        oComputerInfo = new ComputerInfo(oAddress, szName, a_szDomainName, m_iPingTimeOut, m_iDNSTimeOut);
                        oComputerInfo.LastAcessTime = DateTime.Now;
                        // The match ignores case: an operatingSystem value such as Windows 10 Pro
                        // contains windows, so the computer is marked eWindows. Any other value
                        // leaves PlatformID as the constructor set it.
                        if (a_oDomainComputers[szName].ToLower().IndexOf(@"windows") != -1)
                        {
                            oComputerInfo.PlatformID = OSDFilterType.eWindows;
                        }

                        // The computer is always queued to the mapping, but it goes into the
                        // caller's list only for eAll or an exact platform match, so with eWindows
                        // a non-Windows host is mapped but not returned.
                        if ((a_eOSFilter == OSDFilterType.eAll) || (a_eOSFilter == oComputerInfo.PlatformID))
                        {
                            // The caller may already read the list after its wait timed out.
                            lock (a_oComputerNameList)
                            {
                                a_oComputerNameList.Add(oComputerInfo);
                            }
                        }
                        m_oNetWorkMapping.Enqueue(oComputerInfo, GetType().Name);
                    }
                    else
                    {
                        oComputerInfo.AdditionalName = szName;
                        oComputerInfo.LastAcessTime = DateTime.Now;
                    }
                }
                else
                {
                    // Locked because the recheck loop may be copying or pruning this same list at
                    // the same time.
                    lock (a_OffLineComputersInDomain)
                    {
                        a_OffLineComputersInDomain.Add(szName);
                    }
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::AppendOnLineList");
        }

        public AppDomainPingManager AppDomainManager
        {
            set
            {
                m_oAppDomainPingManager = value;
            }
        }

        /// <summary>
        /// A second Start while running does nothing, so there is never a second loop thread.
        /// </summary>
        public override void Start()
        {
            if (m_bIsRuning == true)
            {
                return;
            }
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::Start");
            m_bIsRuning = true;
            // The stop signal of an earlier stop is cleared, so the waits wait again.
            m_oStopEvent.Reset();
            m_oWoringThread = new Thread(RunActiveDirectoryEngine);
            // When recheck is disabled the thread is created but not started, and the offline
            // lists are then only filled and never pinged again.
            if(this.m_bActiveDirectoryDeadIPRecheck !=0)
            {
                m_oWoringThread.Start();
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::Start");
        }

        public override void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter ActiveDirectoryEngine::Stop");
            // The flag is cleared before the event is set, so a loop woken by the event sees the
            // stop and exits instead of starting another pass.
            m_bIsRuning = false;
            m_oStopEvent.Set();
            if (m_szAppDomainKey != null)
            {
                m_oAppDomainPingManager.UnLoadAppDomain(m_szAppDomainKey);
            }
            // The condition matches the one in Start, because Join on a thread that was never
            // started throws ThreadStateException.
            if (this.m_bActiveDirectoryDeadIPRecheck != 0)
            {
                m_oWoringThread.Join();
            }
            Log4cplus.DEBUG_LogMessage("Exit ActiveDirectoryEngine::Stop");
        }

        /// <summary>
        /// Sets the stop event ahead of Stop, so the recheck wait and any
        /// InvokeActiveDirectoryThread wait return early.
        /// </summary>
        public override void PreparationToStop()
        {
            base.PreparationToStop();
            m_oStopEvent.Set();
        }

    }
}

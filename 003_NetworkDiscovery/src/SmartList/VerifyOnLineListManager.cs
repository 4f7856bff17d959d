/*
 * Decides which computers in a list count as online and answers with their IP strings or their
 * distinct names. The public VerifyOnLine first empties the shared sorted map. It then either
 * accepts every entry unchecked when the list reaches the configured size, or splits the list into
 * recently seen entries, which are accepted at once, and the rest, which are pinged in a separate
 * application domain and matched back by IP. BuildDNSList fills the same map without any check.
 * Enqueue and the OnlineComputersList property also use that map and lock it while they touch it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using NetworkDiscovery.DiscoveryEngine.IPRange;
using NetworkDiscovery.UnmanagedInterface;
using System.Configuration;
namespace NetworkDiscovery.SmartList
{
    class VerifyOnLineListManager : INetWorkMapping, IDisposable
    {

        /// <summary>
        /// Key and value are the same object; ordering and duplicate detection follow
        /// ComputerInfo's own comparison.
        /// </summary>
        SortedDictionary<ComputerInfo, ComputerInfo> m_oOnlineComputersList;
        /// <summary>
        /// List size from which pinging is skipped.
        /// </summary>
        int m_iMaxMachineForVerifyOnLine;
        AppDomainPingManager m_oAppDomainPingManager;

        public VerifyOnLineListManager(int a_iPingTimeOut, AppDomainPingManager a_oAppDomainPingManager)
        {
            Log4cplus.DEBUG_LogMessage("Enter VerifyOnLineListManager::Constructor");
            m_oOnlineComputersList = new SortedDictionary<ComputerInfo, ComputerInfo>();

            m_oAppDomainPingManager = a_oAppDomainPingManager;

            // A missing, empty or non-numeric setting gives 2000; for example, "500" gives 500 and
            // "abc" gives 2000.
            string l_szMAX_MACHINE_VERIFY_ON_LINE = ConfigurationManager.AppSettings["MAX_MACHINE_FOR_VERIFY_ON_LINE"];
            if (l_szMAX_MACHINE_VERIFY_ON_LINE == null || l_szMAX_MACHINE_VERIFY_ON_LINE.Length == 0)
            {
                m_iMaxMachineForVerifyOnLine = 2000;
            }
            else
            {
                // TryParse leaves 0 in the field on failure, so the fallback has to be written
                // back.
                if (!int.TryParse(l_szMAX_MACHINE_VERIFY_ON_LINE, out m_iMaxMachineForVerifyOnLine))
                {
                    m_iMaxMachineForVerifyOnLine = 2000;
                }
            }
             Log4cplus.DEBUG_LogMessage("Exit VerifyOnLineListManager::Constructor");
        }



        #region IDisposable Members

        public void Dispose()
        {
        }
                     
        #endregion

        /// <summary>
        /// Splits the input, pings the uncertain part, and moves computers confirmed by the ping
        /// from the caller's list into the online map.
        /// </summary>
        protected void VerifyOnLine(List<ComputerInfo> a_oComputerInfoList, bool bChakeTime)
        {
            Log4cplus.DEBUG_LogMessage("Enter VerifyOnLineListManager::VerifyOnLine" );

            Dictionary<IPAddress, string> dictioney = new Dictionary<IPAddress, string>();
            string l_szDomainName = null;

                for(int t=0;t<a_oComputerInfoList.Count;t++)
                {
                    // With the time check on, an entry seen 30 seconds ago is accepted without a
                    // ping, while one seen two minutes ago is queued for pinging.
                    if (bChakeTime)
                    {
                        DateTime l_oDateTime = DateTime.Now;

                        if ((l_oDateTime - a_oComputerInfoList[t].LastAcessTime).TotalMinutes < 1)
                        {
                            if (!m_oOnlineComputersList.ContainsKey(a_oComputerInfoList[t]))
                                m_oOnlineComputersList.Add(a_oComputerInfoList[t], a_oComputerInfoList[t]);
                            else
                                Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer {0},{1}", a_oComputerInfoList[t].Name, a_oComputerInfoList[t].IP.ToString()));
                        }
                        else
                        {
                            // Keyed by IP, so a second computer with the same address is logged
                            // and not pinged twice.
                            if (!dictioney.ContainsKey(a_oComputerInfoList[t].IP))
                                dictioney.Add(a_oComputerInfoList[t].IP, a_oComputerInfoList[t].IP.ToString());
                            else
                                Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer {0},{1}", a_oComputerInfoList[t].Name, a_oComputerInfoList[t].IP.ToString()));
                        }
                    }
                    else
                    {
                        if (!dictioney.ContainsKey(a_oComputerInfoList[t].IP))
                        dictioney.Add(a_oComputerInfoList[t].IP, a_oComputerInfoList[t].IP.ToString());
                        else
                         Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer {0},{1}", a_oComputerInfoList[t].Name, a_oComputerInfoList[t].IP.ToString()));
                    }
                }

           // The app domain is created only when there is something to ping, and it is unloaded
           // right after the single ping call.
           if (dictioney.Count > 0)
           {
               l_szDomainName = m_oAppDomainPingManager.CreateAppDomain(GetType().Name);
              
               // The dictionary is passed by ref; whichever IPs are still keys after the call are
               // treated as online below.
               m_oAppDomainPingManager.InvokeFastPing(l_szDomainName, ref dictioney, true);

               m_oAppDomainPingManager.UnLoadAppDomain(l_szDomainName);
           }
           
           
           // For each remaining IP, the first list entry that compares equal to it and is not yet
           // in the map is accepted.
           foreach (IPAddress l_pItem in dictioney.Keys)
           {
               for (int i1 = 0; i1 < a_oComputerInfoList.Count; i1++)
               {
                   if (a_oComputerInfoList[i1].CompareTo(l_pItem) == 0)
                   {
                       if (!m_oOnlineComputersList.ContainsKey(a_oComputerInfoList[i1]))
                       {
                           m_oOnlineComputersList.Add(a_oComputerInfoList[i1], a_oComputerInfoList[i1]);
                           // Stamped so that a later call with the time check accepts this
                           // computer without a ping.
                           a_oComputerInfoList[i1].LastAcessTime = DateTime.Now;
                           // Removing and then breaking keeps the index loop valid. Entries
                           // confirmed here leave the caller's list, while entries accepted by
                           // time stay in it.
                           a_oComputerInfoList.RemoveAt(i1);
                           break;
                       }
                       else
                           Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer {0}:{1}", a_oComputerInfoList[i1].Name, a_oComputerInfoList[i1].IP.ToString()));
                       
                   }
               }
           }

           dictioney.Clear();
           dictioney = null;

           Log4cplus.DEBUG_LogMessage("Exit VerifyOnLineListManager::VerifyOnLine");
         
        }

        /// <summary>
        /// The online map is rebuilt from empty on every call, so earlier results and computers
        /// added through Enqueue are dropped.
        /// </summary>
        public getNdsResp VerifyOnLine(List<ComputerInfo> a_oComputerInfoList, bool a_bReturnDNSNames, bool bChakeTime)
        {
            Log4cplus.DEBUG_LogMessage("Enter VerifyOnLineListManager::VerifyOnLine_public"); 
            getNdsResp l_oRetVal = null;

            this.m_oOnlineComputersList.Clear();

            // Large lists are accepted whole: with the default 2000, a list of 2500 returns all
            // 2500, less duplicates, and the caller's list is emptied. A setting of 0 or less
            // sends every list down this path.
            if (a_oComputerInfoList.Count >= m_iMaxMachineForVerifyOnLine)
            {
                foreach (ComputerInfo l_pItem in a_oComputerInfoList)
                {
                    if (!m_oOnlineComputersList.ContainsKey(l_pItem))
                        m_oOnlineComputersList.Add(l_pItem, l_pItem);
                    else
                        Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer Info in List {0}:{1}", l_pItem.Name, l_pItem.IP.ToString()));
                }
                
                a_oComputerInfoList.Clear();
            }
            else
            {
                VerifyOnLine(a_oComputerInfoList,bChakeTime);
            }
            

            int iCont = 0;

            if (!a_bReturnDNSNames)
            {
                l_oRetVal = new getNdsResp();

                // IPs come out in the map's sorted order.
                l_oRetVal.ndsRespList =  new String[m_oOnlineComputersList.Values.Count];

                foreach (ComputerInfo l_pItem in m_oOnlineComputersList.Values)
                {
                    l_oRetVal.ndsRespList[iCont++] = l_pItem.IP.ToString();
                }

            }
            else
            {
                // Names mode returns the distinct NetBIOS and additional names instead of
                // addresses.
                l_oRetVal = ChakeDuplicateNames();
            }

            Log4cplus.DEBUG_LogMessage("Exit VerifyOnLineListManager::VerifyOnLine_public"); 
            return l_oRetVal;
        }

        /// <summary>
        /// Gives the same output as the names mode, but no entry is pinged or time-checked.
        /// </summary>
        public getNdsResp BuildDNSList(List<ComputerInfo>  a_oComputerInfoList)
        {
            Log4cplus.DEBUG_LogMessage("Enter VerifyOnLineListManager::BuildDNSList"); 
            this.m_oOnlineComputersList.Clear();

            getNdsResp l_oRetVal = null;

            foreach (ComputerInfo l_pItem in a_oComputerInfoList)
            {
                if (!m_oOnlineComputersList.ContainsKey(l_pItem))
                     m_oOnlineComputersList.Add(l_pItem, l_pItem);
                else
                    Log4cplus.INFO_LogMessage(string.Format("Duplicate Computer {0},{1}", l_pItem.Name, l_pItem.IP.ToString()));
            }

            l_oRetVal = ChakeDuplicateNames();

            Log4cplus.DEBUG_LogMessage("Exit VerifyOnLineListManager::BuildDNSList"); 
            return l_oRetVal;
        }

        /// <summary>
        /// Gathers each computer's NetBIOS name and, when present, its additional name, keeping
        /// each distinct string once. For example, two computers named PC1, one of which has the
        /// additional name PC1-A, give two strings.
        /// </summary>
        protected getNdsResp ChakeDuplicateNames()
        {
            Log4cplus.DEBUG_LogMessage("Enter VerifyOnLineListManager::ChakeDuplicateNames");  
            Dictionary<string, string> l_oDNSNames = new Dictionary<string, string>();
            string l_szData = null;
            string l_szAdditonData = null;

            foreach (ComputerInfo l_pItem in m_oOnlineComputersList.Values)
            {
                l_szData = l_pItem.NetBiosName;
                l_szAdditonData = l_pItem.AdditionalName;
                
                    if (!l_oDNSNames.ContainsKey(l_szData))
                    {
                        l_oDNSNames.Add(l_szData, l_szData);
                    }

                // A null additional name is skipped.
                if (l_szAdditonData != null)
                {
                    if (!l_oDNSNames.ContainsKey(l_szAdditonData))
                    {
                        l_oDNSNames.Add(l_szAdditonData, l_szAdditonData);
                    }
                }
               
            }

            getNdsResp l_oRetVal = new getNdsResp();

            l_oRetVal.ndsRespList = new String[l_oDNSNames.Count];

            l_oDNSNames.Values.CopyTo(l_oRetVal.ndsRespList, 0);

            Log4cplus.DEBUG_LogMessage("Exit VerifyOnLineListManager::ChakeDuplicateNames");  
            return l_oRetVal;
        }

        /// <summary>
        /// The engine name is written onto the argument even when an equal computer is already
        /// stored; in that case the stored entry is kept unchanged.
        /// </summary>
        public void Enqueue(ComputerInfo a_oNewComputer, string  a_EngineName)
        {
            a_oNewComputer.EngineName = a_EngineName;

            lock (m_oOnlineComputersList)
            {
                if (!m_oOnlineComputersList.ContainsKey(a_oNewComputer))
                    m_oOnlineComputersList.Add(a_oNewComputer, a_oNewComputer);
            }
        }

        /// <summary>
        /// Returns a new array copied under the lock, so later map changes don't alter it; its
        /// elements are the stored objects themselves.
        /// </summary>
        public ComputerInfo[] OnlineComputersList
        {
            get
            {
                ComputerInfo[] l_oRetVal = null;

                lock (m_oOnlineComputersList)
                {
                    l_oRetVal = new ComputerInfo[m_oOnlineComputersList.Count];

                    m_oOnlineComputersList.Values.CopyTo(l_oRetVal, 0);
                }
                return l_oRetVal;
            }
        }
    }
}

/*
 * Repeatedly asks the Windows NetServerEnum API for a list of names, gathered into a locked
 * dictionary as domains, then asks for the servers of each known domain and enqueues a
 * ComputerInfo per entry into the network mapping. The last computer of the last domain is flagged
 * with SignalToSave. Between passes the worker waits on a manual-reset event for a configured
 * span, which is shorter after a failed domain query. Every native buffer is read into managed
 * structures and then freed with NetApiBufferFree.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.DiscoveryEngine.NetServerEnum
{
    class NetServerEnumEngine: INetWorkSanner
    {
        /// <summary>
        /// Keys and values are both the domain name; entries are only ever added, so each domain
        /// seen once is enumerated on every later pass.
        /// </summary>
        private Dictionary<String, String> m_DomainList;  // Adding and copying lock on the dictionary
        private Thread m_WoringThread;
        /// <summary>
        /// Manual-reset: once set by Stop or PreparationToStop it stays signaled, so every later
        /// wait returns at once until Start resets it.
        /// </summary>
        private ManualResetEvent m_oEvent;
        private SmartList.NetWorkMapping m_oNetWorkMapping;
 
        public NetServerEnumEngine( SmartList.NetWorkMapping a_oNetWorkMapping)
        {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::Constructor");
            m_DomainList = new Dictionary<string, string>();
            m_iSpanSleepTime = 1000 * 60 * 60;// one Hour
            m_oEvent = new ManualResetEvent(false);
            m_oNetWorkMapping = a_oNetWorkMapping;
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::Constructor");

        }
       
       /// <summary>
       /// Worker loop: each pass refreshes the domain list, enumerates the computers of every known
       /// domain, then waits. A failed domain query shortens the wait to the error span, but the
       /// computers of domains already known are still enumerated.
       /// </summary>
       public void RunNetServerEnum()
       {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::RunNetServerEnum");

            do
            {
                if (this.GetDomains())
                {
                    m_iSpanSleepTime = ReadTimeOutVaueFromConfig("NET_SERVER_ENUM_SPAN_TIME", 1000 * 60 * 60); // One Hour
                    InvokeSuccessOperation();
                }
                else
                {
                    m_iSpanSleepTime = ReadTimeOutVaueFromConfig("NET_SERVER_ENUM_ERROR_SPAN_TIME", 1000 * 60 * 3); // Three minutes
                }
                // iLoops counts domains so that only the last one is called with a_bIsLast true;
                // with three domains, the third call gets true, and an empty list makes no calls.
                int iLoops = 0;
                foreach (String szDomainName in m_DomainList.Values)
                {
                    iLoops++;
                    if (iLoops == m_DomainList.Values.Count)
                    {
                        this.GetComputersList(szDomainName,true);
                    }
                    else
                    {
                        this.GetComputersList(szDomainName,false);
                    }
                    
                    if (false == m_bIsRuning)
                    {
                        break;
                    }
                }

                Log4cplus.INFO_LogMessage(string.Format("{0} finsh Work :Memorey Use {1}", this.GetType().Name, System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64));
                // Waits the chosen span in milliseconds, or returns at once when the stop event is
                // set.
                m_oEvent.WaitOne(m_iSpanSleepTime);
                
            } while (true == m_bIsRuning);
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::RunNetServerEnum");

        }
        /// <summary>
        /// Copies a_uiNmberOfItems structures from a native buffer laid out as a contiguous array,
        /// stepping by the marshalled size of SERVER_INFO_101. It must run before the buffer is
        /// freed; zero items give an empty array.
        /// </summary>
        private SERVER_INFO_101 [] ExtractStructArray( IntPtr a_pBuffer, uint a_uiNmberOfItems)
        {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::ExtractStructArray");
            SERVER_INFO_101 tTempStruct = new SERVER_INFO_101();
            SERVER_INFO_101 [] oServerInfoArray = null;

            Int64 iIncrement = Marshal.SizeOf(tTempStruct);
            IntPtr _Addr = a_pBuffer;
            oServerInfoArray = new SERVER_INFO_101[a_uiNmberOfItems];

            for (uint i = 0; i < a_uiNmberOfItems; i++)
            {
                oServerInfoArray[i] = (SERVER_INFO_101)Marshal.PtrToStructure(_Addr, typeof(SERVER_INFO_101));
                // With a structure size of s bytes, entry i is read at the buffer address plus i ×
                // s.
                _Addr = new IntPtr(_Addr.ToInt64() + iIncrement);
            }
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::ExtractStructArray");

            return oServerInfoArray;

        }
        /// <summary>
        /// Calls NetServerEnum with no server name and the type mask in sv101_type, then adds each
        /// name not already present to m_DomainList under its lock. It returns false only when the
        /// call returns nonzero, so a zero return with no buffer still counts as success.
        /// </summary>
        protected bool GetDomains()
        {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::GetDomains");
            IntPtr pBuffer = IntPtr.Zero;
            uint byteSpceNeed = 0xFFFFFFFF;//MAX_PREFERRED_LENGTH;
            uint uiNumOfElements = 0;
            uint uiOutTotalCount = 0;
            uint sv101_type = 0x80000000;
            IntPtr iResumeHandle = IntPtr.Zero;
            SERVER_INFO_101[] arrServerInfo = null;
            int iRetVal;
            bool bRetVal = true; //Good News Every time
            iRetVal = ExternCalls.NetServerEnum(null, 101, out pBuffer, byteSpceNeed, out uiNumOfElements, out uiOutTotalCount, sv101_type, null, IntPtr.Zero);

            // Any nonzero return is treated as failure and no names are read; the buffer is still
            // freed below if one was returned.
            if (0 != iRetVal)
            {
                Log4cplus.ERROR_LogMessage(string.Format("Error in Found Domains list. System Errorcode {0}", iRetVal));
                bRetVal = false;
            }
            else
            {
                if (IntPtr.Zero != pBuffer)
                {
                    // uiNumOfElements, the count actually placed in the buffer, bounds the read;
                    // the total count is not used.
                    arrServerInfo = this.ExtractStructArray(pBuffer, uiNumOfElements);
                    Log4cplus.INFO_LogMessage(string.Format("Found {0} Domains", arrServerInfo.Length));
                    for (int i = 0; i < arrServerInfo.Length; i++)
                    {
                        // The lock is taken for each insert, the same lock DomainsList takes, so
                        // readers on other threads never see the dictionary mid-change.
                        lock (m_DomainList)
                        {
                            if (false == m_DomainList.ContainsKey(arrServerInfo[i].sv101_name))
                            {
                                m_DomainList.Add(arrServerInfo[i].sv101_name, arrServerInfo[i].sv101_name);
                            }
                        }
                        if (false == m_bIsRuning)
                        {
                            break;
                        }
                    }

                }
            }
            // The buffer is freed on every path where one was returned, after all reads from it
            // are done.
            if (IntPtr.Zero != pBuffer)
            {
                //Release The Memory
                ExternCalls.NetApiBufferFree(pBuffer);
            }
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::GetDomains");
            return bRetVal;
        }
        /// <summary>
        /// Enumerates the servers of one domain and enqueues a ComputerInfo for each, built from
        /// the name, the domain and the ping and DNS time-outs, with OSType taken from the reported
        /// platform id. When a_bIsLast is true, the final entry gets SignalToSave, so in a full
        /// pass only the last computer of the last domain carries it.
        /// </summary>
        protected void  GetComputersList(String a_szDomainName,Boolean a_bIsLast)
        {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::GetComputersList");
            
            IntPtr pBuffer = IntPtr.Zero;
            uint byteSpceNeed = 0xFFFFFFFF;//MAX_PREFERRED_LENGTH;
            uint uiNumOfElements = 0;
            uint uiOutTotalCount = 0;
            uint sv101_type = 0x0FFFFFFF; // This Mact proimery "workstation" and "back office" and ohter remote server less import
            int iRetVal;
            SERVER_INFO_101[] arrServerInfo = null;
            iRetVal = ExternCalls.NetServerEnum(null, 101, out pBuffer, byteSpceNeed, out uiNumOfElements, out uiOutTotalCount, sv101_type, a_szDomainName, IntPtr.Zero);

            if (0 == iRetVal)
            {
                // If a stop was requested before reading, the buffer is only freed.
                if (IntPtr.Zero != pBuffer && true == m_bIsRuning)
                {
                    arrServerInfo = this.ExtractStructArray(pBuffer, uiNumOfElements);
                    Log4cplus.INFO_LogMessage(string.Format("Found {0} Computers For Domain {1}", arrServerInfo.Length, a_szDomainName));
                    for (int i = 0; i < arrServerInfo.Length; i++)
                    {
                        SmartList.ComputerInfo oTempComputerInfo =  new SmartList.ComputerInfo(arrServerInfo[i].sv101_name, a_szDomainName, m_iPingTimeOut,m_iDNSTimeOut);
                        oTempComputerInfo.OSType = (PlatformId)arrServerInfo[i].sv101_platform_id;
                        // Example: a last domain with 5 computers flags the entry at index 4.
                        if (true == a_bIsLast && i == arrServerInfo.Length - 1)
                        {
                            oTempComputerInfo.SignalToSave = true;
                        }
                        
                        m_oNetWorkMapping.Enqueue(oTempComputerInfo,this.GetType().Name);
                        if (false == m_bIsRuning)
                        {
                            break;
                        }
                    }

                    Log4cplus.INFO_LogMessage(string.Format("finsh To Process Computers For Domain {0}", a_szDomainName));
                }
            }

            if (IntPtr.Zero != pBuffer)
            {
                 ExternCalls.NetApiBufferFree(pBuffer);
            }
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::GetComputersList");
        }
       /// <summary>
       /// Returns a copy of the names, taken under the lock that the worker adds domains under.
       /// </summary>
       public String [] DomainsList
       {
           get
           {
               lock (m_DomainList)
               {
                   String[] szReturnValue = new String[m_DomainList.Count];
                   m_DomainList.Values.CopyTo(szReturnValue, 0);
                   return szReturnValue;
               }
           }
       }
        public override void Start()
        {
            // A second Start while the engine is running returns at once; otherwise a new thread
            // runs RunNetServerEnum.
            if (true == m_bIsRuning)
            {
                return;
            }
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::Start");
            m_bIsRuning = true;
            // The stop signal of an earlier Stop is cleared, so the waits between passes wait again.
            m_oEvent.Reset();
            m_WoringThread = new Thread(new ThreadStart(this.RunNetServerEnum));
            m_WoringThread.Start();
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::Start");

        }
        /// <summary>
        /// Clears the flag and sets the event so the wait between passes ends, then blocks until
        /// the thread finishes its current step and exits.
        /// </summary>
        public override void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter NetServerEnumEngine::Stop");
            m_bIsRuning = false;
            m_oEvent.Set();
            m_WoringThread.Join();
            Log4cplus.DEBUG_LogMessage("Exit NetServerEnumEngine::Stop");

        }
        /// <summary>
        /// The event is set after the base call so a worker waiting between passes wakes; unlike
        /// Stop, this does not wait for the thread.
        /// </summary>
        public override void PreparationToStop()
        {
            base.PreparationToStop();
            m_oEvent.Set();
        }

    }
}

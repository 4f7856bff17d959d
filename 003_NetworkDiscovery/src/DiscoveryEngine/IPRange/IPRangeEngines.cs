/*
 * Schedules a once-a-day ping sweep of IPv4 address space from a background thread, and hands
 * every address still listed after the ping call to the network mapping as a new ComputerInfo. Run
 * sleeps until the configured start minute. RunIPRange then rebuilds the table of a.b.0.0 ranges
 * from the local interfaces that are up and from the mapping's known computers, and RunOnSubnet
 * walks that table, scanning at most a configured number of ranges per pass. Each range is split
 * into 256 blocks of 256 addresses, and each block into four pieces of 64 that are pinged together
 * by a ping manager working inside a regularly recycled AppDomain. The flag m_bIsRuning and the
 * shared event let Stop end every loop and cut short every wait.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Configuration;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.DiscoveryEngine.IPRange
{
    class IPRangeEngines: INetWorkSanner
    {
        /// <summary>
        /// Time budget for one a.b.0.0 range in RunIPRangeClassC: 3,600,000 ms, reduced by the
        /// measured duration of each 256-address block.
        /// </summary>
        public const int MAX_WORK_TIME_ON_CLASS_C = (60 * 60 * 1000);// One Hour Days * 60 minutes * 60 Seconds * 1000MilliSecond
        /// <summary>
        /// Minimum wall-clock time of one 64-address piece; RunPieceFromClassD waits out whatever
        /// remains of these milliseconds after pinging and enqueueing.
        /// </summary>
        public const int ESTIMATED_PING_WORK_TIME_PER_QUARTER_CLASS_D = 3515; // 60,100 PINGS PERSECOND
        public const int ESTIMATED_PING_WORK_TIME_PRE_CLASS_D = 14060; // 4 * ESTIMATED_PING_WORK_TIME_PER_QUARTER_CLASS_D
        /// <summary>
        /// RunIPRangeClassC starts another 256-address block only while the remaining budget is at
        /// least this much.
        /// </summary>
        public const int MINIMUM_REMAINED_WORK_TIME_FOR_CLASS_D = 13060; // ESTIMATED_PIMG_WORK_TIME_PRE_CLASS_D - 1000 MilliSecoend overhead
        //Contant Value

        protected DateTime m_PingStartWorkHour = DateTime.MinValue;
         
        /// <summary>
        /// Addresses of the current 64-address piece, keyed by IPAddress with its text form as
        /// value; cleared before each piece and passed by ref to the ping manager, and whatever
        /// keys remain afterwards are enqueued.
        /// </summary>
        protected Dictionary<IPAddress, String> m_oAddressToCheck;
        /// <summary>
        /// Source of known computers and of address validity checks, and the queue that discovered
        /// addresses are sent to.
        /// </summary>
        protected SmartList.NetWorkMapping m_oNetWorkMapping;
        protected SortedDictionary<String, SubnetClassInfo> m_oClassCSubnet;

        /// <summary>
        /// Key of the AppDomain currently loaded for pinging; null when none is loaded, and
        /// RunOnSubnet sets it back to null at the end of each pass.
        /// </summary>
        protected String m_szAppDomainKey;
        protected AppDomainPingManager m_oAppDomainPingManager;
        /// <summary>
        /// Auto-reset event set by Stop and PreparationToStop; every timed wait in the worker uses
        /// it, so a stop wakes the worker at once instead of after the full wait.
        /// </summary>
        protected AutoResetEvent m_oEvent;
        protected Thread m_oWoringThread;
        protected int m_iMaxIPAddress;
        /// <summary>
        /// Upper bound on ranges actually scanned in one pass of RunOnSubnet, read from
        /// MAX_SUBNET_PER_DAY with 10 as the default.
        /// </summary>
        protected int m_iMaxSubNetPreDay;

        public IPRangeEngines( SmartList.NetWorkMapping a_oNetWorkMapping )
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::Constructor");
            m_iMaxSubNetPreDay = ReadTimeOutVaueFromConfig("MAX_SUBNET_PER_DAY", 10);
           
            m_oNetWorkMapping = a_oNetWorkMapping;
            m_oAddressToCheck = new Dictionary<IPAddress, string>();
            m_oClassCSubnet = new SortedDictionary<string, SubnetClassInfo>();
            m_oWoringThread = new Thread(new ThreadStart( Run ));
            m_oEvent = new AutoResetEvent(false);
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::Constructor");
        }
        /// <summary>
        /// Worker loop: sleeps until the next occurrence of the start minute, runs one full pass,
        /// and repeats until the running flag is cleared.
        /// </summary>
        protected void Run()
        {
            Log4cplus.DEBUG_LogMessage(string.Format("Enter IPRangeEngines::Run"));


            int iStartWorkInMinitsOnDay = 0;
            int iCurrentTimeMinutes = 0;
            int iSleepTime = 0;
            DateTime dtCurrentTime = DateTime.MinValue;

            GetStartHourWork();

            // Start time as minutes after midnight, e.g. 02:30 gives 150; GetStartHourWork runs
            // once per thread start, so a changed setting takes effect only after Start is called
            // again.
            iStartWorkInMinitsOnDay = (60 * m_PingStartWorkHour.Hour ) + m_PingStartWorkHour.Minute;

            do
            {
                dtCurrentTime =  DateTime.Now;
                iCurrentTimeMinutes = (60 * dtCurrentTime.Hour) + dtCurrentTime.Minute;
                
                // Minutes to wait until the start minute. With a 02:30 start (150), at 01:30 (90)
                // the wait is 60; at 03:00 (180) it is 1440 - 30 = 1410, reaching 02:30 the next
                // day; an equal minute gives 0, so work begins at once.
                if( iCurrentTimeMinutes <= iStartWorkInMinitsOnDay )
                {
                    iSleepTime = iStartWorkInMinitsOnDay - iCurrentTimeMinutes;
                }
                else
                {
                    iSleepTime = 1440 - ( iCurrentTimeMinutes - iStartWorkInMinitsOnDay);
                }

                Log4cplus.INFO_LogMessage(string.Format("{0} Going to Sleep for {1} minutes", this.GetType().Name, iSleepTime));
                // Minutes are converted to milliseconds; the wait ends early when Stop or
                // PreparationToStop sets the event, and the flag check below tells that apart from
                // a timeout.
                m_oEvent.WaitOne(( 60 * 1000 * iSleepTime ) );
                if (false == m_bIsRuning) { // check if Signal by Stop Function
                    break;
                }
                Log4cplus.INFO_LogMessage(string.Format("{0} Start to Work", this.GetType().Name));
                RunIPRange();
                Log4cplus.INFO_LogMessage(string.Format("{0} finsh Work :Memorey Use {1}", this.GetType().Name, System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64));

            } while (true == m_bIsRuning);
            Log4cplus.DEBUG_LogMessage(string.Format("Exit IPRangeEngines::Run"));
        }
        /// <summary>
        /// Refreshes the range table before a pass: zeroes every asset count, adds ranges of the
        /// local interfaces, then counts each known computer toward the range given by the first
        /// two octets of its address, creating the range if it is new. Ranges are never removed
        /// from the table.
        /// </summary>
        protected void BuildClassBSubnet()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::BuildClassBSubnet");
            SmartList.ComputerInfo[] oComputerInfoList = null;
            byte[] bBytes = null;
            String szSubnetToUpdate = null;
            SubnetClassInfo oSubnetClassInfo = null;
            // Mark not Vaild all Subnets
            foreach (SubnetClassInfo oTemp in m_oClassCSubnet.Values)
            {
                oTemp.FoundAssetInSubNet = 0;
            }
           
            // Ranges added here start at a count of 1; a range already present stays at 0 unless
            // the mapping's computers raise it below.
            BuildClassBSubnetFromNetWorkCard();

            oComputerInfoList = m_oNetWorkMapping.ComputerInfoList;


            foreach (SmartList.ComputerInfo oInfo in oComputerInfoList)
            {
                bBytes = oInfo.IP.GetAddressBytes();
                szSubnetToUpdate = string.Format("{0}.{1}.0.0", bBytes[0], bBytes[1]);

                if ( m_oClassCSubnet.ContainsKey(szSubnetToUpdate) )
                {
                    oSubnetClassInfo = m_oClassCSubnet[szSubnetToUpdate];
                    oSubnetClassInfo.FoundAssetInSubNet++;
                }
                else
                {
                    oSubnetClassInfo = new SubnetClassInfo(szSubnetToUpdate);
                    oSubnetClassInfo.FoundAssetInSubNet = 1;
                    m_oClassCSubnet.Add(szSubnetToUpdate, oSubnetClassInfo);
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::BuildClassBSubnet");
        }
        /// <summary>
        /// Adds a range for each IPv4 unicast address that has a mask, on each interface whose
        /// status is Up; IPv6 addresses and addresses without a mask are skipped. Only new keys are
        /// added, and the method returns early after an interface if a stop was requested.
        /// </summary>
        protected void BuildClassBSubnetFromNetWorkCard()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::BuildClassBSubnetFromNetWorkCard");

            NetworkInterface[] oNetArray = NetworkInterface.GetAllNetworkInterfaces();
            IPAddress oTempIPAddress = null;
            IPAddress oMask = null;
            IPAddress oSubNet = null;
            for (int i = 0; i < oNetArray.Length; i++)
            {
                if (OperationalStatus.Up == oNetArray[i].OperationalStatus) // only on interface that is Up
                {
                    
                    foreach (UnicastIPAddressInformation oIpInfo in oNetArray[i].GetIPProperties().UnicastAddresses)
                    {
                        oTempIPAddress = oIpInfo.Address;
                        oMask = oIpInfo.IPv4Mask;

                        if (AddressFamily.InterNetwork == oTempIPAddress.AddressFamily && null != oMask)// no Deal with IP v6
                        {
                            oSubNet = GetSubNetAddress(oTempIPAddress, oMask);
                            Byte[] bTemp = oSubNet.GetAddressBytes();

                            string szSubnetToUpdate = string.Format("{0}.{1}.0.0", bTemp[0], bTemp[1]);
                            if (false == m_oClassCSubnet.ContainsKey(szSubnetToUpdate))
                            {
                                SubnetClassInfo oNewSubentClassInfo = new SubnetClassInfo(szSubnetToUpdate);
                                oNewSubentClassInfo.FoundAssetInSubNet = 1;
                                m_oClassCSubnet.Add(szSubnetToUpdate, oNewSubentClassInfo);
                                Log4cplus.INFO_LogMessage(string.Format("Add SubNet To IP Range {0}", oNewSubentClassInfo.Subnet));
                            }

                        }
                    }

                    if (false == m_bIsRuning)
                    {
                        Log4cplus.DEBUG_LogMessage("ARPEngine IPRangeEngines::BuildClassBSubnetFromNetWorkCard");
                        return;

                    }
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::BuildClassBSubnetFromNetWorkCard");
        }
        protected IPAddress GetSubNetAddress(IPAddress a_oLocalIP, IPAddress a_MaskIP)
        {
            Log4cplus.DEBUG_LogMessage("Enter ARPEngine::GetSubNetAddress");
            Byte[] oLocalIP = a_oLocalIP.GetAddressBytes();
            Byte[] oMaskBytes = a_MaskIP.GetAddressBytes();
            Byte[] oSubSetBits = new Byte[oMaskBytes.Length];

            for (int i = 0; i < oSubSetBits.Length; i++)
            {
                oSubSetBits[i] = (Byte)(oLocalIP[i] & oMaskBytes[i]);
            }
            Log4cplus.DEBUG_LogMessage("Exit ARPEngine::GetSubNetAddress");
            return new IPAddress(oSubSetBits);
        }
        // Run On A Subnet
        protected void RunIPRange()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::RunIPRange");

            // The table is rebuilt first so that ranges learned from interfaces and discovered
            // computers since the last pass are included in the scan.
            BuildClassBSubnet(); // Build Find All Class B Subnet
            RunOnSubnet();
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::RunIPRange");

        }
        /// <summary>
        /// Scans ranges in key order, skipping those marked as run in an earlier pass, and stops
        /// after m_iMaxSubNetPreDay scans, so a large table is spread over several days. With 25
        /// valid ranges and the default cap of 10, the first pass scans 0–9, the second skips those
        /// and scans 10–19, and the third scans 20–24; only then are all 25 counted, and every mark
        /// is cleared for a new round.
        /// </summary>
        protected void RunOnSubnet()
        {

            Log4cplus.DEBUG_LogMessage("Enter  IPRangeEngines::RunIPRangeClassB");

            
            int iCheckedSubNet = 0;
            int iSubnetCounter = 0;
            IPAddress oSubnet = null;

            // The values are copied to an array so they can be indexed; the order follows the
            // sorted keys.
            SubnetClassInfo[] oTemp = new SubnetClassInfo[m_oClassCSubnet.Count];
            m_oClassCSubnet.Values.CopyTo(oTemp,0);

            for( int i = 0; i < oTemp.Length; i++ )
            {
                SubnetClassInfo oSubnetClassInfo = oTemp[i];

                // A fresh AppDomain is created at indexes 0, 4, 8 and so on, unloading the
                // previous one, so each domain serves at most four table entries; this happens
                // even for entries that end up skipped.
                if (i % 4 == 0) // Clean the AppDomain
                {
                    if (null != m_szAppDomainKey)
                    {
                        m_oAppDomainPingManager.UnLoadAppDomain(m_szAppDomainKey);
                    }

                    m_szAppDomainKey = m_oAppDomainPingManager.CreateAppDomain(this.GetType().Name);
                }

                if (false == oSubnetClassInfo.MarkUsRun )
                {
                    oSubnet = IPAddress.Parse(oSubnetClassInfo.Subnet);
                    // A range the mapping rejects is marked as run without being counted as
                    // checked, so it cannot complete a round in this pass; in the next pass it
                    // counts like any other marked range.
                    if (false == m_oNetWorkMapping.IsValidIPAddress(oSubnet.GetAddressBytes()))
                    {
                        oSubnetClassInfo.MarkUsRun = true;
                        continue;
                    }
                    if (false == m_bIsRuning)
                    {
                        break;
                    }

                    RunIPRangeClassC(IPAddress.Parse(oSubnetClassInfo.Subnet));
                    iCheckedSubNet++;
                    oSubnetClassInfo.MarkUsRun = true;
                    iSubnetCounter++;
                    // Only ranges actually scanned count toward the cap; skipped ones do not.
                    if (m_iMaxSubNetPreDay == iSubnetCounter )
                    {
                        break;
                    }
                }
                else
                {
                    iCheckedSubNet++;
                }
                if( false == m_bIsRuning )
                {
                    //Exit from Loops
                    break;
                }
            }
            // A round is complete only when every entry was either scanned or already marked in
            // this pass; then all marks are cleared so the next pass starts again from the first
            // range.
            if( iCheckedSubNet == oTemp.Length )
            {
                // Clean Old Databse - > mark us no run

                foreach (SubnetClassInfo oTempInfo in oTemp)
                {
                    oTempInfo.MarkUsRun = false; 
                }
            }
           
            
            // Unloading here leaves no AppDomain loaded between passes, and the null key tells the
            // next pass there is nothing to unload.
            if( null != m_szAppDomainKey )
            {
                m_oAppDomainPingManager.UnLoadAppDomain(m_szAppDomainKey);
                m_szAppDomainKey = null;
            }

            Log4cplus.DEBUG_LogMessage("Exit  IPRangeEngines::RunIPRangeClassB");
        }
    
        /// <summary>
        /// Walks the third octet of an a.b.0.0 base from 0 to 255, scanning one 256-address block
        /// each time, until the one-hour budget is too low for another block. If every block runs
        /// at the paced minimum of 4 × 3515 = 14060 ms, 255 blocks leave 3,600,000 - 3,585,300 =
        /// 14,700 ms, which is enough for the 256th; slower blocks make the loop end early with an
        /// error logged.
        /// </summary>
        protected void RunIPRangeClassC( IPAddress a_BaseAddress)
        {
            Log4cplus.DEBUG_LogMessage("Enter  IPRangeEngines::RunIPRangeClassC");
            uint iMaxNumOfClassD = 256; // 2^8
            Byte[] bTempArray = a_BaseAddress.GetAddressBytes();
            int iAllowableWorkTime = MAX_WORK_TIME_ON_CLASS_C;
            for (int  i = 0; i < iMaxNumOfClassD; i++)
            {
                if (iAllowableWorkTime < MINIMUM_REMAINED_WORK_TIME_FOR_CLASS_D) {
                    Log4cplus.ERROR_LogMessage(string.Format("Subnet {0} Has over Estimated work Time",a_BaseAddress.ToString()));
                    break;
                }
                DateTime dtStart = DateTime.Now;
                RunIPRangeClassD(new IPAddress(bTempArray));
                // The third octet advances only after the call, so each block's base address is
                // built before it moves.
                bTempArray[2]++;
                DateTime dtEnd = DateTime.Now;
                TimeSpan oDifferceTime = dtEnd - dtStart;
                // Elapsed milliseconds of the block, including its pacing waits, are charged to
                // the budget.
                iAllowableWorkTime = iAllowableWorkTime - (int) oDifferceTime.TotalMilliseconds;
                if (false == m_bIsRuning) {
                    break;
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit  IPRangeEngines::RunIPRangeClassC");

        }
        /// <summary>
        /// This Fucntion Get a class D subnet debvide to pecies and try to ping each poositon. 64 Simaltanups ping are Run
        /// Why I Do this . In class C subnet case the data array in Windows is over 1 mega and This generate exortion on windows
        /// </summary>
        /// <param name="a_BaseAddress"></param>
        /// 
        protected void RunIPRangeClassD(IPAddress a_BaseAddress)
        {
            Log4cplus.DEBUG_LogMessage("Enter  IPRangeEngines::RunIPRangeClassD");
            int iMaxIPAddress = 256;
            m_iMaxIPAddress = iMaxIPAddress;
             int iMaxConnectionPerCall = 64; 
            // 256 / 64 = 4 pieces; all four calls share bBaseIP, and each call advances its last
            // octet by 64, so the pieces cover .0–.63, .64–.127, .128–.191 and .192–.255.
            int iLoops = iMaxIPAddress / iMaxConnectionPerCall;
            m_oAddressToCheck.Clear();
            Byte[] bBaseIP = a_BaseAddress.GetAddressBytes();
            // When the mapping rejects the block's first address, the whole block is skipped, with
            // no pinging and no pacing wait.
            if (m_oNetWorkMapping.IsValidIPAddress(bBaseIP))
            {
                for (int count = 0; count < iLoops; count++)
                {
                    RunPieceFromClassD(bBaseIP, iMaxConnectionPerCall);
                }
            }
          
            Log4cplus.DEBUG_LogMessage("Exit  IPRangeEngines::RunIPRangeClassD");
            
        }
        /// <summary>
        /// Fills m_oAddressToCheck with a_iPieceSize consecutive addresses, pings them together in
        /// the current AppDomain, enqueues a ComputerInfo for each address still in the dictionary,
        /// and then pads the elapsed time up to the per-piece estimate.
        /// </summary>
        protected void RunPieceFromClassD(Byte[] a_pBaseAddress,int a_iPieceSize)
        {
            SmartList.ComputerInfo oComputerInfo = null;
            DateTime dtStart = DateTime.Now;
            Log4cplus.DEBUG_LogMessage("Enter  IPRangeEngines::RunPieceFromClassD");
            m_oAddressToCheck.Clear();
            for (int i = 0; i < a_iPieceSize; i++)
            {
                IPAddress oAddress = new IPAddress(a_pBaseAddress);
                m_oAddressToCheck.Add(oAddress, oAddress.ToString());
                // The caller's array is changed in place, which is how the next piece starts where
                // this one ended.
                a_pBaseAddress[3]++;
                if (false == m_bIsRuning)
                {
                    break;
                }
            }
            // Pinging is skipped if a stop came while the list was being built; the dictionary is
            // passed by ref, and the loop below enqueues whatever keys it holds afterwards.
            if (true == m_bIsRuning)
            {
                // Sign Function to Ping All In parraleal
                m_oAppDomainPingManager.InvokeFastPing(m_szAppDomainKey, ref m_oAddressToCheck, true);
            }
 
            if (true == m_bIsRuning)
            {
                // We Find some Asset Allow the name Resolution is do in this time
                foreach (IPAddress oAddress in m_oAddressToCheck.Keys)
                {
                    // Each ComputerInfo gets the ping and DNS time-outs, and the enqueue is tagged
                    // with this engine's type name.
                    oComputerInfo = new SmartList.ComputerInfo(oAddress, m_iPingTimeOut, m_iDNSTimeOut); //Name Resolution Start here
                    m_oNetWorkMapping.Enqueue(oComputerInfo, this.GetType().Name);
                }
            }

            //Estimated Work
            DateTime dtEnd = DateTime.Now;
            TimeSpan oDelta = dtEnd - dtStart;
            // Example: a piece that took 1200 ms waits 2315 ms more, while one that took 3515 ms
            // or longer does not wait at all; the wait is on m_oEvent, so a stop ends it at once.
            if (ESTIMATED_PING_WORK_TIME_PER_QUARTER_CLASS_D > (int)oDelta.TotalMilliseconds)
            {
                int iSleepTime = ESTIMATED_PING_WORK_TIME_PER_QUARTER_CLASS_D - (int)oDelta.TotalMilliseconds;
                m_oEvent.WaitOne(iSleepTime);
            }
            Log4cplus.DEBUG_LogMessage("Exit  IPRangeEngines::RunPieceFromClassD");

        }
        /// <summary>
        /// For Calling From the Command Line.
        /// </summary>
        /// <param name="a_BaseAddress"></param>
        public void RunIPRangeClassDForCommand(IPAddress a_BaseAddress)
        {
            Log4cplus.DEBUG_LogMessage("Enter  IPRangeEngines::RunIPRangeClassDForCommand");
            // The flag is set so the checks inside RunIPRangeClassD let the block run, and it is
            // cleared afterwards; the scan runs on the calling thread. The worker polls the same
            // flag, so calling this while the engine is started would end the worker's loops.
            m_bIsRuning = true; // Special Case
            RunIPRangeClassD(a_BaseAddress);
            m_bIsRuning = false;
            Log4cplus.DEBUG_LogMessage("Exit  IPRangeEngines::RunIPRangeClassDForCommand");
        }
        
        // this Function Check The Configuration File For Start Hour
        //This Function get the Next Hour form Call
        protected void GetStartHourWork()
        {
            string szStartHour = ConfigurationManager.AppSettings["PING_START_WORK_TIME"]; 
            // With no setting, the current hour and minute become the start time and are written
            // back as H:M, so later starts use the same time; any failure in writing is logged,
            // and the in-memory value, already set, is kept.
            if( null == szStartHour || 0 == szStartHour.Length )
            {
                try
                {
                m_PingStartWorkHour = DateTime.Now;
                Configuration oConfiguration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
                oConfiguration.AppSettings.Settings["PING_START_WORK_TIME"].Value = String.Format("{0}:{1}",m_PingStartWorkHour.Hour,m_PingStartWorkHour.Minute);
                // save the configuration
                oConfiguration.Save();
                // refresh appSettings section, because it was writen already
                ConfigurationManager.RefreshSection("appSettings");
                }
                catch (Exception oEx)
                {
                    Log4cplus.ERROR_LogMessage(string.Format("Error In UpDate Start Time System Description {0}", oEx.Message));
                }
            }else
            {
                string[] szHHMM = szStartHour.Split(':');
                // The setting must be H:M with an integer hour of 0–23 and a minute of 0–59, e.g.
                // "2:30"; the DateTime constructor rejects values outside those ranges, and only
                // the hour and minute are used.
                m_PingStartWorkHour = new DateTime(1, 1, 1, int.Parse(szHHMM[0]), int.Parse(szHHMM[1]), 0);
            }
        }
        /// <summary>
        /// Must be assigned before Start, since every scan creates, uses and unloads AppDomains
        /// through it.
        /// </summary>
        public AppDomainPingManager AppDomainManager
        {
            set
            {
                m_oAppDomainPingManager = value;
            }
        }
        public override void Start()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::Start");
            // A second Start while the engine is running does nothing.
            if (false == m_bIsRuning)
            {
                m_bIsRuning = true;
                // A new thread each time, since a Thread can be started only once, and a stop
                // signal left from an earlier Stop is cleared.
                m_oEvent.Reset();
                m_oWoringThread = new Thread(new ThreadStart( Run ));
                m_oWoringThread.Start();
            }
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::Start");

        }
        /// <summary>
        /// Clears the flag, wakes any wait, and blocks until the worker thread ends, so it returns
        /// only after the current step reaches a flag check.
        /// </summary>
        public override void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::Stop");
            m_bIsRuning = false;
            m_oEvent.Set();
            m_oWoringThread.Join();
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::Stop");
        }
        /// <summary>
        /// Signals the worker the same way Stop does, but returns without waiting for the thread to
        /// end.
        /// </summary>
        public override void PreparationToStop()
        {
            Log4cplus.DEBUG_LogMessage("Enter IPRangeEngines::PreparationToStop");
            m_bIsRuning = false;
            m_oEvent.Set();
            Log4cplus.DEBUG_LogMessage("Exit IPRangeEngines::PreparationToStop");
        }
    }

}

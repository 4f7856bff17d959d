/*
 * Finds hosts through an unmanaged sniffer object reached via UnManageSinffer and feeds each
 * address it reports to the shared NetWorkMapping. Start runs two threads. Run creates the sniffer
 * object, polls its address list every minute or whenever a named global event is signaled, and
 * closes the object on exit. SendSignalToNetWork sends PIM and IGMP probes in timed rounds. Both
 * loops run while the inherited m_bIsRuning is true and wait on events that Stop and
 * PreparationToStop set to wake them.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using NetworkDiscovery.UnmanagedInterface;
using NetworkDiscovery.DiscoveryEngine.Sinffer;
using NetworkDiscovery.SmartList;

namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    class SnifferUnManageEngine : INetWorkSanner	
    {
        protected NetWorkMapping m_oNetWorkSanner = null;
        protected Thread m_WoringThread = null;
        /// <summary>
        /// Manual-reset stop event, at index 0 in Run's WaitAny.
        /// </summary>
        protected ManualResetEvent m_WaiteEvent = null;
        protected UnManageSinffer m_oUnManageSinfferInterface = null;
        /// <summary>
        /// Named event shared with other processes, at index 1 in Run's WaitAny.
        /// </summary>
        protected System.Threading.WaitHandle  m_hSignalHandle =null;
        protected Thread m_oSendSignalThread = null;
        /// <summary>
        /// Auto-reset event that paces SendSignalToNetWork; each Set wakes one wait.
        /// </summary>
        protected AutoResetEvent m_EventSignalThread = null;
        protected int m_iLoopCount;

        protected int m_SingnalPort = 7;
    
        /// <summary>
        /// Handle of the unmanaged sniffer, zero when none is open.
        /// </summary>
        protected IntPtr m_SinfferObject = IntPtr.Zero;

        /// <summary>
        /// When the bool argument is true the loop count is 0, so SendSignalToNetWork sends no
        /// probes and only waits out each span. The threads made here are replaced by Start before
        /// they run.
        /// </summary>
        public SnifferUnManageEngine(NetWorkMapping a_oNetWorkMapping,bool a_bIsRunningInFenbeRexNetWork)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Constructor");
            this.m_oNetWorkSanner = a_oNetWorkMapping;
            this.m_WaiteEvent = new ManualResetEvent(false);
            this.m_WoringThread = new Thread(new ThreadStart(this.Run));

            this.m_iSpanSleepTime = ReadTimeOutVaueFromConfig("SINFFER_SPAN_TIME",600000);
            if (!a_bIsRunningInFenbeRexNetWork)
            {
                this.m_iLoopCount = ReadTimeOutVaueFromConfig("SINFFER_SEND_SIGNAL_LOOP_COUNT", 0);
            }
            else
            {
                this.m_iLoopCount = 0;
            }
            
            this.m_oUnManageSinfferInterface = new UnManageSinffer();

            // Opens the named event, or creates it if no other process has, and the Global\ prefix
            // makes the name visible across sessions on Windows. Because it is auto-reset, each
            // signal from another process triggers one poll.
            this.m_hSignalHandle = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\FenbeRexNetworkDiscoveryEvent");
            this.m_oSendSignalThread = new Thread(new ThreadStart(this.SendSignalToNetWork));
            this.m_EventSignalThread = new AutoResetEvent(false);

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Constructor");
        }

        /// <summary>
        /// Thread body that creates the unmanaged sniffer, polls it in a loop, queues the addresses
        /// it returns and closes it when the loop ends. A zero handle clears m_bIsRuning, so the
        /// loop never runs and the send thread also stops at its next check.
        /// </summary>
        protected void Run()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Run");

            // Holds up to 500 addresses per poll. The array is reused, and only the first
            // Addresses_Cont entries are read.
            uint[] AddressesArray = new uint[500];
            int Addresses_Cont = 0;
            int iResultWait = 0;

            System.Threading.WaitHandle[] WaitHandle = new System.Threading.WaitHandle[2];
            WaitHandle[0] = m_WaiteEvent;
            WaitHandle[1] = m_hSignalHandle;
   
            this.m_SinfferObject = this.m_oUnManageSinfferInterface.BuildSinfferEngine();

            if (m_SinfferObject == IntPtr.Zero)
            {
                Log4cplus.ERROR_LogMessage("Error in Create Siffer");
                m_bIsRuning = false;
            }
            while (m_bIsRuning)
            {
                // Wakes on the stop event, on a signal from another process, or after 60000 ms, so
                // polling happens at least once a minute while running.
                iResultWait = System.Threading.WaitHandle.WaitAny(WaitHandle, 60000);
                switch (iResultWait)
                {

                    case 0://Stop Event
                        {
                            // continue re-checks m_bIsRuning, which Stop clears before setting the
                            // event, so the loop ends. The event stays set, so if the flag were
                            // still true WaitAny would return 0 again straight away.
                            continue;
                        }
                    case 1://Signal From another process
                    case System.Threading.WaitHandle.WaitTimeout:
                        {
                            Addresses_Cont = this.m_oUnManageSinfferInterface.GetAddressesList(m_SinfferObject,
                                                                                     AddressesArray,
                                                                                     AddressesArray.Length);
                            Enqueue(AddressesArray, Addresses_Cont);
                            break;
                        }
                    default:
                        {
                            break;
                        }

                }
            }

            this.m_oUnManageSinfferInterface.CloseSinfferEngine(this.m_SinfferObject);
            this.m_SinfferObject = IntPtr.Zero;
            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Run");
        }

        /// <summary>
        /// Wraps each of the first Cont addresses in a ComputerInfo and queues it under this
        /// class's name. new IPAddress(uint) uses the long constructor, which takes the first octet
        /// from the low byte: 0x0100A8C0 gives 192.168.0.1.
        /// </summary>
        protected void Enqueue(uint [] a_AddressesArray,int Cont)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Enqueue");

            ComputerInfo oComputerInfo = null;
            for(int i = 0;i < Cont;++i)
            {
                oComputerInfo = new ComputerInfo(new IPAddress(a_AddressesArray[i]), m_iPingTimeOut, m_iDNSTimeOut);
                this.m_oNetWorkSanner.Enqueue(oComputerInfo,GetType().Name);
            }

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Enqueue");

        }
       
        /// <summary>
        /// Each round sends up to LoopCount probe pairs, one per minute, then waits out the rest of
        /// m_iSpanSleepTime, so a round lasts about one span. With a span of 600000 and 3 pairs the
        /// rest is 600000 - 180000 = 420000 ms. When the pairs already take the whole span or more,
        /// no rest wait is made.
        /// </summary>
        protected void SendSignalToNetWork()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::SendSignalToNetWork");

            int WaitFirstTime = 60000;
            int LoopCount = this.m_iLoopCount;
            
            int LoopWait = 0;

            do
            { 
             if(!m_bIsRuning)
             {
                 return;
             }
             for (int i = 0; i < LoopCount; ++i)
             {
                 this.SendSignalV4(this.BuildPIM(), "224.0.0.13", 103);
                 this.SendSignalV4(this.BuildIGMP(), "224.0.0.1", 2);
                 // Stop sets this auto-reset event, ending the current wait, and the flag check
                 // right after then ends the loop.
                 this.m_EventSignalThread.WaitOne(WaitFirstTime);
                 if(!m_bIsRuning)
                 {
                     break;
                 }
             }
          
               LoopWait = this.m_iSpanSleepTime - (LoopCount*WaitFirstTime);
   
               if (LoopWait > 0)
               {
                   this.m_EventSignalThread.WaitOne(LoopWait);
               }
            }while(m_bIsRuning);

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::SendSignalToNetWork");

        }

        /// <summary>
        /// Same packet as SnifferEngine.BuildPIM.
        /// </summary>
        protected byte[] BuildPIM()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::BuildGIM");

            PIM_Hello oPI_Hello = new PIM_Hello();

            oPI_Hello.Header.Version = 2;
            oPI_Hello.Header.Type = 0;
            oPI_Hello.Header.Reserved = 0;
            oPI_Hello.Header.Checksum = 0;

            oPI_Hello.Hold.Type = IPAddress.HostToNetworkOrder((Int16)1);
            oPI_Hello.Hold.Length = IPAddress.HostToNetworkOrder((Int16)2);
            oPI_Hello.Hold.Value = IPAddress.HostToNetworkOrder((Int16)60);

            oPI_Hello.GenerationID.Type = IPAddress.HostToNetworkOrder((Int16)20);
            oPI_Hello.GenerationID.Length = IPAddress.HostToNetworkOrder((Int16)4);
            oPI_Hello.GenerationID.Value = IPAddress.HostToNetworkOrder(564);

            byte[] PackageBUffer = oPI_Hello.GetBuffer();

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::BuildGIM");

            return PackageBUffer;

        }

        /// <summary>
        /// Same packet as SnifferEngine.BuildIGMP.
        /// </summary>
        protected byte[] BuildIGMP()
        {

            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::BuildIGMP");

            byte[] buffer = new IgmpHeader { VersionType = 0x11, MaximumResponseTime = 0xC8, Checksum = 0, GroupAddress = IPAddress.Any }.GetProtocolPacketBytes(new byte[0]);

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::BuildIGMP");

            return buffer;
                       
        }

        /// <summary>
        /// Behaves like SnifferEngine.SendSignalV4: a new raw socket per probe, returning true only
        /// when SendTo didn't throw.
        /// </summary>
        public  bool SendSignalV4(byte[] a_pBufferToSend, string a_szMulticastIP, int a_iProtocolType)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::SendSignalV4");
            
            bool bResult = false;
            string HostName = null;
            IPEndPoint RemoteEndPoint = null;
            Socket oSocket = null;

            try
            {
                HostName = Dns.GetHostEntry(IPAddress.Parse(a_szMulticastIP)).HostName;
            }
            catch (System.Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Error in SendSignalV4: GetHostEntry  System Message {0}", e.Message));
            }
            try
            {
                RemoteEndPoint = new IPEndPoint(IPAddress.Parse(a_szMulticastIP), m_SingnalPort);

                using (oSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, (ProtocolType)a_iProtocolType))
                {
                    oSocket.Bind(new IPEndPoint(IPAddress.Any, 0));
                    oSocket.SendTo(a_pBufferToSend, RemoteEndPoint);
                    bResult = true;
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Error in SendSignalV4: MulticastIP {0}  System Message {1}", a_szMulticastIP, e.Message));
                bResult = false;

            }

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::SendSignalV4");

            return bResult;

        }

        /// <summary>
        /// A Thread can be started only once, so each start after a Stop gets new threads, and a
        /// stop event that waits again.
        /// </summary>
        public override void Start()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Start");
            if(m_bIsRuning)
            {
                return;
            }
           
            // The flag is set before the threads start, so neither loop exits on its first check.
            m_bIsRuning = true;
            this.m_WaiteEvent.Reset();
            this.m_EventSignalThread.Reset();
            this.m_oSendSignalThread = new Thread(new ThreadStart(this.SendSignalToNetWork));
            this.m_WoringThread = new Thread(new ThreadStart(this.Run));
            this.m_oSendSignalThread.Start();
            this.m_WoringThread.Start();

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Start");
        }

        /// <summary>
        /// Clears the flag, then wakes both threads. Only the send thread is joined, so Stop can
        /// return while Run is still polling or closing the unmanaged sniffer.
        /// </summary>
        public override void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Stop");
            m_bIsRuning = false;

            this.m_EventSignalThread.Set();
            this.m_WaiteEvent.Set();
            this.m_oSendSignalThread.Join();

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Stop");
        }

        /// <summary>
        /// After the base step, wakes both threads so they re-check m_bIsRuning without waiting out
        /// their timeouts.
        /// </summary>
        public override void PreparationToStop()
        {
            base.PreparationToStop();
            this.m_EventSignalThread.Set();
            this.m_WaiteEvent.Set();
        }
    }
}

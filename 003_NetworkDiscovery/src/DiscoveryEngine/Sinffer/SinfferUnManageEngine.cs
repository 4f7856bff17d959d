/*
 * Discovers hosts with a native sniffer and, at the same time, sends traffic onto the network for
 * the sniffer to see. Start launches two threads. Run builds the native engine, then reads up to
 * 500 addresses from it every minute, or at once when the named system event is signalled, and
 * hands each one to the mapping as a ComputerInfo. SendSignalToNetWork sends bursts of a PIM hello
 * and an IGMP query to their multicast groups, then sleeps for the rest of the span time. Both
 * threads poll the inherited running flag, and Stop and PreparationToStop wake their waits through
 * the two events so the flag is seen promptly.
 */
using System;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using NetworkDiscovery.SmartList;
using NetworkDiscovery.UnmanagedInterface;
namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    class SinfferUnManageEngine : INetWorkSanner
    {
        /// <summary>
        /// Receives every discovered address; Enqueue passes each host on, tagged with this class's
        /// name.
        /// </summary>
        protected NetWorkMapping    m_oNetWorkSanner;
        protected Thread                 m_WoringThread;
        /// <summary>
        /// Manual-reset stop event, slot 0 in Run's wait; once set it stays set until Start resets
        /// it.
        /// </summary>
        protected ManualResetEvent       m_WaiteEvent;
        protected UnManageSinffer        m_oUnManageSinfferInterface;
        /// <summary>
        /// Named event that other processes can open and set to make Run read the addresses at once
        /// instead of waiting out its minute.
        /// </summary>
        protected WaitHandle             m_hSignalHandle;
        protected Thread                 m_oSendSignalThread;
        /// <summary>
        /// Auto-reset event that cuts the signal thread's sleeps short; each Set releases one wait
        /// and then clears.
        /// </summary>
        protected AutoResetEvent         m_EventSignalThread;
        /// <summary>
        /// Native engine handle made in Run; zero means creation failed, and Run then skips its
        /// loop.
        /// </summary>
        protected IntPtr                 m_SinfferObject = IntPtr.Zero;
        /// <summary>
        /// Port written into the multicast endpoint passed to SendTo.
        /// </summary>
        protected int                    m_SingnalPort = 7;
        /// <summary>
        /// Number of PIM/IGMP bursts per span; zero means no packets are sent and the signal thread
        /// only sleeps.
        /// </summary>
        protected int                    m_iLoopCount;
        
        public SinfferUnManageEngine(NetWorkMapping a_oNetWorkMapping, bool a_bIsRunningInFenbeRexNetWork)
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Constructor");
            m_oNetWorkSanner = a_oNetWorkMapping;
            m_WaiteEvent = new ManualResetEvent(false);
            // Placeholder thread; Start builds a fresh one each time it runs.
            m_WoringThread = new Thread(Run);
            // Span in milliseconds between the starts of send rounds; the default is 600000, ten
            // minutes.
            m_iSpanSleepTime = ReadTimeOutVaueFromConfig("SINFFER_SPAN_TIME", 600000);
            if (!a_bIsRunningInFenbeRexNetWork) //running in discovery
            {
                m_iLoopCount = ReadTimeOutVaueFromConfig("SINFFER_SEND_SIGNAL_LOOP_COUNT", 0);
            }
            else // running in FenbeRex network
            {
                // In the FenbeRex network no probing packets are sent.
                m_iLoopCount = 0;
            }
            m_oUnManageSinfferInterface = new UnManageSinffer();
            // The Global prefix makes the event visible across Windows sessions, so a service and
            // this process share the same event.
            m_hSignalHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenbeRexNetworkDiscoveryEvent"); //for service 
            m_oSendSignalThread = new Thread(SendSignalToNetWork);
            m_EventSignalThread = new AutoResetEvent(false);
           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Constructor");
        }

        protected void Run()
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Run");  
            uint[] Buffer = new uint[500];
            int Cont = 0;
            int Handle = 0;
            // Order matters: WaitAny returns the lowest signalled index, so a set stop event at
            // index 0 wins over a signal at index 1.
            WaitHandle[] ObjectHandelsArray = new WaitHandle[2]{m_WaiteEvent,m_hSignalHandle};

            m_SinfferObject = m_oUnManageSinfferInterface.BuildSinfferEngine();

            if (m_SinfferObject == IntPtr.Zero)
            {
               Log4cplus.ERROR_LogMessage("Error in Create Siffer");
                // Clearing the flag skips the loop, but CloseSinfferEngine is still called
                // afterwards with the zero handle.
                m_bIsRuning = false;
            }
            
            while (m_bIsRuning)
            {
                // Returns 0, 1 or WaitTimeout after 60 seconds; a timeout triggers a read exactly
                // as the named signal does.
                Handle = WaitHandle.WaitAny(ObjectHandelsArray, 60000);

                switch (Handle)
                {
                    // Stop request with nothing to read; the while condition decides whether to
                    // leave.
                    case 0:
                        break;

                    // Falls through, so a signal and a timeout share the read below.
                    case 1:

                    case WaitHandle.WaitTimeout:
                        // Cont is the number of entries filled in Buffer; only that many are
                        // enqueued, and zero or less enqueues none.
                        Cont = m_oUnManageSinfferInterface.GetAddressesList(m_SinfferObject, Buffer, Buffer.Length);
                        Enqueue(Buffer, Cont);
                        break;
                }
            }
            
            // Reached only once the flag is cleared, so the engine is closed by the same thread
            // that built it.
            m_oUnManageSinfferInterface.CloseSinfferEngine(m_SinfferObject);
           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Run");
        }

        protected void Enqueue(uint[] a_AddressesArray, int Cont)
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Enqueue");
            IPAddress IPAdress = null;
            ComputerInfo l_oComputer = null;
            for (int i = 0;  i < Cont; i++)
            {
                IPAdress = new IPAddress(a_AddressesArray[i]);

                // Nothing is de-duplicated here; an address read twice is enqueued twice.
                l_oComputer = new ComputerInfo(IPAdress, m_iPingTimeOut,m_iDNSTimeOut);

                m_oNetWorkSanner.Enqueue(l_oComputer, GetType().Name);
            }
           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Enqueue");
        }

        protected void SendSignalToNetWork()
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::SendSignalToNetWork");
            // One minute between bursts inside a round.
            const int WaitingTimeBeetwenLoop = 60000;
            int CountOfLoop = m_iLoopCount;
            int LeftLoopTime;

            do
            {
                // Checked before each round, so a Stop during the long sleep ends the thread
                // without sending again.
                if (!m_bIsRuning)
                    return;
                for (int i = 0; i < CountOfLoop; i++)
                {
                    //Send PIM Signal
                    SendSignalV4(this.BuildPIM(), "224.0.0.13", 103);

                    //Send IGMP 
                    SendSignalV4(this.BuildIGMP(), "224.0.0.1", 2);

                    // Sleep between bursts; a Set from Stop ends it early, and the flag check
                    // below then leaves the round.
                    m_EventSignalThread.WaitOne(WaitingTimeBeetwenLoop);

                    if (!m_bIsRuning)
                        break;
                }

                // Rest of the span after the bursts: 600000 − 3 × 60000 = 420000 ms with three
                // bursts, and the whole span with none. If the bursts fill the span, the result is
                // zero or negative and the next round starts at once.
                LeftLoopTime = this.m_iSpanSleepTime - CountOfLoop * WaitingTimeBeetwenLoop;

                if (LeftLoopTime > 0)
                    m_EventSignalThread.WaitOne(LeftLoopTime);

            } while (m_bIsRuning);

           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::SendSignalToNetWork");
        }

        protected Byte[] BuildPIM()
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::BuildGIM");
            Byte[] Retvan = null;
            PIM_Hello PacketObject = new PIM_Hello();

            // PIM version 2, where message type 0 is Hello.
            PacketObject.Header.Version = 2;
            PacketObject.Header.Type = 0;
            PacketObject.Header.Reserved = 0;
            PacketObject.Header.Checksum = 0;


            // Hello option type 1 is Holdtime, 2 bytes long, here 60 seconds; every option field
            // goes out in network byte order.
            PacketObject.Hold.Type = IPAddress.HostToNetworkOrder((short)1);
            PacketObject.Hold.Length = IPAddress.HostToNetworkOrder((short)2);
            PacketObject.Hold.Value = IPAddress.HostToNetworkOrder((short)60);

            // Option type 20 is the Generation ID, 4 bytes long; the int overload of
            // HostToNetworkOrder keeps all four bytes.
            PacketObject.GenerationID.Type = IPAddress.HostToNetworkOrder((short)20);
            PacketObject.GenerationID.Length = IPAddress.HostToNetworkOrder((short)4);
            PacketObject.GenerationID.Value = IPAddress.HostToNetworkOrder(564);

            // The checksum covers the whole hello, taken with its own field zero.
            PacketObject.Header.Checksum = IPAddress.HostToNetworkOrder((short)ProtocolHeader.ComputeChecksum(PacketObject.GetBuffer()));
            // The buffer is taken again so the returned bytes carry the computed checksum.
            Retvan = PacketObject.GetBuffer();
           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::BuildGIM");
            return Retvan;
        }

        protected byte[] BuildIGMP()
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::BuildIGMP");
            IgmpHeader Header = new IgmpHeader();

            Header.VersionType = 0x11;
            // IGMPv2 counts this in tenths of a second, so 200 allows hosts 20 seconds to report.
            Header.MaximumResponseTime = 200;
            Header.Checksum = 0;
            Header.GroupAddress = IPAddress.Any;

            Byte[] Retvan = Header.GetProtocolPacketBytes(new byte[0]);
            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::BuildIGMP");
            return Retvan;
        }

        public bool SendSignalV4(byte[] a_pBufferToSend, string a_szMulticastIP, int a_iProtocolType)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::SendSignalV4");
            bool bRetVal = false;
            IPHostEntry HostEntry = null;
            Socket HelloSocket = null;

            IPEndPoint remoteEP = null;


            try
            {
                // A failed lookup is only logged; the send below still runs.
                HostEntry = System.Net.Dns.GetHostEntry(IPAddress.Parse(a_szMulticastIP));

            }
            catch (Exception e)
            {
               Log4cplus.ERROR_LogMessage(string.Format("Error in SendSignalV4: GetHostEntry  System Message {0}", e.Message));
            }

            try
            {
                remoteEP = new IPEndPoint(IPAddress.Parse(a_szMulticastIP), m_SingnalPort);

                // Raw socket carrying the caller's protocol number, with the system adding the IP
                // header. Any failure here, such as lacking the rights to open a raw socket, lands
                // in the catch and yields false.
                using (HelloSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, (ProtocolType)a_iProtocolType))
                {

                    HelloSocket.Bind(new IPEndPoint(IPAddress.Any, 0));

                    HelloSocket.SendTo(a_pBufferToSend, remoteEP);
                    // True only once SendTo has returned; the using block closes the socket on
                    // both paths.
                    bRetVal = true;
                }
            }
            catch (Exception e)
            {
               Log4cplus.ERROR_LogMessage(string.Format("Error in SendSignalV4: MulticastIP {0}  System Message {1}", a_szMulticastIP, e.Message));
                bRetVal = false;
            }

            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::SendSignalV4");
            return bRetVal;
        }

        public override void Start()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Start");
            // Starting twice is ignored. A start after Stop gets new threads, since a Thread can
            // be started only once, and a stop event that waits again.
            if (m_bIsRuning)
                return;

            // Set before the threads start so their first flag checks see true; otherwise both
            // loops could exit at once.
            m_bIsRuning = true;
            m_WaiteEvent.Reset();
            m_EventSignalThread.Reset();
            m_oSendSignalThread = new Thread(SendSignalToNetWork);
            m_WoringThread = new Thread(Run);
            m_oSendSignalThread.Start();
            m_WoringThread.Start();
            Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Start");
        }

        public override void Stop()
        {
           Log4cplus.DEBUG_LogMessage("Enter SinfferUnManageEngine::Stop");
            m_bIsRuning = false;
            m_EventSignalThread.Set();
            m_WaiteEvent.Set();
            // Only the signal thread is joined. Run is woken and ends on its own, so it may close
            // the native engine after Stop has returned.
            m_oSendSignalThread.Join();
           Log4cplus.DEBUG_LogMessage("Exit SinfferUnManageEngine::Stop");
        }

        public override void PreparationToStop()
        {
            base.PreparationToStop();
            // Wakes both threads from their waits so they re-check the flag now, rather than after
            // up to a minute or the rest of the span; nothing is joined here.
            m_EventSignalThread.Set();
            m_WaiteEvent.Set();
        }



    }
}

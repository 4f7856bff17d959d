/*
 * Finds hosts by capturing every IPv4 packet on one local address with a raw receive-all socket.
 * When a packet goes to or from a multicast group, its other end is queued into the shared
 * NetWorkMapping. Start opens the socket if needed and runs SignalToNetWork on a worker thread.
 * That thread posts one asynchronous receive per buffer, then sends PIM Hello and IGMP probes to
 * the link-local multicast groups in timed rounds, and their replies are captured. OnReceive
 * re-posts each buffer as it completes and passes the parsed header to FilterV4Package. The flag
 * m_bIsScanNetWork and the event m_WaiteEvent are shared by the caller, the worker thread and the
 * receive callbacks.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using NetworkDiscovery;
using System.Net.NetworkInformation;
using NetworkDiscovery.SmartList;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.DiscoveryEngine.Sinffer
{
    /// <summary>
    /// The raw socket needs a local IPv4 address. When there is none, or socket setup throws,
    /// m_SinfferSocket stays null and the engine neither receives nor starts its worker.
    /// </summary>
    class SnifferEngine : INetWorkSanner
    {
        /// <summary>
        /// Flags for the one-shot SignalToNetWork overload. The values can be OR-ed, so eIGMP |
        /// ePIM, which is 3, sends both probes.
        /// </summary>
        [Flags]
        public enum eSignalType
        {
            eIGMP = 1,
            ePIM = 2
        }


        /// <summary>
        /// Receive-all raw socket. It is null before a successful InitSocket and after Stop, which
        /// is how Start knows to open a new one.
        /// </summary>
        protected Socket m_SinfferSocket = null;
        /// <summary>
        /// Manual-reset event the worker waits on between probes and rounds. Once Stop sets it, it
        /// stays set, so every later wait returns at once until Start resets it.
        /// </summary>
        protected ManualResetEvent m_WaiteEvent = null;
        /// <summary>
        /// True while scanning. The worker loop reads it, and so does OnReceive to decide whether
        /// to post the next receive.
        /// </summary>
        protected bool m_bIsScanNetWork = false;
        /// <summary>
        /// Five 4096-byte receive buffers. The index of each is the AsyncState of its receive, so
        /// OnReceive knows which buffer to read and re-post.
        /// </summary>
        protected List<ArraySegment<byte>> m_NetWorkBuffer = null;
        
        protected Thread m_WoringThread = null;

        protected NetWorkMapping m_oNetWorkMapping = null;

        /// <summary>
        /// Start time of the current probe round. FilterV4Package stamps each host with the time
        /// elapsed since it.
        /// </summary>
        protected DateTime    m_oSignalToNetWorkTime;

        /// <summary>
        /// Counts queued hosts and wraps to 0 when it reaches 100.
        /// </summary>
        protected int m_iPakectCount = 0;


        /// <summary>
        /// Number of probe pairs sent per round, one minute apart. With 0 the worker sends nothing
        /// and the engine only listens.
        /// </summary>
        protected int m_iLoopCount=0;
        
        /// <summary>
        /// Port placed in the destination endpoint of each probe.
        /// </summary>
        protected int m_SingnalPort = 7;

        /// <summary>
        /// Reads the round spacing and probe count from configuration, builds the buffers and opens
        /// the socket. The socket may still be null afterwards, which Start checks. With the value
        /// 600000 the worker waits 600000 ms, ten minutes, between rounds.
        /// </summary>
        public SnifferEngine(NetWorkMapping a_oNetWorkMapping)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::Constructor");
            this.m_iSpanSleepTime = ReadTimeOutVaueFromConfig("SINFFER_SPAN_TIME", 600000);

            this.m_iLoopCount = ReadTimeOutVaueFromConfig("SINFFER_SEND_SIGNAL_LOOP_COUNT", 0);
            this.m_WaiteEvent = new ManualResetEvent(false);

            this.m_NetWorkBuffer = new List<ArraySegment<byte>>();

            for (int i = 0; i < 5; i++)
            {
                this.m_NetWorkBuffer.Add(new ArraySegment<byte>(new byte[4096]));
            }

            this.InitSocket();
            this.m_oNetWorkMapping = a_oNetWorkMapping;
            this.m_oSignalToNetWorkTime = DateTime.Now;
            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::Constructor");

        }

        /// <summary>
        /// Binds a raw IP socket to the first IPv4 address of the host name and turns on
        /// ReceiveAll, so every IP packet seen on that interface reaches the posted receives. Any
        /// failure is logged and leaves m_SinfferSocket null.
        /// </summary>
        protected void InitSocket()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::InitSocket");

            try
            {
                IPAddress LocalIP = null;

                LocalIP = GetLocalIPAddress(AddressFamily.InterNetwork);

                byte[] in_value = { 1, 0, 0, 0 }; byte[] out_value = { 1, 0, 0, 0 };
                
               // Without a local IPv4 address no socket is made and m_SinfferSocket stays null.
               if (LocalIP != null)
                {
                    this.m_SinfferSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IP);
                    this.m_SinfferSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.ReuseAddress, 20);
                    this.m_SinfferSocket.Bind(new IPEndPoint(LocalIP, 0));
                    this.m_SinfferSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AcceptConnection, true);
                    this.m_SinfferSocket.IOControl(IOControlCode.ReceiveAll, in_value, out_value);
                    this.m_SinfferSocket.UseOnlyOverlappedIO = true;
                }
            }
            catch (Exception e)
            {
                Log4cplus.ERROR_LogMessage(String.Format("Error in InitSocket. System Message {0}", e.Message));
                this.m_SinfferSocket = null;
            }

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::InitSocket");
        }

        /// <summary>
        /// Returns the first address of the wanted family in the host's DNS entry, or null when
        /// there is none. Which adapter gets sniffed therefore depends on the order
        /// Dns.GetHostEntry gives.
        /// </summary>
        protected IPAddress GetLocalIPAddress(AddressFamily eAddressFamilyType)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::GetLocalIPAddress");
            IPAddress LocalIP = null;
            foreach (IPAddress IP in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (IP.AddressFamily == eAddressFamilyType)
                {
                    LocalIP = IP;
                    break;
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::GetLocalIPAddress");
            return LocalIP;
        }

        /// <summary>
        /// Completes the receive for the buffer whose index is in AsyncState. While scanning it
        /// posts the next receive on that same buffer, and only then filters the packet, so that
        /// buffer keeps capturing while the packet is handled.
        /// </summary>
        protected void OnReceive(IAsyncResult ar)
        {
            Ipv4Header IPHeader = null;
            int ReceivedBytes = 0;
            int BufferIndex = (int)ar.AsyncState;

            try
            {
                if (!ar.IsCompleted)
                {
                    ar.AsyncWaitHandle.WaitOne();
                }

                ReceivedBytes = this.m_SinfferSocket.EndReceive(ar);
                // Ipv4Header.Create parses from the start of the buffer. ReceivedBytes is passed
                // by ref, so it may be changed there.
                IPHeader = Ipv4Header.Create(m_NetWorkBuffer[BufferIndex].Array, ref ReceivedBytes);

            }
            catch (Exception)
            {
                // A receive that failed, as when Stop closes the socket, brought no packet: the
                // buffer still holds an old one.
                IPHeader = null;
            }


            // After Stop the flag is false, so a completed receive is not re-posted and its buffer
            // goes idle.
            if (m_bIsScanNetWork)
            {
                this.m_SinfferSocket.BeginReceive(m_NetWorkBuffer[BufferIndex].Array, 0, m_NetWorkBuffer[BufferIndex].Count, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnReceive), BufferIndex);
            }


            // Packets with a null header or a zero total length are dropped.
            if (IPHeader != null &&  IPHeader.TotalLength > 0 )
            {
               
                this.FilterV4Package(IPHeader);
               
            }
        }

        protected void FilterV4Package(Ipv4Header a_oIPHeader)
        {
   
            IPAddress SrcAddress = a_oIPHeader.SourceAddress;
            IPAddress DstAddress = a_oIPHeader.DestinationAddress;
            Protocol Type = a_oIPHeader.Protocol;



            UInt32 SrcFisrtOneAddress = BitConverter.ToUInt32(SrcAddress.GetAddressBytes(), 0) & 0x000000FF;
            UInt32 DstFisrtOneAddress = BitConverter.ToUInt32(DstAddress.GetAddressBytes(), 0) & 0x000000FF;

            ComputerInfo oComputerInfo = null;


            // A first octet from 0xE0 to 0xEF (224 to 239) marks IPv4 multicast. If the source is
            // multicast the destination is recorded; otherwise, if the destination is multicast,
            // the source is. A packet with neither end multicast yields nothing.
            if ((SrcFisrtOneAddress >= 0xe0) && (SrcFisrtOneAddress < 0xf0))
            {
                oComputerInfo = new ComputerInfo(DstAddress, m_iPingTimeOut, m_iDNSTimeOut);
            }
            else if ((DstFisrtOneAddress >= 0xe0) && (DstFisrtOneAddress < 0xf0))
            {
                oComputerInfo = new ComputerInfo(SrcAddress, m_iPingTimeOut, m_iDNSTimeOut);
            }

            if (oComputerInfo != null)
            {
               

                TimeSpan ts = DateTime.Now - this.m_oSignalToNetWorkTime;
                // Elapsed time since the round began, as hh:mm:ss. Days are not shown, so 1 h 5
                // min 7 s gives 01:05:07.
                oComputerInfo.DiscoveryTime = string.Format("{0:00}:{1:00}:{2:00}", ts.Hours, ts.Minutes, ts.Seconds);
                ++this.m_iPakectCount;

                if (m_iPakectCount >= 100)
                {
                    this.m_iPakectCount = 0;
                }
             

                // GetType().Name tags the entry with the runtime class name, so a derived engine
                // tags it with its own name.
                this.m_oNetWorkMapping.Enqueue(oComputerInfo,this.GetType().Name);
            }
        }

        /// <summary>
        /// The inverse filter: every non-multicast end of a packet is queued. A unicast packet
        /// therefore gives two entries, source first, and no DiscoveryTime is set.
        /// </summary>
        protected void FilterV4PackageEx(Ipv4Header a_oIPHeader)
        {

            IPAddress SrcAddress = a_oIPHeader.SourceAddress;
            IPAddress DstAddress = a_oIPHeader.DestinationAddress;
            Protocol Type = a_oIPHeader.Protocol;



            UInt32 SrcFisrtOneAddress = BitConverter.ToUInt32(SrcAddress.GetAddressBytes(), 0) & 0x000000FF;
            UInt32 DstFisrtOneAddress = BitConverter.ToUInt32(DstAddress.GetAddressBytes(), 0) & 0x000000FF;

            ComputerInfo oSrcComputerInfo = null;
            ComputerInfo oDstComputerInfo = null;

            if ((SrcFisrtOneAddress < 0xe0) || (SrcFisrtOneAddress >= 0xf0))
            {
                oSrcComputerInfo = new ComputerInfo(SrcAddress, m_iPingTimeOut, m_iDNSTimeOut);

            }

            if ((DstFisrtOneAddress < 0xe0) || (DstFisrtOneAddress >= 0xf0))
            {
                oDstComputerInfo = new ComputerInfo(DstAddress, m_iPingTimeOut, m_iDNSTimeOut);
            }

            if (oSrcComputerInfo != null)
            {
                this.m_oNetWorkMapping.Enqueue(oSrcComputerInfo,this.GetType().Name);

            }

            if(oDstComputerInfo != null)
            {
                this.m_oNetWorkMapping.Enqueue(oDstComputerInfo,this.GetType().Name);
            }

        }

        /// <summary>
        /// Worker-thread body started by Start. It posts the receives first so replies to the
        /// probes are captured, then repeats rounds while m_bIsScanNetWork holds. Each round resets
        /// the round start time, sends up to m_iLoopCount PIM and IGMP pairs with a one-minute wait
        /// after each, logs memory use and waits m_iSpanSleepTime. With a count of 3 and a span of
        /// 600000 ms a round lasts 3 + 10 = 13 minutes.
        /// </summary>
        public  virtual void SignalToNetWork()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::SignalToNetWork");
     
            this.BuildReceiveBuffers();
           
 
            do
            {
                this.m_oSignalToNetWorkTime = DateTime.Now;

                for (int i = 0; i < this.m_iLoopCount && m_bIsScanNetWork; ++i)
                {
                    this.SendSignalV4(this.BuildPIM(), "224.0.0.13", 103);
                    this.SendSignalV4(this.BuildIGMP(), "224.0.0.1", 2);
                    // Stop sets the event, which ends this wait and, through the flag, the rounds.
                    m_WaiteEvent.WaitOne(1000 * 60);
                }
                

                Log4cplus.INFO_LogMessage(string.Format("{0} Finish to Send Signal :Memorey Use {1}", GetType().Name, System.Diagnostics.Process.GetCurrentProcess().PrivateMemorySize64));
               
                // The flag is read only after this wait, so a Stop that comes mid-round ends the
                // loop as soon as the event is set.
                m_WaiteEvent.WaitOne(m_iSpanSleepTime);

           
            }while(m_bIsScanNetWork==true);

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::SignalToNetWork");
        }

        /// <summary>
        /// One-shot probe that runs on the caller's thread. It builds the chosen packets, posts
        /// receives unless already scanning, sets the scanning flag so OnReceive keeps re-posting,
        /// waits two seconds and then sends. The flag stays true, so a later Start returns without
        /// starting the worker.
        /// </summary>
        public void SignalToNetWork(eSignalType a_eSignalType)
        {
            byte[] PIM = null;
            byte[] IGMP = null;

            if ((a_eSignalType & eSignalType.eIGMP) == eSignalType.eIGMP)
            {
                IGMP = BuildIGMP();
            }
            if ((a_eSignalType & eSignalType.ePIM)  == eSignalType.ePIM)
            {
                PIM = BuildPIM();
            }

            // Receives are posted only when not already scanning, because posting again would put
            // a second pending receive on each buffer.
            if (m_bIsScanNetWork == false)
            {
                this.BuildReceiveBuffers();


            }
           


            this.m_bIsScanNetWork = true;

            Thread.Sleep(2*1000);

            if (PIM != null)
            {
                SendSignalV4(PIM, "224.0.0.13", 103);
            }
            if (IGMP != null)
            {
                SendSignalV4(IGMP, "224.0.0.1", 2);
            }


        }

        /// <summary>
        /// Posts one receive per buffer, with the buffer's index as state. Does nothing while the
        /// socket is null, as after a failed InitSocket or a Stop.
        /// </summary>
        protected void BuildReceiveBuffers()
        {
            if (m_SinfferSocket != null)
            {
                for (int i = 0; i < m_NetWorkBuffer.Count; ++i)
                {
                    this.m_SinfferSocket.BeginReceive(m_NetWorkBuffer[i].Array, 0, m_NetWorkBuffer[i].Count, System.Net.Sockets.SocketFlags.None, new AsyncCallback(OnReceive), i);
                }
            }
        }

        /// <summary>
        /// Sends one probe through a new raw socket of the given IP protocol number, so the system
        /// adds an IP header carrying that protocol. A failed reverse DNS lookup is only logged and
        /// doesn't stop the send. Returns true only when SendTo returned without throwing; any
        /// failure, such as a refused raw socket or an unparsable address, is logged and gives
        /// false.
        /// </summary>
        public bool SendSignalV4(byte[] a_pBufferToSend, string a_szMulticastIP, int a_iProtocolType)
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::SendSignalV4");
               
               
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

                Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::SendSignalV4");

                return bResult;     
        }

        /// <summary>
        /// Sends the given bytes through a raw IPv4 socket to the broadcast address. Errors go only
        /// to the console, and the caller gets no result.
        /// </summary>
        public void SendARPSignal(byte[] a_pBufferToSend)
        {
            Socket oSendSocket = null;

            try
            {
                using (oSendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Raw, ProtocolType.IPv4))
                {
                    IPEndPoint EndPoint = new IPEndPoint(IPAddress.Broadcast, 219);
                    oSendSocket.SendTo(a_pBufferToSend, EndPoint);

                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
            }
        }

        /// <summary>
        /// Builds a PIM Hello with a Hold Time option of 60 and a Generation ID option. Option
        /// fields go through HostToNetworkOrder, and the Int16 casts pick the 16-bit overload so
        /// each field stays two bytes: 60 is 0x003C and is written as bytes 00 3C. Header fields
        /// are set as they are, with the checksum left 0 here.
        /// </summary>
        protected byte[] BuildPIM()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::BuildGIM");
  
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
            // Without a cast the int overload is used, so this value fills four bytes, matching
            // the option length of 4.
            oPI_Hello.GenerationID.Value = IPAddress.HostToNetworkOrder(564);

            byte[] PackageBUffer = oPI_Hello.GetBuffer();

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::BuildGIM");

            return PackageBUffer;

        }

        protected byte[] BuildIGMP()
        {

            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::BuildIGMP");

            // The bytes come from IgmpHeader.GetProtocolPacketBytes with an empty payload and the
            // group address 0.0.0.0.
            byte[] buffer = new IgmpHeader { VersionType = 0x11, MaximumResponseTime = 0xC8, Checksum = 0, GroupAddress = IPAddress.Any }.GetProtocolPacketBytes(new byte[0]);

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::BuildIGMP");

            return buffer;
                       
        }

        protected byte[] BuildIGMPV2()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::BuildIGMPV2");
            
            // Fixed 8-byte array. A new one is made on each call, so a caller can change it
            // without affecting later calls.
            byte[] buffer = {0x11,0x5,0,0, 0,0, 0,0                   
            };

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::BuildIGMPV2");
            return buffer;

        }
       
        protected byte[] BuildIGMPV3()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::BuildIGMPV3");
            // Fixed 12-byte array: the 8 bytes of BuildIGMPV2 followed by four more.
            byte[] buffer = {0x11,0x5,0,0, 0,0, 0,0,
			               0x2,0x7d,0,0
			         };
            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::BuildIGMPV3");
            return buffer;

        }

        /// <summary>
        /// Builds an ARP request from the first interface that is up and has an IPv4 unicast
        /// address, using that interface's MAC and address. Interfaces are taken in the order
        /// GetAllNetworkInterfaces gives. Returns null when no interface qualifies.
        /// </summary>
        protected byte[] BuildARP()
        {
            NetworkInterface[] Interfaces = NetworkInterface.GetAllNetworkInterfaces();

            for (int i = 0; i < Interfaces.Length; ++i)
            {
                if (Interfaces[i].OperationalStatus == OperationalStatus.Up)
                {
                    foreach (UnicastIPAddressInformation AddInfo in Interfaces[i].GetIPProperties().UnicastAddresses)
                    {
                        if (AddInfo.Address.AddressFamily == AddressFamily.InterNetwork)
                        {
                            return new ArpPacket
                            {
                                FormatHardwareAddress = 1,
                                FormatProtocolAddress = 0x0800,
                                ArpOpcode = 1,
                                SourcePhysicalAddress = Interfaces[i].GetPhysicalAddress(),
                                SourceIPAddress = AddInfo.Address
                            }.GetArpPacket();
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Returns at once while scanning. If the socket can't be opened, the flag stays true and
        /// no worker runs, so later Starts also return at once until Stop clears the flag.
        /// </summary>
        public override void Start()
        {
            if (m_bIsScanNetWork == true)
            {
                return;
            }
            else
            {
                Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::Start");
                this.m_bIsScanNetWork = true;
                // A Stop closed the socket and set the event: a new start opens a new socket and
                // waits again.
                if (this.m_SinfferSocket == null)
                {
                    this.InitSocket();
                }
                // Without this reset, every wait in SignalToNetWork would return at once and the
                // rounds would run back to back.
                this.m_WaiteEvent.Reset();

                if (this.m_SinfferSocket != null)
                {

                    this.m_WoringThread = new Thread(new ThreadStart(this.SignalToNetWork));
                    this.m_WoringThread.Priority = ThreadPriority.Highest;
                    this.m_WoringThread.Start();
                }

                Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::Start");
            }
        }

        /// <summary>
        /// The order matters. The flag is cleared first so OnReceive stops re-posting; closing the
        /// socket ends the pending receives with an error that OnReceive catches; setting the event
        /// wakes the worker from its wait; and Join waits until SignalToNetWork has left its loop.
        /// Join on a worker that has already ended returns at once.
        /// </summary>
        public override void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter SinfferEngine::Stop");
            this.m_bIsScanNetWork = false;

            if (this.m_SinfferSocket != null)
            {
                this.m_SinfferSocket.Close();
                this.m_SinfferSocket = null;
                this.m_WaiteEvent.Set();

            }    
            if (m_WoringThread != null)
            {
                this.m_WoringThread.Join();
            }

            Log4cplus.DEBUG_LogMessage("Exit SinfferEngine::Stop");



        }
    }



}

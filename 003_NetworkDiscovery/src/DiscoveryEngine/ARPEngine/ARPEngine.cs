/*
 * Finds hosts on each local IPv4 subnet by reading the system ARP cache, pings them, and queues
 * the ones that answer into the network mapping. A worker thread started by Start runs in passes.
 * Each pass creates an app domain through the ping manager, scans every interface that is up,
 * unloads the domain, then sleeps for the configured span or until Stop or PreparationToStop
 * signal the shared event. Within a pass, access to the ARP table is taken and released through
 * the ping manager, and the table is read through GetIpNetTable. The AppDomainManager setter must
 * be called before Start.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Net;
using System.Threading;
using NetworkDiscovery.UnmanagedInterface;
using NetworkDiscovery.SmartList;
using NetworkDiscovery.DiscoveryEngine.IPRange;

namespace NetworkDiscovery.DiscoveryEngine.ARPEngine
{
	/// <summary>
	/// Search For new computers with ARP query
	/// </summary>
	internal class ARPEngine: INetWorkSanner
	{
		#region Types
		/// <summary>
		/// Mirrors one row of the table GetIpNetTable returns: interface index, physical address
		/// length, eight MAC bytes, IPv4 address and entry type. With this sequential layout
		/// Marshal.SizeOf gives 4+4+8+4+4 = 24 bytes.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		protected struct MIB_IPNETROW
		{
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwIndex;
			
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwPhysAddrLen;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac0;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac1;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac2;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac3;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac4;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac5;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac6;
			
			[MarshalAs(UnmanagedType.U1)]
			public Byte mac7;
			
			/// <summary>
			/// Holds the IPv4 address in network byte order, the layout the IPAddress(long)
			/// constructor expects, so the bytes come out in written order.
			/// </summary>
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwAddr;
			
			[MarshalAs(UnmanagedType.U4)]
			public UInt32 dwType;
		}
		#endregion
	
		#region Memebers
		/// <summary>
		/// Returns 0 on success; bOrder true asks for rows sorted by address.
		/// </summary>
		[DllImport("iphlpapi.dll")]
		protected static extern int GetIpNetTable(IntPtr pIpNetTable, ref int pdwSize, bool bOrder);
		/// <summary>
		/// Stride used to step from one marshalled row to the next in GetArpTable.
		/// </summary>
		protected int m_MIB_IPNETROW_SIZE;
		protected int m_iCurrentIPCount = 0;
		protected NetWorkMapping m_oNetWorkMapping = null;
		protected AppDomainPingManager    m_oAppDomainPingManager = null;
		protected Thread m_oWoringThread = null;
		protected AutoResetEvent m_oEvent = null;
		protected string m_szAppDomainKey = null;
		#endregion

		#region constructors
		/// <summary>
		/// update the NetWorkMassping (NDS object)
		/// </summary>
		public ARPEngine(NetWorkMapping a_oNetWorkMapping)
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::Constructor");
			m_MIB_IPNETROW_SIZE = Marshal.SizeOf(new MIB_IPNETROW());
			m_iCurrentIPCount = 0;
			m_oNetWorkMapping = a_oNetWorkMapping;
			// Start replaces this thread with a new one, so this instance is never run.
			m_oWoringThread = new Thread(Run);
			m_oEvent = new AutoResetEvent(false);
			// The default of 1000*60*60 ms is one hour between passes.
			m_iSpanSleepTime = this.ReadTimeOutVaueFromConfig("ARP_SPAN_TIMR", 1000 * 60 * 60);
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::Constructor");
		}
		#endregion 

		#region Methods
		/// <summary>
		/// Worker loop; each pass works inside a fresh app domain keyed by this engine's type name.
		/// </summary>
		protected void Run()
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::Run");
			do
			{
				m_szAppDomainKey = m_oAppDomainPingManager.CreateAppDomain(this.GetType().Name);
				RunArp();	 
				m_oAppDomainPingManager.UnLoadAppDomain(m_szAppDomainKey);
				// A stop signal may already have been taken by the wait in GetArpAccess.
				if (m_bIsRuning)
				{
					m_oEvent.WaitOne(m_iSpanSleepTime);
				}
			}  while (m_bIsRuning);
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::Run");
		}
		/// <summary>
		/// Runs one scan per IPv4 unicast address that has a mask, on each interface whose status
		/// is Up.
		/// </summary>
		protected void RunArp()
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::RunArp");
			NetworkInterface[] l_arrNetWorkInterFaces = NetworkInterface.GetAllNetworkInterfaces();
			IPAddress l_oLocalIP = null;
			IPAddress l_oMaskIP = null;
			IPAddress l_SubNetAddress = null;
		   for(int i=0; i < l_arrNetWorkInterFaces.Length; i++)
			{
				if(l_arrNetWorkInterFaces[i].OperationalStatus == OperationalStatus.Up)
				{
					foreach(UnicastIPAddressInformation l_oUnicastIPAddressInformation in l_arrNetWorkInterFaces[i].GetIPProperties().UnicastAddresses)
					{

						l_oLocalIP = l_oUnicastIPAddressInformation.Address;
						l_oMaskIP = l_oUnicastIPAddressInformation.IPv4Mask;
						// IPv6 addresses and addresses without an IPv4 mask are skipped.
						if(l_oLocalIP.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && l_oMaskIP != null)
						{
							l_SubNetAddress = this.GetSubNetAddress(l_oLocalIP, l_oMaskIP);
							RunArp(l_SubNetAddress, l_oMaskIP);
						}
					}
					// The stop flag is checked once per interface, after all of its addresses are
					// scanned.
					if(m_bIsRuning == false)
					{
						Log4cplus.DEBUG_LogMessage("Exit ARPEngine::RunArp");
						return;
					}
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::RunIPRange");
		}

		protected IPAddress GetSubNetAddress(IPAddress a_oLocalIP, IPAddress  a_MaskIP)
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::GetSubNetAddress");
			byte[]  l_arrLocalIP = a_oLocalIP.GetAddressBytes();
			byte[] l_arrMaskIP = a_MaskIP.GetAddressBytes();
			byte[] l_arrSubNetAddress = new byte[l_arrMaskIP.Length];
			for (int i = 0; i < l_arrSubNetAddress.Length; i++)
			{
				l_arrSubNetAddress[i] = (byte)(l_arrLocalIP[i] & l_arrMaskIP[i]);
			}
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::GetSubNetAddress");
			return new IPAddress(l_arrSubNetAddress);
		}

		/// <summary>
		/// Reads the ARP table, keeps the entries inside the given subnet, pings them through the
		/// ping manager and enqueues the results.
		/// </summary>
		protected void RunArp(IPAddress a_BaseAddress, IPAddress a_MaskIP)
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::RunArp");
			MIB_IPNETROW[] l_arrArpTable = null;
			Dictionary<IPAddress, string> l_oIPStringsDictionary = new Dictionary<IPAddress,string>();
			try
			{
				// Blocks until the ping manager grants ARP access, and releases it right after the
				// read.
				GetArpAccess(true);
				l_arrArpTable = this.GetArpTable();
				GetArpAccess(false);
			}
			catch (System.Exception e)
			{
				Log4cplus.ERROR_LogMessage(string.Format("Error Happend in GetArpTable System Description {0}", e.Message));
				// On a failed read the scan goes on with no rows, and access is still released.
				l_arrArpTable = new MIB_IPNETROW[0];
				GetArpAccess(false);
			}
			IPAddress l_arpIP = null;
			byte[] l_arrNetWorkAddressInbytes = a_BaseAddress.GetAddressBytes();
			byte[] l_arrMaskInbytes = a_MaskIP.GetAddressBytes();
			byte[] l_arrARPAddressInbytes = null;
			bool l_bIsNetWokrClient = false;
			ComputerInfo l_ComputerInfo = null;
			m_iCurrentIPCount = 0;
			Log4cplus.INFO_LogMessage(string.Format("Arp Table Size {0}", l_arrArpTable.Length));
			for (int i = 0; i < l_arrArpTable.Length; i++)
			{
				// m_iCurrentIPCount is reset above but not counted here.
				l_arpIP = new IPAddress(l_arrArpTable[i].dwAddr);
				l_arrARPAddressInbytes = l_arpIP.GetAddressBytes();
				l_bIsNetWokrClient = bIsNetWorkAddress(l_arrNetWorkAddressInbytes, l_arrARPAddressInbytes, l_arrMaskInbytes);
				if(l_bIsNetWokrClient == true)
				{
					// The same IP can appear in several rows, for example on several interfaces;
					// only the first is kept.
					if (!l_oIPStringsDictionary.ContainsKey(l_arpIP))
					{
						l_oIPStringsDictionary.Add(l_arpIP, l_arpIP.ToString());
					}
					else
					{
						Log4cplus.INFO_LogMessage(String.Format("Duplicate IP  {0}",l_arpIP.ToString()));
					}
				}
				if(m_bIsRuning == false)
				{
					break;
				}
			}
           if (m_bIsRuning)
           {
				Log4cplus.INFO_LogMessage(String.Format("Send Address To Check {0}", l_oIPStringsDictionary.Count));
				// The dictionary is passed by ref; the log line after the call reports its count
				// as the addresses that answered.
				m_oAppDomainPingManager.InvokeFastPing(m_szAppDomainKey, ref l_oIPStringsDictionary, true);
				Log4cplus.INFO_LogMessage(String.Format(" Address that return Online {0}", l_oIPStringsDictionary.Keys.Count));
				if (m_bIsRuning)
				{
					foreach (IPAddress l_IP in l_oIPStringsDictionary.Keys)
					{
						// Each address becomes a ComputerInfo with the ping and DNS timeouts,
						// tagged with this engine's type name as its source.
						l_ComputerInfo = new ComputerInfo(l_IP, this.m_iPingTimeOut, this.m_iDNSTimeOut);
						m_oNetWorkMapping.Enqueue(l_ComputerInfo, this.GetType().Name);
					}
				}
           }
           l_oIPStringsDictionary.Clear();
           l_oIPStringsDictionary = null;
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::RunArp");
		}
		/// <summary>
		/// Repeats the take-or-release request until it succeeds or the engine stops, so on stop it
		/// can return without access.
		/// </summary>
		protected void GetArpAccess(bool a_bMode)
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::GetArpAccess");
			bool l_bIsGetAccess = false;
			do
			{
				l_bIsGetAccess = m_oAppDomainPingManager.ARPAcessControl(a_bMode);
				if(l_bIsGetAccess == false)
				{
					// A Stop or PreparationToStop sets the event, ending this wait early and using
					// up the signal.
					m_oEvent.WaitOne(1000 * 60);
				}
			}while (m_bIsRuning && !l_bIsGetAccess);
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::GetArpAccess");
		}
		/// <summary>
		/// Get  IPNETTable Arp command
		///  A Array of GetIpNetTable
		/// </summary>
		protected MIB_IPNETROW[] GetArpTable()
		{

			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::GetArpTable");
			MIB_IPNETROW[] l_arrARpList = null;
			IntPtr l_hBuffer = IntPtr.Zero;
			int l_iBuffSZ = 0;
			// The first call, with a size of zero, only reports the size the buffer needs; the
			// second call fills the buffer. Unless it succeeds (an empty table, or one that grew
			// in between), the buffer holds no rows.
			GetIpNetTable(l_hBuffer, ref l_iBuffSZ, true);
			l_hBuffer = Marshal.AllocHGlobal(l_iBuffSZ);
			int l_iResult = ARPEngine.GetIpNetTable(l_hBuffer, ref l_iBuffSZ, true);
			IntPtr l_hRow = l_hBuffer;
			// The buffer starts with a 4-byte entry count followed by the rows.
			int l_iEntries = (l_iResult == 0) ? Marshal.ReadInt32(l_hRow) : 0;
			// Skips the count so the pointer lands on the first row.
			l_hRow = new IntPtr(l_hRow.ToInt64() + 4);
			l_arrARpList = new MIB_IPNETROW[l_iEntries];
			for (int i = 0; i < l_iEntries; i++)
			{
				l_arrARpList[i] = (MIB_IPNETROW)
							   Marshal.PtrToStructure(l_hRow, typeof(MIB_IPNETROW));
				// Rows are packed, so each next row is one struct size (24 bytes) further on.
				l_hRow = new IntPtr(l_hRow.ToInt64() + m_MIB_IPNETROW_SIZE);
			}
			// The rows are copied into managed structs by now, so the buffer can be freed.
			Marshal.FreeHGlobal(l_hBuffer);
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::GetArpTable");
			return l_arrARpList;
		}
		protected bool bIsNetWorkAddress(byte[] a_pNetWorkAddressInByte, byte[] a_pARPAddressInByte, byte[] a_pMaskInByte)
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::bIsNetWorkAddress");
			bool l_bIsNetWorkClient = true;
			for (int i = 0; i < a_pNetWorkAddressInByte.Length; i++)
			{
				// Under the mask the address must give the network's own bytes, so a mask such as
				// /20 that splits a byte keeps the hosts of its partial byte.
				if (a_pNetWorkAddressInByte[i] != (a_pARPAddressInByte[i] & a_pMaskInByte[i]))
				{
					l_bIsNetWorkClient = false;
					break;
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::bIsNetWorkAddress");
			return l_bIsNetWorkClient;
 
		}
		#endregion

		#region Overrides

		/// <summary>
		/// A Start while already running does nothing.
		/// </summary>
		public override void Start()
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::Start");
			if (this.m_bIsRuning == false)
			{
				this.m_bIsRuning = true;
				// A new thread each time, so a Start after Stop runs again, and waits again.
				this.m_oEvent.Reset();
				this.m_oWoringThread = new Thread(Run);
				this.m_oWoringThread.Start();
			}
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::Start");
		}

		public override void Stop()
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::Stop");
			// Clears the flag, wakes any wait, then blocks until the worker thread has finished
			// its current step.
			this.m_bIsRuning = false;
			this.m_oEvent.Set();
			this.m_oWoringThread.Join();
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::Stop");
		}

		public override void PreparationToStop()
		{
			Log4cplus.DEBUG_LogMessage("Enter ARPEngine::PreparationToStop");
			// Same signal as Stop but without joining, so the caller is not blocked.
			this.m_bIsRuning = false;
			this.m_oEvent.Set();
			Log4cplus.DEBUG_LogMessage("Exit ARPEngine::PreparationToStop");
		}

		#endregion

		/*********************************************************************************
		* Setter Array
		********************************************************************************/
		#region Singleton properties

		public AppDomainPingManager AppDomainManager
		{
			// Run calls CreateAppDomain on this manager, so it must be set before Start.
			set
			{
				m_oAppDomainPingManager = value;
			}
		}
		#endregion
	}
}

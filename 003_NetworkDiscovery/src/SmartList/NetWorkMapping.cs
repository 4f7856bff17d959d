/*
 * Keeps an in-memory map of discovered computers keyed by the string form of their IP address, and
 * maintains it with two worker threads. Engines call Enqueue, which queues a computer and signals
 * the mapping thread; that thread drains the queue into the dictionary, merging into existing
 * entries. The keep-live thread wakes on a timer or a signal, pings computers not known to be
 * live, removes the ones still listed after the ping, then either forces an XML backup or runs a
 * DNS refresh, and raises OnDomainListChange when the domain set changes. The constructor restores
 * the map from the backup file or seeds it with the local machine; Start launches both threads,
 * and Stop or PreparationToStop clear the running flag and signal both events. The queue and the
 * dictionary are each locked on themselves, and readers work on array snapshots taken by
 * ComputerInfoList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using System.Runtime.InteropServices;
using NetworkDiscovery;
using NetworkDiscovery.UnmanagedInterface;
using System.Configuration;
using System.Reflection;

using System.DirectoryServices;

namespace NetworkDiscovery.SmartList
{
	/// Detailed solution to handle hosts from given engines
	internal class NetWorkMapping : INetWorkMapping
	{
		/// <summary> Define delegate to handle event for the domains are changing</summary>
		public delegate bool DomainListChangeDelegate(getNdsResp a_oGetDomainsResp);
		/// <summary>Define event that to trigger of domain change</summary>
		public event DomainListChangeDelegate OnDomainListChange;

		/// <summary>Define delegate to handle Active Directory from c#</summary>
		public delegate void InvokeActiveDirectory(getNds a_oXSDNdsRequest, List<ComputerInfo> a_oComputerNameList, Dictionary<string, string> a_oIgnorDictionaryList);
		/// <summary>Define a event to handle active directory feath if it's need</summary>
		public event InvokeActiveDirectory OnInvokeActiveDirectory;

		/// <summary>Saved mapping result queue reference</summary>
		protected Queue<ComputerInfo> m_oIncomingComputerQueue;
		/// <summary>Computers mapping Dictionary</summary>
		protected Dictionary<string, ComputerInfo> m_oIncomingComputerDictionary;
		/// <summary>Mapping thread reference</summary>	
		protected Thread m_oMappingThread;
		/// <summary>Thread that checks the life time of computers who had found</summary>
		protected Thread m_oVerifyKeepLiveThread;
		/// <summary>Event to signal the verify life thread</summary>
		protected ManualResetEvent m_oKeepLiveEvent;
		/// <summary>signal event for the mapping computer</summary>
		protected ManualResetEvent m_Event;
		/// <summary>Save computer life time for verify them if thery stil connected</summary>
		protected int m_iSpanTime;
		/// <summary>If thread is runing</summary>
		protected bool m_bIsRuniung;
		/// <summary>File path of computers backup</summary>
		protected string m_szXmlPath;
		/// <summary> Max verify time </summary>	
		protected int m_iPingTimeOut;
		/// <summary>Dns TimeOut</summary>
		protected int m_iDNSTimeOut;
		/// <summary>Time to check on the computer how is busy from last computer found</summary>
		protected int m_AssetMaintainTimeIntervalHours;
		/// <summary>Computers count at the last DNS resolve</summary>
		protected int m_iLastIncomingComputerDictionaryCount;
		/// <summary>SMB object reference</summary>
		protected SMBManager m_oSMBManager;
		/// <summary>DNS Manager object</summary>
		protected DNSManager m_oDNSManager;
		/// <summary>Last Domains List to comper</summary>
		protected string[] m_oLastDomainsList;
		/// <summary>ping manager for fast ping</summary>
		protected DiscoveryEngine.IPRange.AppDomainPingManager m_oAppDomainPingManager;
		/// <summary>Watcher change of config file</summary>
		protected FileSystemWatcher m_oFileSystemWatcher;

		// Constructor
		public NetWorkMapping()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::Constructor");

			// Get resourc from config file
			m_iSpanTime = ReadTimeOutVaueFromConfig("KEEP_LIFE_SPAN_TIME", 60000);
			// Each setting falls back to its default when it is missing, empty or not an integer;
			// the span read just above is the KeepLiveProcess wait in milliseconds, so by default
			// the verify thread runs once a minute when nothing signals it.
			m_iPingTimeOut = ReadTimeOutVaueFromConfig("PING_TIME_OUT", 500);
			m_iDNSTimeOut = ReadTimeOutVaueFromConfig("DNS_TIME_OUT", 3000);
			m_AssetMaintainTimeIntervalHours = ReadTimeOutVaueFromConfig("ASSET_MAINTAIN_TIME_INTERVAL_HOURS", 6);

			// Initilize resource
			m_oIncomingComputerQueue = new Queue<ComputerInfo>(10);    // Create a queue to saved computers
			// Every add, lookup and removal keys this dictionary by IPAddress.ToString(), so one
			// address always maps to one entry.
			m_oIncomingComputerDictionary = new Dictionary<string, ComputerInfo>(10);	// Create Dictionary to saved computers

			// Create event to control threads
			m_Event = new ManualResetEvent(false); // Create mapper Event
			// Both events are manual-reset, so each waiting thread resets its own event after
			// waking, and a Set made before the wait is not lost.
			m_oKeepLiveEvent = new ManualResetEvent(false); // Keep life Event

			// Create Object for share objects
			m_oSMBManager = new SMBManager();
			// One SMB manager and one DNS manager are shared by every ComputerInfo in the map;
			// each path that adds a computer assigns them.
			m_oDNSManager = new DNSManager();


			// Find backup file
			string DataPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NetworkDiscovery");
			// The backup lives under the per-user application data folder; the folder is created
			// here so the later XmlDocument.Save has a directory to write into.
			if (!System.IO.Directory.Exists(DataPath))
			{
				System.IO.Directory.CreateDirectory(DataPath);
			}
			m_szXmlPath = Path.Combine(DataPath, "ComputersList.xml");

			// An existing backup restores the previous map; otherwise only the local machine is
			// added, and only when it has an IPv4 address.
			if (System.IO.File.Exists(m_szXmlPath))
			{
				// Upload from backup file
				BuildComputersFromXml();
			}
			else
			{
				// Create first message to send
				BuildSinglComputer();
			}

			// Config watching starts here, before Start, so a ForceBackup request is handled even
			// while the worker threads are not running.
			this.WatchConfigFileChange();

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::Constructor");

		}

		// Upload form backup file
		protected void BuildComputersFromXml()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::BuildComputersFromXml");

			XmlDocument l_oBackupXml = null;
			XmlElement l_oListXml = null;
			ComputerInfo l_oNewComputer = null;
			string l_szDomainName = null;
			IPAddress l_oIPAddress = null;

			try
			{
				l_oBackupXml = new XmlDocument();

				// Upload
				l_oBackupXml.Load(m_szXmlPath);


				// Root element
				l_oListXml = l_oBackupXml.DocumentElement;

				// The expected layout is the one AppendComputersToXmlList writes: under the root,
				// one element per domain named after that domain, each holding Computer elements
				// with IP, Name, ComputerPlatform and OSName attributes.
				foreach (XmlElement l_oDomainxml in l_oListXml)
				{

					// Domain Name
					l_szDomainName = l_oDomainxml.Name;


					// Unassigned domain
					if (l_szDomainName.ToUpper() == "Unassigned".ToUpper())
					{
						// The UNASSIGNED element holds computers saved with no domain; the ToUpper
						// comparison matches it in any case and maps it back to a null domain.
						l_szDomainName = null;
					}

					foreach (XmlElement l_oComputerAttributes in l_oDomainxml)
					{

						// Convert ipadreess from string to IPAddress
						l_oIPAddress = IPAddress.Parse(l_oComputerAttributes.Attributes["IP"].Value);

						// Create new ComputerInfo
						l_oNewComputer = new ComputerInfo(l_oIPAddress, l_oComputerAttributes.Attributes["Name"].Value, l_szDomainName, m_iPingTimeOut, m_iDNSTimeOut);
						l_oNewComputer.SMB = m_oSMBManager;
						l_oNewComputer.DNSManagerObjet = m_oDNSManager;
						// ComputerPlatform holds the enum member name, which is what Enum.GetName
						// writes on save.
						l_oNewComputer.PlatformID = (OSDFilterType)Enum.Parse(typeof(OSDFilterType), l_oComputerAttributes.Attributes["ComputerPlatform"].Value);

						l_oNewComputer.OSName = l_oComputerAttributes.Attributes["OSName"].Value;


						// No lock is taken because this runs only from the constructor, before
						// Start creates any thread. When an IP repeats, the first entry is kept
						// and the later one is only logged.
						if (!m_oIncomingComputerDictionary.ContainsKey(l_oIPAddress.ToString()))
						{
							m_oIncomingComputerDictionary.Add(l_oIPAddress.ToString(), l_oNewComputer);
						}
						else
						{
							Log4cplus.INFO_LogMessage(string.Format("Duplicate IPAddress {0}", l_oIPAddress.ToString()));
						}
						Log4cplus.INFO_LogMessage(string.Format("{0:15} {1} Upload from backup to {2}", l_oNewComputer.IP.ToString(), l_oNewComputer.Name, l_oNewComputer.Domain));

					}


				}
			}
			catch (System.Exception)
			{
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::BuildComputersFromXml");
		}

		// Create first computer
		protected void BuildSinglComputer()
		{

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::BuildSinglComputer");

			// list interfaces 
			NetworkInterface[] l_oNetworkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			IPAddress l_oMyIpadrees = null;
			ComputerInfo l_oMyComputer = null;

			// Get a valid Ipv4 Address from any interfaces
			for (int Adapters = 0; Adapters < l_oNetworkInterfaces.Length; Adapters++)
			{
				// The first IPv4 unicast address of the first interface that has one is taken, in
				// the order GetAllNetworkInterfaces returns them, with no filtering by interface
				// type.
				foreach (UnicastIPAddressInformation addr in l_oNetworkInterfaces[Adapters].GetIPProperties().UnicastAddresses)
				{
					if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
					{
						l_oMyIpadrees = addr.Address;
						break;
					}
				}
				if (l_oMyIpadrees != null)
				{
					break;
				}
			}

			if (l_oMyIpadrees != null)
			{
				l_oMyComputer = new ComputerInfo(l_oMyIpadrees, m_iPingTimeOut, m_iDNSTimeOut);
				// Get System Information
				l_oMyComputer.OSName = Environment.OSVersion.VersionString;
				l_oMyComputer.Name = Environment.MachineName;

				// Find autenitcted domain
				try
				{
				
					IntPtr l_oWKSTA_INFO_100Ptr = IntPtr.Zero;
					int l_Retuen = 0;
					// NetWkstaGetInfo at level 100 returns a WKSTA_INFO_100 whose wki100_langroup
					// is the domain or workgroup name. The struct is copied out with
					// PtrToStructure before NetApiBufferFree releases the buffer. A zero pointer
					// leaves the domain null and logs the return code.
					l_Retuen = ExternCalls.NetWkstaGetInfo(l_oMyComputer.Name, 100, ref l_oWKSTA_INFO_100Ptr);
					if (l_oWKSTA_INFO_100Ptr != IntPtr.Zero)
					{
						WKSTA_INFO_100 wkstObj = (WKSTA_INFO_100)Marshal.PtrToStructure(l_oWKSTA_INFO_100Ptr, typeof(WKSTA_INFO_100));

						l_oMyComputer.Domain = wkstObj.wki100_langroup;
						ExternCalls.NetApiBufferFree(l_oWKSTA_INFO_100Ptr);
					}
					else
					{
						l_oMyComputer.Domain = null;
						Log4cplus.INFO_LogMessage(string.Format("Not Found Domain Error Code {0}", l_Retuen));
					}

				}
				catch (System.Exception l_oError)
				{
					Log4cplus.ERROR_LogMessage(string.Format("Error in get Connected Domain System Description {0}", l_oError.Message));
					l_oMyComputer.Domain = null;
				}

				l_oMyComputer.PlatformID = OSDFilterType.eWindows;
				// Stamping the access time now makes the entry count as freshly seen;
				// IPRangeReport only reports computers whose access time is within the last
				// minute.
				l_oMyComputer.LastAcessTime = DateTime.Now;

				l_oMyComputer.SMB = m_oSMBManager;
				l_oMyComputer.DNSManagerObjet = m_oDNSManager;

				// Add cannot meet a duplicate key here, because the constructor calls this only
				// when no backup was loaded and the dictionary is still empty.
				m_oIncomingComputerDictionary.Add(l_oMyIpadrees.ToString(), l_oMyComputer);

			}


			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::BuildSinglComputer");

		}

		// Read Timeout value from config
		internal static int ReadTimeOutVaueFromConfig(string a_szConfigKey, int a_iDefaultValue)
		{
			// The value is not range-checked: "abc" or an empty value gives the default, while
			// "-5" parses and is returned as -5.
			Int32 l_outInt = 0;

			string l_szStringTimeOut = null;
			l_szStringTimeOut = System.Configuration.ConfigurationManager.AppSettings[a_szConfigKey];

			if (l_szStringTimeOut == null || l_szStringTimeOut.Length == 0)
			{
				l_outInt = a_iDefaultValue;
			}
			else
			{
				if (!Int32.TryParse(l_szStringTimeOut, out l_outInt))
				{
					l_outInt = a_iDefaultValue;
				}

			}
			return l_outInt;
		}

		protected void WatchConfigFileChange()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::WatchConfigFileChange");

			// Only NetworkDiscovery.exe.config in the directory of the executing assembly is
			// watched, and only last-write changes are reported.
			string App_Dir_Path_Name = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
			m_oFileSystemWatcher = new FileSystemWatcher(App_Dir_Path_Name, "NetworkDiscovery.exe.config");
			m_oFileSystemWatcher.EnableRaisingEvents = true;
			m_oFileSystemWatcher.NotifyFilter = NotifyFilters.LastWrite;

			m_oFileSystemWatcher.Changed += new FileSystemEventHandler(ConfigFileChanged);
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::WatchConfigFileChange");
		}

		/// <summary>
		/// Reacts to an edit of the config file: it reads ForceBackup from the file, writes it back
		/// as "0", and forces an XML backup when the value read was "1". The lock serialises
		/// handlers because one save can raise Changed more than once.
		/// </summary>
		private void ConfigFileChanged(object sender, FileSystemEventArgs e)
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::ConfigFileChanged");
			// One write can raise two Changed events; their handlers run one at a time.
			lock (m_oFileSystemWatcher)
			{
			Configuration configurationFile = null;
			string l_szForceAcvtion = null;
			bool l_bforceReset = false;
			try
			{
			configurationFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
			// When the ForceBackup key is absent, Settings returns null and reading Value throws,
			// which sends control to the fallback path below.
			l_szForceAcvtion =  configurationFile.AppSettings.Settings["ForceBackup"].Value;
			// Raising events is turned off around the Save so that this handler's own write to the
			// file does not trigger it again.
			m_oFileSystemWatcher.EnableRaisingEvents = false;
			configurationFile.AppSettings.Settings["ForceBackup"].Value = "0";
			configurationFile.Save();
			m_oFileSystemWatcher.EnableRaisingEvents = true;
			if (l_szForceAcvtion == "1")
			{
				this.SaveXml(true);
			}
		
			}
			catch (System.Exception l_oException)
			{
				Log4cplus.ERROR_LogMessage(string.Format("Error In Read Config file System Description {0}",l_oException.Message ));
				// This flag selects the second path, which reads ForceBackup through the
				// ConfigurationManager cache instead of the opened file.
				l_bforceReset = true;
			}
			try
			{
				if (l_bforceReset)
				{
					// RefreshSection makes the next AppSettings read load appSettings from disk,
					// so the value just written to the file is the one seen.
					ConfigurationManager.RefreshSection("appSettings");
					l_szForceAcvtion = System.Configuration.ConfigurationManager.AppSettings["ForceBackup"];
					m_oFileSystemWatcher.EnableRaisingEvents = false;
					if (l_szForceAcvtion == "1")
					{
						this.SaveXml(true);
					}
					// The in-memory settings collection is read-only, so this write throws and the
					// catch below turns watching back on.
					System.Configuration.ConfigurationManager.AppSettings["ForceBackup"] = "0";
					ConfigurationManager.RefreshSection("appSettings");
					m_oFileSystemWatcher.EnableRaisingEvents = true;
				}
			}
			catch (System.Exception)
			{
				m_oFileSystemWatcher.EnableRaisingEvents = true;
			}
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::ConfigFileChanged");
		}



		// From Client Engines insert ne computer
		public void Enqueue(ComputerInfo a_oNewComputer, string a_EngineName)
		{
			// Save compario to Queue and signal mapping thread.

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::Enqueue");
			// The DNS manager is attached before GetAddressByName runs. A computer that arrives
			// without an IP is resolved by name; when that fails it is dropped and never queued.
			a_oNewComputer.DNSManagerObjet = m_oDNSManager;
			if (a_oNewComputer.IP == null && !a_oNewComputer.GetAddressByName())
			{
				Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::Enqueue");
				return;
			}
			a_oNewComputer.EngineName = a_EngineName;

			// This lock pairs with the one around Dequeue in MappingThreadProcess; Queue<T> itself
			// is not thread-safe.
			lock (m_oIncomingComputerQueue)
			{
				m_oIncomingComputerQueue.Enqueue(a_oNewComputer);
			}

			// Setting the event wakes the mapping thread if it is waiting; if it is busy, the
			// signal stays set until its next wait.
			m_Event.Set();

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::Enqueue");

		}

		/// <summary>Insert computer ffrom Queeu to Dictionary</summary>
		protected void MappingThreadProcess()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::MappingThreadProcess");
			ComputerInfo l_oNewComputer = null;

			do
			{
				l_oNewComputer = null;
				// Count is read outside the lock. Only the mapping thread dequeues, so a count
				// above zero still holds when Dequeue runs.
				if (m_oIncomingComputerQueue.Count > 0)
				{
					lock (m_oIncomingComputerQueue)
					{
						l_oNewComputer = m_oIncomingComputerQueue.Dequeue();
					}
				}
				else
				{
					// An Enqueue between the Count check and WaitOne leaves the event set, so
					// WaitOne returns at once. An item queued between WaitOne and Reset is still
					// picked up, because the loop checks Count again before it waits.
					m_Event.WaitOne();
					m_Event.Reset();
				}

				if (l_oNewComputer != null)
				{

					// Computers whose address IsValidIPAddress rejects are dropped here: 0.x,
					// 127.x, 240–255.x and 169.254.x.x.
					if (l_oNewComputer.IP == null || this.IsValidIPAddress(l_oNewComputer.IP.GetAddressBytes()))
					{
						l_oNewComputer.AssetMaintainTimeIntervalHours = m_AssetMaintainTimeIntervalHours;
						this.MappingNetWorkProcess(l_oNewComputer);
					}
				}

			} while (m_bIsRuniung);
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::MappingThreadProcess");
		}

		// Insert computer to Map
		protected void MappingNetWorkProcess(ComputerInfo a_oNewComputer)
		{

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::MappingNetWorkProcess");
			string l_szIPAddress = a_oNewComputer.IP.ToString();
			ComputerInfo l_oOldComputer = null;

			lock (m_oIncomingComputerDictionary)
			{
				// A known address keeps its stored object and merges the new data into it through
				// ApplayInfo, so references already held to that object stay current. A new
				// address is stored with the shared managers attached.
				if (m_oIncomingComputerDictionary.ContainsKey(l_szIPAddress))
				{
					l_oOldComputer = m_oIncomingComputerDictionary[l_szIPAddress];
					l_oOldComputer.ApplayInfo(a_oNewComputer);
				}
				else
				{
					a_oNewComputer.SMB = m_oSMBManager;
					a_oNewComputer.DNSManagerObjet = m_oDNSManager;
					m_oIncomingComputerDictionary.Add(l_szIPAddress, a_oNewComputer);
					Log4cplus.INFO_LogMessage(string.Format("{0:15} {1} Was Add Into {2} From {3}",a_oNewComputer.IP.ToString(), a_oNewComputer.Name,a_oNewComputer.Domain,a_oNewComputer.EngineName));
				}
			}
			// SignalToSave wakes the keep-live thread early, which makes it do a forced save
			// instead of a DNS pass.
			if (a_oNewComputer.SignalToSave)
			{
				m_oKeepLiveEvent.Set();
			}
			
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::MappingNetWorkProcess");


		}

		// First get communer
		public ComputerInfo GetComputerInfo(ref IPAddress a_oIPAddress)
		{
			ComputerInfo l_oComputer = null;
			// Get Computer From IP Address
			if (a_oIPAddress.AddressFamily != AddressFamily.InterNetwork)
			{
				l_oComputer = new ComputerInfo(a_oIPAddress, 0, 0);
				a_oIPAddress = l_oComputer.IP;
				l_oComputer = null;
			}
			lock (m_oIncomingComputerDictionary)
			{
				if (m_oIncomingComputerDictionary.ContainsKey(a_oIPAddress.ToString()))
				{
					l_oComputer = m_oIncomingComputerDictionary[a_oIPAddress.ToString()];
				}
			}
			return l_oComputer;
		}

		// Verify on-live computers
		protected void KeepLiveProcess()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::KeepLiveProcess");
			bool l_bIsSetEvent = false;

			do
			{
				// WaitOne returns true when the event was set by MappingNetWorkProcess or by Stop,
				// and false after m_iSpanTime milliseconds with no signal.
				l_bIsSetEvent = m_oKeepLiveEvent.WaitOne(m_iSpanTime);
				// After Stop clears the flag the round is skipped; the loop then exits and makes
				// the final save.
				if (m_bIsRuniung)
				{
					m_oKeepLiveEvent.Reset();
					VerifyOnlineComputers();
					// A signalled wake forces a backup. A timeout runs ResolveDNS instead, which
					// saves only through the hourly rule in SaveXml.
					if (l_bIsSetEvent)
					{
						SaveXml(true);
					}
					else
					{
						ResolveDNS();
					}
					SendDomainUpdata();
				}
			} while (m_bIsRuniung);
			// A final forced save runs on exit, but Stop aborts this thread if it has not finished
			// within one second.
			SaveXml(true);

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::KeepLiveProcess");

		}

		// Check if Domains List Has Change
		protected void SendDomainUpdata()
		{


			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::SendDomainUpdata");
			getNdsResp l_oNewDomainList = null;
			bool l_ReportToSmartListManager = false;
			bool l_bFoundDomain = false;

			// Get Domains Lists
			l_oNewDomainList = this.GetDomainsList();

			// Last call
			if (m_oLastDomainsList == null)
			{
				m_oLastDomainsList = l_oNewDomainList.ndsRespList;
				l_ReportToSmartListManager = true;
			}
			else
			{

				// A report is sent if any new domain is missing from the last list, with
				// case-sensitive string equality, or if the counts differ. For example, last {A,B}
				// and new {A}: nothing is missing, but 1 ≠ 2, so it reports. The stored list is
				// replaced only when a report is due.
				for (int i = 0; i < l_oNewDomainList.ndsRespList.Length; i++)
				{
					l_bFoundDomain = false;
					for (int j = 0; j < m_oLastDomainsList.Length; j++)
					{
						if (l_oNewDomainList.ndsRespList[i] == m_oLastDomainsList[j])
						{
							l_bFoundDomain = true;
							break;
						}
					}
					if (!l_bFoundDomain)
					{
						m_oLastDomainsList = l_oNewDomainList.ndsRespList;
						l_ReportToSmartListManager = true;
						break;
					}
				}
				if (!l_ReportToSmartListManager && l_oNewDomainList.ndsRespList.Length != m_oLastDomainsList.Length)
				{
					m_oLastDomainsList = l_oNewDomainList.ndsRespList;
					l_ReportToSmartListManager = true;
				}
			}
			// compere to last DomainsList and report
			if (l_ReportToSmartListManager && OnDomainListChange != null)
			{
				OnDomainListChange(l_oNewDomainList);
			}

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::SendDomainUpdata");
		}

		// Save Current State to Xml
		protected void SaveXml(bool b_ForceSave)
		{

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::SaveXml");
			// A missing backup file always forces a save. Otherwise an unforced save runs only if
			// the file is at least an hour old: a file written 40 minutes ago gives 0.67 hours and
			// is skipped.
			if (!System.IO.File.Exists(m_szXmlPath))
			{
				b_ForceSave = true;
			}

			if (!b_ForceSave)
			{
				System.IO.FileInfo l_oFileInfor = new FileInfo(m_szXmlPath);
				TimeSpan l_oLastSave = System.DateTime.Now - l_oFileInfor.LastWriteTime;

				if (l_oLastSave.TotalHours >= 1)
				{
					b_ForceSave = true;
				}
			}

			if (b_ForceSave)
			{
				XmlDocument l_oXmlBackup = null;
				l_oXmlBackup = this.GenerateXmlStateReport();
				if (l_oXmlBackup != null)
				{
					StringBuilder l_TotalComputerOnDomainLog = new StringBuilder();
					int l_iTotalComputer = 0;
					try
					{
						l_TotalComputerOnDomainLog.Append("Backup file is been Update\r");
						// The log totals the TotalComputers attribute of each domain element. A
						// failure here loses only the log line; the save below still runs.
						foreach (XmlElement l_oXmlElementDomain in l_oXmlBackup.DocumentElement.ChildNodes)
						{
							string l_szNumberOfDomainComputers = l_oXmlElementDomain.Attributes["TotalComputers"].Value;
							int l_NumOfComputer = int.Parse(l_szNumberOfDomainComputers);
							l_TotalComputerOnDomainLog.Append(String.Format("\tApproximate number of assets detected in domain {0} : {1}\r", l_oXmlElementDomain.Name, l_NumOfComputer));
							l_iTotalComputer += l_NumOfComputer;
						}
						l_TotalComputerOnDomainLog.Append(string.Format("\tApproximate total assets on all domains {0}",l_iTotalComputer));
						Log4cplus.INFO_LogMessage(l_TotalComputerOnDomainLog.ToString());
					}
					catch (System.Exception l_oException)
					{
						Log4cplus.ERROR_LogMessage(string.Format("Exception happened in Update Domains to Log System Description: {0}", l_oException.Message));
					}
					try
					{
						// Save rewrites the whole file from the fresh report, so computers removed
						// from the map disappear from the backup.
						l_oXmlBackup.Save(m_szXmlPath);
					}
					catch (System.Exception l_oException)
					{
						Log4cplus.ERROR_LogMessage(string.Format("Exception happened in Save Backup file System Description: {0}", l_oException.Message));
					}
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::SaveXml");
		}

		// Verify ontime computers is aline
		protected void VerifyOnlineComputers()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::VerifyOnlineComputers");
			ComputerInfo[] l_CurrentComputerInfoList = null;
			Dictionary<IPAddress, string> l_oPingList = null;
			Dictionary<IPAddress, string> l_oPingListCopy = null;
			try
			{
				// Find computers how is not in c# live life
				l_CurrentComputerInfoList = this.ComputerInfoList;
				l_oPingList = new Dictionary<IPAddress, string>();
				foreach (ComputerInfo l_oComputerInfo in l_CurrentComputerInfoList)
				{

					// This checks for Stop between computers so that a long list does not hold up
					// shutdown.
					if (!m_bIsRuniung)
					{
						break;
					}

					// Verify Ip address
					if (!this.IsValidIPAddress(l_oComputerInfo.IP.GetAddressBytes()))
					{
						// Computers with an address that fails IsValidIPAddress are removed here,
						// without a ping, under the lock that the mapping thread adds under.
						lock (m_oIncomingComputerDictionary)
						{
							m_oIncomingComputerDictionary.Remove(l_oComputerInfo.IP.ToString());
						}
						Log4cplus.INFO_LogMessage(string.Format("Remove Computer {0} {1} From {2}", l_oComputerInfo.Name, l_oComputerInfo.IP.ToString(), l_oComputerInfo.Domain));
					}
					else
					{
						// Only computers whose IsComputerLive returns false are pinged. IPAddress
						// compares by value, so one address is queued once.
						if (!l_oComputerInfo.IsComputerLive())
						{
							if (!l_oPingList.ContainsKey(l_oComputerInfo.IP))
							{
								l_oPingList.Add(l_oComputerInfo.IP, l_oComputerInfo.IP.ToString());
							}
							else
							{
								Log4cplus.INFO_LogMessage(string.Format("duplicate IPAddress {0},{1}", l_oComputerInfo.Name, l_oComputerInfo.IP.ToString()));
							}
						}
					}
				}

				ComputerInfo l_oFoundComputer = null;
				String l_AppDomainName = null;

				// verify bad ip's
				if (l_oPingList.Count != 0)
				{
					// Each pinging round creates its own application domain, and it is unloaded
					// after the round below.
					l_AppDomainName = this.m_oAppDomainPingManager.CreateAppDomain(this.GetType().Name);

					// Create new computer list from old computer list
					l_oPingListCopy = new Dictionary<IPAddress, string>(l_oPingList);
					m_oAppDomainPingManager.InvokeFastPing(l_AppDomainName, ref l_oPingList, false);

					// Update Life Time to Found Computers
					foreach (IPAddress l_oIpAddress in l_oPingListCopy.Keys)
					{
						lock (m_oIncomingComputerDictionary)
						{
							l_oFoundComputer = m_oIncomingComputerDictionary[l_oIpAddress.ToString()];
							if (l_oPingList.ContainsKey(l_oIpAddress))
							{
								m_oIncomingComputerDictionary.Remove(l_oIpAddress.ToString());
								Log4cplus.INFO_LogMessage(string.Format("Remove Computer {0} {1} From {2}", l_oFoundComputer.Name, l_oFoundComputer.IP.ToString(), l_oFoundComputer.Domain));
							}
							else
							{
								l_oFoundComputer.LastAcessTime = DateTime.Now;
							}
						}
					}
				}
				if (l_AppDomainName != null)
				{
					this.m_oAppDomainPingManager.UnLoadAppDomain(l_AppDomainName);
				}
			}
			catch (System.Exception l_oExp)
			{
				Log4cplus.ERROR_LogMessage(string.Format("Exception happened in NetWorkMapping::VerifyOnlineComputers system description {0}",l_oExp.Message ));
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::VerifyOnlineComputers");

		}

		// Create XML file from register computer list
		protected XmlDocument GenerateXmlStateReport()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::GenerateXmlStateReport");
			// The document has a ComputersList root with one child per domain, and each computer
			// sits under its domain element.
			XmlDocument l_oSaveXmlDocument = new XmlDocument();

			// Create Computers Report Element
			XmlElement l_oComputersReportXml = l_oSaveXmlDocument.CreateElement("ComputersList");

			l_oSaveXmlDocument.AppendChild(l_oComputersReportXml);

			// Computers Information
			ComputerInfo[] l_oComputerList = ComputerInfoList;

			foreach (ComputerInfo l_oComputer in l_oComputerList)
			{
				AppendComputersToXmlList(l_oSaveXmlDocument, l_oComputer);
			}

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::GenerateXmlStateReport");
			return l_oSaveXmlDocument;
		}

		// Create Xml compario for with data from computer
		protected void AppendComputersToXmlList(XmlDocument a_ComputersXmlList, ComputerInfo a_oComputerInfo)
		{
			Log4cplus.DEBUG_LogMessage(string.Format("Enter NetWorkMapping::AppendComputersToXmlList {0} {1}", a_oComputerInfo.IP, a_oComputerInfo.Name));

			string l_szDomainName = null;
			XmlElement l_oDomainXmlRoot = null;

			// Create new computer
			XmlElement l_szComputerXml = a_ComputersXmlList.CreateElement("Computer");
			XmlAttribute l_oXmlAttribute = null;

			// Add Attributes
			XmlAttribute l_oIPAddress = null;
			XmlAttribute l_oNetBiosName = null;
			XmlAttribute l_oOsType = null;
			XmlAttribute l_oOsName = null;

			string l_szDomainNameAsXmlFath = null;

			// Set IP
			l_oIPAddress = a_ComputersXmlList.CreateAttribute("IP");
			l_oIPAddress.Value = a_oComputerInfo.IP.ToString();
			l_szComputerXml.Attributes.Append(l_oIPAddress);

			// Set NetBIos name
			l_oNetBiosName = a_ComputersXmlList.CreateAttribute("Name");
			l_oNetBiosName.Value = a_oComputerInfo.Name;
			l_szComputerXml.Attributes.Append(l_oNetBiosName);

			// A null or empty domain is written as UNASSIGNED, which BuildComputersFromXml turns
			// back into null.
			l_szDomainName = a_oComputerInfo.Domain;
			if (l_szDomainName == null || l_szDomainName.Length == 0)
			{
				l_szDomainName = "Unassigned".ToUpper();
			}

			// Set Plid
			l_oOsType = a_ComputersXmlList.CreateAttribute("ComputerPlatform");
			l_oOsType.Value = Enum.GetName(typeof(OSDFilterType), a_oComputerInfo.PlatformID);
			l_szComputerXml.Attributes.Append(l_oOsType);

			// Add Os name
			l_oOsName = a_ComputersXmlList.CreateAttribute("OSName");
			l_oOsName.Value = a_oComputerInfo.OSName;
			l_szComputerXml.Attributes.Append(l_oOsName);


			// The domain name is used unchanged both as an element name and in this XPath, which
			// finds the domain element if an earlier computer already created it.
			l_szDomainNameAsXmlFath = string.Format("/{0}/{1}", "ComputersList", l_szDomainName);
			l_oDomainXmlRoot = (XmlElement)a_ComputersXmlList.SelectSingleNode(l_szDomainNameAsXmlFath);

			// Create Domain Xml element if it not exist yet
			if (l_oDomainXmlRoot == null)
			{
				// TotalComputers starts at 1 and goes up by one for each later computer in the
				// domain, so three computers in CORP give 1, 2 and finally 3.
				l_oDomainXmlRoot = a_ComputersXmlList.CreateElement(l_szDomainName);
				l_oXmlAttribute = a_ComputersXmlList.CreateAttribute("TotalComputers");
				l_oXmlAttribute.Value = "1";

				l_oDomainXmlRoot.Attributes.Append(l_oXmlAttribute);
				// Add Domain Xml element to ListXml
				a_ComputersXmlList.DocumentElement.AppendChild(l_oDomainXmlRoot);
			}
			else
			{
				// Total Domain Computers
				l_oXmlAttribute = l_oDomainXmlRoot.Attributes["TotalComputers"];
				l_oXmlAttribute.Value = (int.Parse(l_oXmlAttribute.Value) + 1).ToString();
			}

			// Append to domain root
			l_oDomainXmlRoot.AppendChild(l_szComputerXml);

			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::AppendComputersToXmlList");
		}

		// Update Domains Information
		protected void ResolveDNS()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::ResolveDNS");
			double l_fFlag = 0.0;
			int l_iNewValueOfComputers = 0;
			Dictionary<string, string> l_oCheckDomainDictionay = new Dictionary<string, string>();
			ComputerInfo[] l_oCurrentComputerInfoList = null;

			// The first call, or any call while the stored count is still 0, only records the
			// current size.
			if (m_iLastIncomingComputerDictionaryCount == 0)
			{
				m_iLastIncomingComputerDictionaryCount = m_oIncomingComputerDictionary.Count;
			}
			else
			{
				l_iNewValueOfComputers = m_oIncomingComputerDictionary.Count;
				// This is the percentage growth since the last call. 100 to 115 gives 15 and the
				// refresh is skipped; 100 to 105 gives 5, and any shrink gives a negative value,
				// so both run it. The stored count is updated either way.
				l_fFlag = (((double)l_iNewValueOfComputers / m_iLastIncomingComputerDictionaryCount) - 1) * 100;
				m_iLastIncomingComputerDictionaryCount = l_iNewValueOfComputers;
				if (l_fFlag <= 10)
				{
					l_oCurrentComputerInfoList = ComputerInfoList;
					foreach (ComputerInfo l_oComputerInfo in l_oCurrentComputerInfoList)
					{
						// Each computer's details are refreshed before the stop check, so at most
						// one more refresh runs after Stop.
						l_oComputerInfo.GetComputerInfo();
						if (!m_bIsRuniung)
						{
							break;
						}
						// Send signal to smart list manager
						if (l_oComputerInfo.Domain != "Unassigned".ToUpper() && !l_oCheckDomainDictionay.ContainsKey(l_oComputerInfo.Domain))
						{
							l_oCheckDomainDictionay.Add(l_oComputerInfo.Domain, l_oComputerInfo.Domain);
							this.SendDomainUpdata();
						}
					}
					// An unforced save, so the backup is rewritten only if it is an hour old or
					// missing.
					this.SaveXml(false);
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::ResolveDNS");

		}

		// Get Vaild Domains list
		public getNdsResp GetDomainsList()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::GetDomainsList");
			getNdsResp l_GetNdsResp = null;
			Dictionary<string, string> l_oCheckDomain = new Dictionary<string, string>();

			ComputerInfo[] l_oComputerList = ComputerInfoList;


			l_GetNdsResp = new getNdsResp();


			foreach (ComputerInfo l_oComputer in l_oComputerList)
			{
				// Domains are deduplicated by their upper-case form, and the first spelling seen
				// is kept: "corp" followed by "CORP" gives the single entry "corp".
				if (!l_oCheckDomain.ContainsKey(l_oComputer.Domain.ToUpper()))
				{
					l_oCheckDomain.Add(l_oComputer.Domain.ToUpper(), l_oComputer.Domain);
				}
			}
			l_GetNdsResp.ndsRespList = new string[l_oCheckDomain.Count];

			l_oCheckDomain.Values.CopyTo(l_GetNdsResp.ndsRespList, 0);
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::GetDomainsList");
			return l_GetNdsResp;
		}

		// Get all computer that in the give domain
		public List<ComputerInfo> GetDomainComputers(getNds a_oXSDNdsRequest)
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::GetDomainComputers");
			Dictionary<String, String> l_IgnorDictionaryList = null;
			List<ComputerInfo> l_ComputerList = new List<ComputerInfo>();
			ComputerInfo[] l_oComputerList = ComputerInfoList;
			String l_szComputerNetBios = null;

			if (a_oXSDNdsRequest.GetHostsByDomain.ignoreHostsList != null)
			{
				// Ignore names are stored in upper case, and each key is compared against the
				// computer's NetBiosName exactly as that name is stored.
				l_IgnorDictionaryList = new Dictionary<string, string>(a_oXSDNdsRequest.GetHostsByDomain.ignoreHostsList.Length);
				for (int ignores = 0; ignores < a_oXSDNdsRequest.GetHostsByDomain.ignoreHostsList.Length; ignores++)
				{
					l_IgnorDictionaryList.Add(a_oXSDNdsRequest.GetHostsByDomain.ignoreHostsList[ignores].ToUpper(), a_oXSDNdsRequest.GetHostsByDomain.ignoreHostsList[ignores].ToUpper());
				}
			}
			else
			{
				l_IgnorDictionaryList = new Dictionary<string, string>();
			}
			for (int i = 0; i < l_oComputerList.Length; i++)
			{
				// Filter computers by domain
				if (l_oComputerList[i].Domain == a_oXSDNdsRequest.GetHostsByDomain.domainName.ToUpper())
				{
					if (l_oComputerList[i].IsOSFilterMach((OSDFilterType)a_oXSDNdsRequest.GetHostsByDomain.listType))
					{
						l_szComputerNetBios = l_oComputerList[i].NetBiosName;

						// A computer with a null NetBiosName is never filtered out by the ignore
						// list.
						if (l_szComputerNetBios == null || !l_IgnorDictionaryList.ContainsKey(l_szComputerNetBios))
						{
							// Add Computer
							l_ComputerList.Add(l_oComputerList[i]);
						}
					}
				}

			}

			// Check If Need update
			if (a_oXSDNdsRequest.GetHostsByDomain.credentials != null)
			{
				if (OnInvokeActiveDirectory != null)
				{
					OnInvokeActiveDirectory(a_oXSDNdsRequest, l_ComputerList, l_IgnorDictionaryList);
				}
			}


			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::GetDomainComputers");
			return l_ComputerList;
		}

		// Get AX dump of computers tree;
		public getNdsResp GetAllComputersAsXML()
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::GetAllComputersAsXML");
			getNdsResp l_oGetNdsResp = new getNdsResp();
			XmlDocument l_oXmlDoc = null;

			// The response holds exactly one string: the OuterXml of the full backup-format
			// report, covering every domain.
			l_oGetNdsResp.ndsRespList = new string[1];

			// Generate Xml by Domain if Doamin is null
			l_oXmlDoc = this.GenerateXmlStateReport();

			l_oGetNdsResp.ndsRespList[0] = l_oXmlDoc.OuterXml;
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::GetAllComputersAsXML");

			return l_oGetNdsResp;
		}

		// Create IP list Report
		public SortedList<byte, ComputerInfo> IPRangeReport(getNds a_oXSDNdsRequest)
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::IPRangeReport");

			// Only the last octet of startIp and endIp bounds the range; the first three octets
			// must equal startIp's, and those of endIp are not compared.
			byte[] l_oStartIPAddress = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.startIp).GetAddressBytes();
			byte[] l_oEndIPAddress = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.endIp).GetAddressBytes();
			byte[] l_oIgnorIPList = null;
			byte[] l_oComputerIpAddress = null;
			SortedList<byte, ComputerInfo> l_oIpReportList = new SortedList<byte, ComputerInfo>();
			ComputerInfo[] l_oComputersList = this.ComputerInfoList;
			DateTime l_oCurrentTime = DateTime.Now;
			TimeSpan l_oLastTimeSpan = TimeSpan.Zero;


			// gt list of ip addrees that need to ignor
			if (a_oXSDNdsRequest.GetHostsByIp.ignoreIpList != null)
			{
				l_oIgnorIPList = new byte[a_oXSDNdsRequest.GetHostsByIp.ignoreIpList.Length];
				for (int l_iIgnorIP = 0; l_iIgnorIP < a_oXSDNdsRequest.GetHostsByIp.ignoreIpList.Length; l_iIgnorIP++)
				{
					l_oIgnorIPList[l_iIgnorIP] = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.ignoreIpList[l_iIgnorIP]).GetAddressBytes()[3];
				}
				// BinarySearch below needs the ignore octets sorted ascending, whatever the
				// request's order.
				Array.Sort(l_oIgnorIPList);
			}
			else
			{
				l_oIgnorIPList = new Byte[0];
			}

			for (int i = 0; i < l_oComputersList.Length; i++)
			{
				ComputerInfo l_oComputer = l_oComputersList[i];
				if (l_oComputer.IP.AddressFamily == AddressFamily.InterNetwork)
				{
					l_oComputerIpAddress = l_oComputer.IP.GetAddressBytes();


					// Check the address is in range and not ignored
					if (l_oComputerIpAddress[0] == l_oStartIPAddress[0] &&
						l_oComputerIpAddress[1] == l_oStartIPAddress[1] &&
						l_oComputerIpAddress[2] == l_oStartIPAddress[2] &&
						l_oComputerIpAddress[3] >= l_oStartIPAddress[3] && l_oComputerIpAddress[3] <= l_oEndIPAddress[3] &&
						Array.BinarySearch<Byte>(l_oIgnorIPList, l_oComputerIpAddress[3]) < 0)
					{
						l_oLastTimeSpan = l_oCurrentTime - l_oComputer.LastAcessTime;
						// Only computers seen within the last minute are reported. Keys cannot
						// collide, because the first three octets are fixed and dictionary keys
						// are unique addresses; the result is ordered by last octet.
						if (l_oLastTimeSpan.TotalMinutes <= 1)
						{
							l_oIpReportList.Add(l_oComputerIpAddress[3], l_oComputer);
						}
					}
				}

			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::IPRangeReport");
			return l_oIpReportList;

		}

		//  Get spacific ComputerInfo by IPAddress
		public ComputerInfo GetComputer(IPAddress a_oIPAddress)
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::GetComputer");
			ComputerInfo l_oComputer = null;

			lock (m_oIncomingComputerDictionary)
			{
				// This does the same lookup as GetComputerInfo, but without converting non-IPv4
				// addresses first.
				if (m_oIncomingComputerDictionary.ContainsKey(a_oIPAddress.ToString()))
				{
					l_oComputer = m_oIncomingComputerDictionary[a_oIPAddress.ToString()];
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::GetComputer");
			return l_oComputer;
		}

		// At the First State read the backup if it is
		public void Start()
		{
			// A call while the threads are already running does nothing.
			if (m_bIsRuniung)
			{
				return;
			}

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::Start");

			m_bIsRuniung = true;

			// First Start Mapping Thread
			m_oMappingThread = new Thread(new ThreadStart(this.MappingThreadProcess));
			// Each event is reset before its thread starts, so the Set left by an earlier Stop
			// does not wake the new thread at once.
			m_Event.Reset();
			m_oMappingThread.Start();


			// Second start Verify Thread
			m_oVerifyKeepLiveThread = new Thread(new ThreadStart(this.KeepLiveProcess));
			m_oKeepLiveEvent.Reset();
			m_oVerifyKeepLiveThread.Start();
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::Start");
		}

		public void Stop()
		{

			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::Stop");

			// The flag is cleared before the events are set, so each woken thread sees it and
			// leaves its loop.
			m_bIsRuniung = false;
			m_Event.Set();
			m_oKeepLiveEvent.Set();

			if (m_oMappingThread != null)
			{
				Log4cplus.INFO_LogMessage("Before stop MappingThread");
				// The mapping thread is waited on with no limit. The keep-live thread gets one
				// second and is then aborted, which can cut short its final save.
				m_oMappingThread.Join();
				Log4cplus.INFO_LogMessage("After stop MappingThread");
			}

			Log4cplus.INFO_LogMessage("Before stop KeepLiveThread");
			if (m_oVerifyKeepLiveThread != null && !m_oVerifyKeepLiveThread.Join(1000))
			{
				Log4cplus.INFO_LogMessage("Stop KeepLiveThread Has TimeOut");
				try
				{
					m_oVerifyKeepLiveThread.Abort();
				}
				catch (Exception l__oException)
				{
					Log4cplus.ERROR_LogMessage(string.Format("Stop KeepLiveThread had Exception System Description {0}",l__oException.Message ));
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::Stop");
		}


		public void PreparationToStop()
		{
			// This signals both threads the same way Stop does but does not join them, so they
			// wind down while the caller goes on; a later Stop then joins them.
			m_bIsRuniung = false;
			m_Event.Set();
			m_oKeepLiveEvent.Set();
		}



		/// <summary>
		/// Copies the values under the dictionary lock and returns the array, so callers can
		/// iterate while the threads keep changing the map. The ComputerInfo objects in it are the
		/// same shared instances, not copies.
		/// </summary>
		public ComputerInfo[] ComputerInfoList
		{
			get
			{
				ComputerInfo[] l_oComputersList = null;
				lock (m_oIncomingComputerDictionary)
				{
					l_oComputersList = new ComputerInfo[m_oIncomingComputerDictionary.Values.Count];
					m_oIncomingComputerDictionary.Values.CopyTo(l_oComputersList, 0);
				}
				return l_oComputersList;
			}
		}

		public int PingTimeOut
		{
			get
			{
				return m_iPingTimeOut;
			}
		}
		public int DnsTimeOut
		{
			get
			{
				return m_iDNSTimeOut;
			}
		}


		public DiscoveryEngine.IPRange.AppDomainPingManager DomainPingManager
		{
			set
			{
				// VerifyOnlineComputers uses this manager whenever it has addresses to ping, so it
				// needs to be set before Start.
				m_oAppDomainPingManager = value;
			}
		}

		public bool IsValidIPAddress(byte[] a_oIPAddress)
		{
			Log4cplus.DEBUG_LogMessage("Enter NetWorkMapping::IsValidIPAddress");
			bool l_IpStatus = true;
			IPAddress l_oIPAddress = null;
			try
			{
				// The IPAddress constructor accepts 4 or 16 bytes; any other length throws here,
				// which makes the result false.
				l_oIPAddress = new IPAddress(a_oIPAddress);
			}
			catch (System.Exception)
			{
				l_IpStatus = false;
			}

			// ipv6
			if (l_oIPAddress != null && l_oIPAddress.AddressFamily != AddressFamily.InterNetworkV6)
			{
				if (a_oIPAddress[0] == 0)
				{
					l_IpStatus = false;
				}
				else if (a_oIPAddress[0] == 127)
				{
					l_IpStatus = false;
				}
				else if (a_oIPAddress[0] >= 240 && a_oIPAddress[0] <= 255)
				{
					l_IpStatus = false;
				}
				else if (a_oIPAddress[0] == 169 && a_oIPAddress[1] == 254)
				{
					l_IpStatus = false;
				}
			}
			if (l_oIPAddress != null)
			{
				Log4cplus.DEBUG_LogMessage(string.Format("{0}  status{1}", l_oIPAddress.ToString(),l_IpStatus));
			}
			Log4cplus.DEBUG_LogMessage("Exit NetWorkMapping::IsValidIPAddress");
			return l_IpStatus;
		}
	}

}

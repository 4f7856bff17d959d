/*
 * Holds what is known about one discovered host and fills the gaps through lookups. A record
 * starts from an address, from a name and domain, or from both. GetComputerInfo then resolves a
 * missing address or name through the DNSManager, and when the domain is unknown it asks the
 * SMBManager and may fall back to a workstation query. ApplayInfo merges a newer record into this
 * one, IsComputerLive ages the record by its last access time, and CompareTo orders records by
 * IPv4 bytes. DNSManagerObjet must be set before any lookup, and SMB before a domain can be found.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Collections.Concurrent;
using NetworkDiscovery;

namespace NetworkDiscovery.SmartList
{
	internal class ComputerInfo : IComparable
	{
        protected IPAddress m_oIPAddress;
        protected String m_szName;
		protected String m_Domain;
		protected DateTime m_oLastAcessTime;
		protected String  m_szDiscoveryTime;
		protected bool    m_bSignalToSaveXml;
		protected String  m_szOSName;
		/// <summary>
		/// Starts at 1 and each LastAcessTime assignment adds one, so it equals one plus the number
		/// of those assignments.
		/// </summary>
		protected int     m_iAcessCounter = 1;
		protected SMBManager   m_oSMBManager;
		protected DNSManager   m_oDNSManager;
		protected int     m_iPingTimeOut;
		protected int     m_iDNSTimeOut;
		protected OSDFilterType m_ePlatformId = OSDFilterType.eUnknownPlatformOS;
		protected string  m_szAdditionalName = null;
		protected string  m_EngineName;
		/// <summary>
		/// Default age in hours after which IsComputerLive reports the asset as expired.
		/// </summary>
		protected int     m_AssetMaintainTimeIntervalHours=6;
		
		/// <summary>
		/// A non-IPv4 address is swapped for the host's first IPv4 address if DNS finds one;
		/// otherwise it is kept as given.
		/// </summary>
		public ComputerInfo(IPAddress a_oIPAddress ,int a_iPingTimeOut, int a_iDNSTimeOut)
		{
			m_oLastAcessTime =System.DateTime.Now; 
			m_iPingTimeOut = a_iPingTimeOut;
			m_iDNSTimeOut = a_iDNSTimeOut;
			m_oIPAddress = a_oIPAddress;
			if ( a_oIPAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			{
				ConvetrToIPV4(ref m_oIPAddress);
			}
		}

		public ComputerInfo(String a_szNetBiosName,String a_szDomain, int a_iPingTimeOut, int a_iDNSTimeOut)
		{
			m_szName =a_szNetBiosName; 
			m_Domain=a_szDomain;
			// No address yet; GetComputerInfo resolves it from the name before doing anything
			// else.
			m_oIPAddress = null;
			m_oLastAcessTime =System.DateTime.Now;
			m_iPingTimeOut = a_iPingTimeOut;
			m_iDNSTimeOut = a_iDNSTimeOut;
		}

		public ComputerInfo(IPAddress  a_oIPAddress,string a_szNetBiosName,String a_szDomain, int a_iPingTimeOut, int a_iDNSTimeOut)
		{
			m_oIPAddress   = a_oIPAddress;
			// change to expired
			System.TimeSpan oTimeSpan = new System.TimeSpan(m_AssetMaintainTimeIntervalHours, 0, 0);
			// Backdated by the default interval (6 hours), so the asset counts as not live
			// until it is seen again.
			m_oLastAcessTime = System.DateTime.Now - oTimeSpan; 
			m_Domain         = a_szDomain;
			m_szName         = a_szNetBiosName;
			m_iPingTimeOut   = a_iPingTimeOut;
			m_iDNSTimeOut    = a_iDNSTimeOut;
			if ( a_oIPAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
			{
				ConvetrToIPV4(ref m_oIPAddress);
			}
		}
		
		/// <summary>
		/// Returns false only when a name-only record cannot be resolved to an IPv4 address; every
		/// other path returns true, even if the name or domain stays unknown.
		/// </summary>
		public bool GetComputerInfo()
		{
			bool bSucceeded = false;
			bool bIsWinOS   = false;
			if ( m_oIPAddress == null)
			{
				bSucceeded = GetAddressByName();
				if ( !bSucceeded)
				{
					return bSucceeded;
				}
			}
			
			
			// GetDNSName always leaves a name, falling back to the address text.
			if ( m_szName == null || m_szName.Length == 0 )
			{
				GetDNSName();
			}
			
			if ( m_Domain == null )
			{
				// The second test skips SMB when no real name was found and the name is only the
				// address text.
				if ( m_oSMBManager != null && m_oIPAddress.ToString() != m_szName)
				{
					m_Domain = m_oSMBManager.GetDomainFromSMB( m_oIPAddress, m_szName, ref bIsWinOS, ref m_szOSName);
					if ( m_Domain != null && m_Domain.Length > 0)
					{
						NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage( String.Format("Found Domain {0} name to asset {1}", m_Domain, m_oIPAddress.ToString()));
					}
					if ( bIsWinOS )
					{
						m_ePlatformId = OSDFilterType.eWindows;
					}
					// An empty domain from SMB, not a null one, triggers the workstation query,
					// which can supply the domain and the platform.
					if ( m_Domain != null &&  m_Domain.Length == 0)
					{
						GetOSType();
					}
				}
			}
			bSucceeded = true;
			return bSucceeded;
		}

		/// <summary>
		/// Takes the first IPv4 address in the DNS answer and also replaces the name with the host
		/// name DNS returned.
		/// </summary>
		public bool GetAddressByName()
		{
			bool bSucceeded = false;
			IPHostEntry hostEntry = null; 

			if ( m_oIPAddress != null)
			{
				return true;
			}

			hostEntry = ResolveDNSWithTimeOut( m_szName);
			if ( hostEntry != null)
			{
				foreach ( IPAddress add in hostEntry.AddressList )
				{
					if ( add.AddressFamily == AddressFamily.InterNetwork )
					{
						m_oIPAddress = add;
						m_szName     = hostEntry.HostName;
						bSucceeded = true;
						break;
					}
				}
			}
			return bSucceeded;
		}

		/// <summary>
		/// Tries three sources in order: the DNSManager query with its timeout, a reverse lookup
		/// through Dns.GetHostByAddress, then the address text itself.
		/// </summary>
		protected void GetDNSName()
		{
			IPHostEntry hostEntry = null; 

			hostEntry = ResolveDNSWithTimeOut( m_oIPAddress.ToString());
			if ( hostEntry != null)
			{
				m_szName = hostEntry.HostName;
			}
			else
			{
				try
				{
					hostEntry = Dns.GetHostByAddress( m_oIPAddress);
					m_szName = hostEntry.HostName;
				}
				catch ( System.Exception)
				{
					m_szName = m_oIPAddress.ToString();
				}
			}
		}

		protected IPHostEntry ResolveDNSWithTimeOut( String IPOrDNSName)
		{
			IPHostEntry hostEntry = null; 

			// The timeout is the DNS timeout given to the constructor.
			hostEntry = m_oDNSManager.QueryDNS( IPOrDNSName, m_iDNSTimeOut);
			return hostEntry;
		}

		/// <summary>
		/// The struct is copied out before NetApiBufferFree releases the native buffer. Its work
		/// group name fills the domain only if the domain is still empty.
		/// </summary>
		protected void GetOSType()
		{
			IntPtr pWorkstationInfo = IntPtr.Zero;
			ExternCalls.NetWkstaGetInfo( m_oIPAddress.ToString(), 100, ref pWorkstationInfo);
			if ( pWorkstationInfo != IntPtr.Zero)
			{
				WKSTA_INFO_100 info = (WKSTA_INFO_100)Marshal.PtrToStructure( pWorkstationInfo, typeof( WKSTA_INFO_100));
				ExternCalls.NetApiBufferFree( pWorkstationInfo);
				if ( m_Domain == null || m_Domain.Length == 0)
				{
					m_Domain = info.wki100_langroup;
				}
				OSType = (PlatformId)info.wki100_platform_id;
			}
		}
		
		/// <summary>
		/// Setting LastAcessTime renews liveness and raises the counter. A non-null incoming domain
		/// or name replaces this one's, while discovery time and platform are filled only when
		/// missing here.
		/// </summary>
		public void ApplayInfo(ComputerInfo a_oComputerInfo)
		{
			LastAcessTime = System.DateTime.Now;
			if ( m_Domain == null && a_oComputerInfo.m_Domain != null)
			{
				m_Domain = a_oComputerInfo.m_Domain;
			}
			else if ( m_Domain != null && a_oComputerInfo.m_Domain != null && m_Domain != a_oComputerInfo.m_Domain)
			{
				m_Domain = a_oComputerInfo.m_Domain;
			}

			if ( m_szName == null && a_oComputerInfo.m_szName != null)
			{
				m_szName = a_oComputerInfo.m_szName;
			}
			else if ( m_szName != null && a_oComputerInfo.m_szName != null && a_oComputerInfo.m_szName != m_szName)
			{
				m_szName = a_oComputerInfo.m_szName;
			}

			if ( DiscoveryTime == null && a_oComputerInfo.DiscoveryTime != null)
			{
				DiscoveryTime = a_oComputerInfo.DiscoveryTime;
			}

			if ( m_ePlatformId ==  OSDFilterType.eUnknownPlatformOS && a_oComputerInfo.m_ePlatformId != OSDFilterType.eUnknownPlatformOS)
			{
				m_ePlatformId = a_oComputerInfo.m_ePlatformId;
			}
		}

		
		public bool IsComputerLive()
		{
			bool bLive = false;
			System.TimeSpan oDelat;
			System.DateTime oNow =System.DateTime.Now; 
			oDelat = oNow - m_oLastAcessTime;
			// Example with 6 hours: a last access 5.5 hours ago is live, and one exactly 6 hours
			// ago is not.
			if (oDelat.TotalHours >= m_AssetMaintainTimeIntervalHours )
			{
				bLive = false;
			}
			else
			{
				bLive = true;
			}
			return bLive;
		}
		
		/// <summary>
		/// Flag test: eAll matches everything, and otherwise any shared bit is a match.
		/// </summary>
		public bool IsOSFilterMach(OSDFilterType a_eOSDFilterType)
		{
			if ( a_eOSDFilterType == OSDFilterType.eAll )
			{
				return true;
			}

			if ( (m_ePlatformId & a_eOSDFilterType)  != 0)
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// Reverse-resolves the address and keeps the first IPv4 entry; if the lookup fails or
		/// finds none, the address stays unchanged.
		/// </summary>
		public void ConvetrToIPV4(ref IPAddress a_oIPAddress)
		{
			try
			{
				IPHostEntry hostEntry;
				hostEntry = Dns.GetHostEntry(a_oIPAddress);
				for (int iIndex = 0; iIndex < hostEntry.AddressList.Length; iIndex++)
				{
					if (hostEntry.AddressList[iIndex].AddressFamily == AddressFamily.InterNetwork)
					{
						a_oIPAddress = hostEntry.AddressList[iIndex];
						break;
					}
				}
			}
			catch ( System.Exception)
			{
			}
		}

        #region Property

        public String Name
		{
			get 
			{
				return m_szName;
			}
			set
			{
				m_szName = value;
			}
		}

		public String NetBiosName
		{
			get 
			{
				int iLen =0;
				string szName;

				szName = m_szName; 
				if ( szName == null || szName.Length == 0)
				{
					return m_oIPAddress.ToString();
				}
				if (szName == m_oIPAddress.ToString())
				{
					return szName;
				}
				iLen = szName.IndexOf('.');
				if ( iLen != -1)
				{
					szName = szName.Substring(0, iLen).ToUpper();
				}
				else
				{
					szName = szName.ToUpper();
				}
				return szName;
			}
		}

		public String Domain
		{
			get
			{
				// Null and empty both read as "UNASSIGNED".
				if ( m_Domain != null && m_Domain != String.Empty)
				{
					return m_Domain;
				}
				else
				{
					return "Unassigned".ToUpper();
				}
			}
			set
			{
				m_Domain = value;
			}
		}

		public DateTime LastAcessTime
		{
			get 
			{
				return m_oLastAcessTime;
			}
			// Every assignment counts as an access, even one that sets the same time again.
			set
			{
				m_oLastAcessTime = value;
				m_iAcessCounter++;
			}
		}

		public IPAddress IP
		{
			get 
			{
				return m_oIPAddress;
			}
			set
			{
				m_oIPAddress = value;
			}
		}

		public String DiscoveryTime
		{
			get 
			{
				return m_szDiscoveryTime;
			}
			set
			{
				m_szDiscoveryTime = value;
			}
		}

		public int AcessCounter
		{
			get 
			{
				return m_iAcessCounter;
			}
		}

		public bool SignalToSave
		{
			get 
			{
				return m_bSignalToSaveXml;
			}
			set
			{
				m_bSignalToSaveXml = value;
			}
		}

		public SMBManager SMB
		{
			set
			{
				m_oSMBManager = value;
			}
		}

		public DNSManager DNSManagerObjet
		{
			set
			{
				m_oDNSManager = value;
			}
		}

		public OSDFilterType PlatformID
		{
			get
			{
				return m_ePlatformId;
			}
			set
			{
				m_ePlatformId = value;
			}
		}


		public String OSName
		{
			get 
			{
				return m_szOSName;
			}
			set
			{
				m_szOSName = value;
			}
		}

		/// <summary>
		/// Only WindowsNtPlatform maps to eWindows; every other value, listed or not, gives
		/// eUnknownPlatformOS.
		/// </summary>
		public PlatformId OSType
		{
			set
			{
				PlatformId id = value;

				switch ( id )
				{
					case PlatformId.MSDOSPlatform:
					case PlatformId.OS2Platform:
					case PlatformId.OSFPlatform:
					case PlatformId.VMSPlatform:
					{
						m_ePlatformId = OSDFilterType.eUnknownPlatformOS;
						break;
					}
					case PlatformId.WindowsNtPlatform:
					{
						m_ePlatformId = OSDFilterType.eWindows;
						break;
					}
					default:
					{
						m_ePlatformId = OSDFilterType.eUnknownPlatformOS;
						break;
					}
				}
			}
		}

		public string AdditionalName
		{
			get 
			{
				return m_szAdditionalName;
			}
			set
			{
				m_szAdditionalName = value;
			}
		}

		public string EngineName
		{
			get 
			{
				return m_EngineName;
			}
			set
			{
				m_EngineName = value;
			}
		}

		/// <summary>
		/// Changes only the threshold IsComputerLive uses; the backdating in the constructor that
		/// takes address, name and domain runs earlier, with the default 6 hours.
		/// </summary>
		public int AssetMaintainTimeIntervalHours
		{
			set
			{
				m_AssetMaintainTimeIntervalHours = value;
			}
		}

        #endregion

        public int CompareTo(object obj)
        {
            byte[] bytsCur = m_oIPAddress.GetAddressBytes();
            byte[] bytsDest = null;

            if (obj is ComputerInfo)
            {
                bytsDest = ((ComputerInfo)obj).m_oIPAddress.GetAddressBytes();
            }
            else if (obj is IPAddress)
            {
                // Only ip address
                bytsDest = ((IPAddress)obj).GetAddressBytes();
            }

            for (int i = 0; i < 4; i++)
            {
                if (bytsCur[i] != bytsDest[i])
                {
                    if (bytsCur[i] < bytsDest[i])
                    {
                        return -1;
                    }
                    else
                    {
                        return 1;
                    }
                }
            }
            return 0;	// ==
        }
	}
}

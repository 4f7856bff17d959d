using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace NetworkDiscovery.DiscoveryEngine.NetEnumResource
{
	internal class NetEnumResource : INetWorkSanner
	{
		protected const uint BufferBlock = 16384;

		[DllImport("Mpr.dll", CharSet=CharSet.Unicode)]
		private static extern ErrorCodes WNetOpenEnum(
			ResourceScope dwScope,
			ResourceType dwType,
			ResourceUsage dwUsage,
			NETRESOURCE p,
			out IntPtr lphEnum);

		[DllImport("Mpr.dll", CharSet=CharSet.Unicode)]
		private static extern ErrorCodes WNetCloseEnum(IntPtr hEnum);

		[DllImport("Mpr.dll", CharSet=CharSet.Unicode)]
		private static extern ErrorCodes WNetEnumResource(
			IntPtr hEnum,
			ref uint lpcCount, 
			IntPtr buffer, 
			ref uint lpBufferSize);

		private NetworkDiscovery.SmartList.NetWorkMapping m_oNetWorkMapping;
		private System.Threading.Thread m_oWoringThread;
		private System.Threading.AutoResetEvent m_StopEvent;

		private enum ErrorCodes
		{
			NO_ERROR = 0,
			ERROR_MORE_DATA = 234,
			ERROR_NO_MORE_ITEMS = 259
		}

		/// <summary>
		/// The thread is created here but only started by Start, and Start runs it only while
		/// m_bIsRuning is false.
		/// </summary>
		public NetEnumResource(NetworkDiscovery.SmartList.NetWorkMapping a_oNetWorkMapping)
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::Constructor");
			m_oNetWorkMapping = a_oNetWorkMapping;
			m_oWoringThread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
			m_StopEvent = new System.Threading.AutoResetEvent(false);
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::Constructor");	
		}
		protected void Run()
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::Run");
			NETRESOURCE[] NetWorkResourceArray = null;
			NETRESOURCE nt = new NETRESOURCE();

			Init();

			do
			{
				NetWorkResourceArray = null;
				nt = new NETRESOURCE();
				EnumResource(nt,out NetWorkResourceArray);
				if(NetWorkResourceArray == null)
				{
					//error
					UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("Find Microsoft Windows Network Resource Failed"));
				}
				else
				{
					//Find the Microsoft Windows Network Resource 
					for(int i = 0 ; i < NetWorkResourceArray.Length ; i ++)
					{
						// Only the first provider whose name matches, ignoring case, is scanned;
						// any other providers are skipped.
						if(NetWorkResourceArray[i].lpProvider.ToLower() == "microsoft windows network")
						{
							UnmanagedInterface.Log4cplus.INFO_LogMessage(string.Format("Found  Microsoft Windows Network Resource"));
							EnumDomains(NetWorkResourceArray[i]);
							break;
						}
					}
				}

				if(m_bIsRuning)
				{
					UnmanagedInterface.Log4cplus.INFO_LogMessage(string.Format("NetEnumResource going to sleep for {0}",m_iSpanSleepTime));
					// Set by Stop or PreparationToStop, the auto-reset event cuts the sleep short
					// so the loop condition sees m_bIsRuning as false at once.
					m_StopEvent.WaitOne(m_iSpanSleepTime); 
					UnmanagedInterface.Log4cplus.INFO_LogMessage(string.Format("NetEnumResource Wake up from sleep"));
				}
			}while(m_bIsRuning);
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::Run");
		}
		protected void EnumDomains(NETRESOURCE a_MicrosoftWindowsNetworkResource)
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::EnumDomains");
			NETRESOURCE[] DomainListArray = null;
			NETRESOURCE[] MachinesListArray = null;

			EnumResource(a_MicrosoftWindowsNetworkResource, out DomainListArray);

			if(DomainListArray == null)
			{
				UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("Enum Domains Failed"));
			}
			else
			{
				for(int i = 0 ; i <DomainListArray.Length ; i ++)
				{
					// Checked before each domain so a stop request ends the walk without
					// enumerating the remaining domains.
					if(!m_bIsRuning)
					{
						break;
					}
					MachinesListArray = null;
					EnumResource(DomainListArray[i],out MachinesListArray);

					if(MachinesListArray == null)
					{
						//error
						UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("Enum Machines List for Domain {0} Failed",DomainListArray[i].lpRemoteName));
					}
					else
					{
						AppendMachinesToList(DomainListArray[i].lpRemoteName,MachinesListArray);
					}
				}
			}
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::EnumDomains");
		}

		protected void AppendMachinesToList(string a_szDomainName, NETRESOURCE[] a_MachinesList)
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::AppendMachinesToList");
			UnmanagedInterface.Log4cplus.INFO_LogMessage(string.Format("Found {0} Machines for Domain {1}",a_MachinesList.Length,a_szDomainName));
			for (int i = 0 ; i < a_MachinesList.Length ; i ++)
			{
				if(!m_bIsRuning)
				{
					break;
				}
				string szMachineName = a_MachinesList[i].lpRemoteName;
				if(szMachineName == null)
				{
					//error
					UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("No Value for the field lpRemoteName in Domain{0}",a_szDomainName));
				}
				else if((szMachineName[0] == '\\') && (szMachineName[1] == '\\'))
				{
					//found new machine
					szMachineName = szMachineName.Substring(2);
					NetworkDiscovery.SmartList.ComputerInfo ComInfo = new NetworkDiscovery.SmartList.ComputerInfo(	szMachineName,
						a_szDomainName,
						m_iPingTimeOut,
						m_iDNSTimeOut);
					m_oNetWorkMapping.Enqueue(ComInfo,GetType().Name);
				}
			}
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::AppendMachinesToList");
		}

		/// <summary>
		/// Gets every child of RegKey, a buffer of them at a time; an empty NETRESOURCE enumerates
		/// the top-level network providers.
		/// </summary>
		protected void EnumResource(NETRESOURCE RegKey,out NETRESOURCE[] pRsrcArray)
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::EnumResource");
			//default is no resouce found
			pRsrcArray = null;
			ErrorCodes ret;
			uint BufSize = 0;
			IntPtr hEnumeration = IntPtr.Zero;
			//This is a block of memory allocated by this function.
			//It contains NETRESOURCE structures and the strings their elements point to
			IntPtr pBuffer = IntPtr.Zero;


			//this is actually a count of structures
			uint ResultCount  = 0XFFFFFFFF;
			uint hint = 1;
			
			do 
			{
				//allocate block of memory
				
				if(pBuffer != IntPtr.Zero)
				{
					//free allocated memory
					Marshal.FreeHGlobal(pBuffer);
				}

				// The enumeration is reopened on every pass, so each retry starts again from the
				// first item into the larger buffer instead of resuming a partly read enumeration.
				if(hEnumeration != IntPtr.Zero)
				{
					WNetCloseEnum(hEnumeration);
					hEnumeration = IntPtr.Zero;
				}

				// Each retry grows the buffer by one block of 16384 bytes: 16384, 32768, 49152,
				// and so on, until WNetEnumResource stops reporting ERROR_MORE_DATA.
				BufSize = BufferBlock * hint;
				hint++;

				pBuffer = Marshal.AllocHGlobal((int)BufSize);

				// ResultCount is reset to 0xFFFFFFFF before each call, asking for as many entries
				// as fit in the buffer; on return it holds the number actually written.
				ResultCount = 0xffffffff;//set the result count to -1
				ret = WNetOpenEnum(ResourceScope.RESOURCE_GLOBALNET, 
					ResourceType.RESOURCETYPE_ANY, 
					ResourceUsage.RESOURCEUSAGE_ALL, 
					RegKey,
					out hEnumeration);

				if(ret != ErrorCodes.NO_ERROR)
				{
					//error
					UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("WNetOpenEnum Failed Error Code {0}",(int)ret));
					// Leaving the loop here keeps ret as the open error, so the switch below
					// produces no array and pRsrcArray stays null.
					break;
				}

				ret = WNetEnumResource(hEnumeration, 
					ref ResultCount,//Out the number of resources enumerated
					pBuffer, 
					ref BufSize);
				//In and out the number of bytes allocated	

				if(ret != ErrorCodes.NO_ERROR)
				{
					UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("WNetEnumResource Failed Error Code {0}",(int)ret));
				}


			}while(ret == ErrorCodes.ERROR_MORE_DATA);

			// Only NO_ERROR yields an array; ERROR_NO_MORE_ITEMS and every other code leave
			// pRsrcArray null, which callers treat as a failure.
			switch(ret)
			{
				case ErrorCodes.NO_ERROR: 
					if(pBuffer != IntPtr.Zero)
					{
						// Each call returns the entries that fit in the buffer; the next call on
						// the same enumeration goes on after them, until no more are left.
						List<NETRESOURCE> AllResources = new List<NETRESOURCE>();
						while(ret == ErrorCodes.NO_ERROR)
						{
							CopyArray(pBuffer, ResultCount, out pRsrcArray);//output LPNETRESOURCE array
							AllResources.AddRange(pRsrcArray);
							ResultCount = 0xffffffff;
							ret = WNetEnumResource(hEnumeration, ref ResultCount, pBuffer, ref BufSize);
						}
						pRsrcArray = AllResources.ToArray();
					}

					break;
				default : break;
			}

			// The copy into managed structures happens before this free, because the structures'
			// strings point into this same buffer.
			if(pBuffer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(pBuffer);
			}

			if(hEnumeration != IntPtr.Zero)
			{
				//close handle to WNetEnumResource
				WNetCloseEnum(hEnumeration);
			}
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::EnumResource");
		}

		//Copies (marshals) structure from unmanaged to managed memory
		//by allocating a new managed object and copying the data
		//used in the EnumResource method
		protected void CopyArray(IntPtr a_pBuffer, uint ResultCount, out NETRESOURCE[] pRsrcArray)
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::CopyArray");
			// Structures sit back to back in the buffer, so the pointer steps by the marshalled
			// size of NETRESOURCE for each of the ResultCount entries.
			pRsrcArray = new NETRESOURCE[ResultCount];
			IntPtr pTmp = a_pBuffer;
			for (uint i =0;i<ResultCount;i++)
			{
				pRsrcArray[i] = (NETRESOURCE)Marshal.PtrToStructure(pTmp, typeof(NETRESOURCE));//for the pointer value at pTem to NetResorce type and save in  pRsrcArray[i]
				//position to next block of memory
				pTmp = new IntPtr(pTmp.ToInt64() + Marshal.SizeOf(typeof(NETRESOURCE)));
			}
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::CopyArray");
		}

		/// <summary>
		/// Reads the pause between scans in milliseconds, with 3600000 (one hour) as the default.
		/// </summary>
		protected void Init()
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::Init");
			//read time out value from config file ,default is 3600000ms=1h
			m_iSpanSleepTime =	ReadTimeOutVaueFromConfig("NET_ENUM_RESOURCE_SPAN_TIME",3600000);
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::Init");
		}

		public override void Start()
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::Start");
			if(!m_bIsRuning)
			{
				m_bIsRuning = true; 
				// A new thread each time, so a Start after Stop runs again, and waits again.
				m_StopEvent.Reset();
				m_oWoringThread = new System.Threading.Thread(new System.Threading.ThreadStart(Run));
				m_oWoringThread.Start();
			}
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::Start");
		}

		public override void Stop()
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::Stop");
			m_bIsRuning = false; 
			m_StopEvent.Set();
			// Join blocks until the current scan reaches a stop check, which can take as long as a
			// network call in progress.
			m_oWoringThread.Join();
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::Stop");	
		}

		/// <summary>
		/// Signals the worker to stop without waiting for it, unlike Stop.
		/// </summary>
		public override void PreparationToStop ()
		{
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter NetEnumResource::PreparationToStop");
			//stop the thread
			m_bIsRuning = false; 
			m_StopEvent.Set();
			UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit NetEnumResource::PreparationToStop");
		}
	}
}

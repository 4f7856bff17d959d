/*
 * Pings many hosts in batches of up to 256 and filters the caller's collections by the replies.
 * FastPing copies a dictionary's keys into an array. PingRange then sends one asynchronous ping
 * per Ping object, passing the array index as user state, and blocks on an AutoResetEvent.
 * PingCompleted counts replies down under a lock, edits the shared dictionary, and sets the event
 * on the last reply. FastPingForAD takes the same path with computer names and fills a
 * name-to-address dictionary instead, and batches run one after another on shared fields, so calls
 * on one instance must not overlap.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.DiscoveryEngine.IPRange
{
	class AppDomainPing : MarshalByRefObject, IDisposable   
	{
		// Remote Object
		protected  AutoResetEvent       m_oEvent               = null;
		/// <summary>
		/// Replies still outstanding in the current batch; set to the batch size before sending and
		/// decremented in PingCompleted.
		/// </summary>
		protected  int                  m_iCurrentPingCount    = 0;
		/// <summary>
		/// One Ping per slot in a batch, because a Ping object accepts only one pending SendAsync
		/// at a time; slot i sends to element start + i.
		/// </summary>
		protected  Ping[]               m_oPingArray           = null;
		/// <summary>
		/// The caller's own dictionary, not a copy, so removals made in PingCompleted are what
		/// FastPing's caller sees afterward.
		/// </summary>
		protected  Dictionary<IPAddress, string>  m_onLineList; 
		/// <summary>
		/// Also the caller's own dictionary; replies are added straight into it.
		/// </summary>
		protected  Dictionary<string, IPAddress>  m_onLineListForAD; 
		protected  Dictionary<string, string>     m_OnLineListForAD;
		protected Mutex               m_oMutex               = null;
		int m_iMaxSizeForPing ;
		/// <summary>
		/// Snapshot of the dictionary keys; PingCompleted maps the user-state index back through
		/// it, and removing entries from the dictionary does not shift it.
		/// </summary>
		protected IPAddress[]         m_oAddressToCheckArray = null;
		protected string[]            m_ComputersToCheckArray= null;
		/// <summary>
		/// True keeps only addresses that replied; false keeps only those that did not.
		/// </summary>
		protected bool                m_bReturnMode          = false;
		protected bool                m_bIsADMode            = false;

		public AppDomainPing()
		{
			Log4cplus.InitLogger();
			Log4cplus.DEBUG_LogMessage( "Enter AppDomainPing::Constructor");
			m_oEvent = new AutoResetEvent( false);
			m_iCurrentPingCount = 0;
			// This length sets the batch size, because m_iMaxSizeForPing is taken from it.
			m_oPingArray = new Ping[256];
			for ( int iIndex = 0; iIndex < m_oPingArray.Length; iIndex++)
            {
                m_oPingArray[iIndex] = new Ping();
                m_oPingArray[iIndex].PingCompleted += new PingCompletedEventHandler(PingCompleted);
            }

            m_iMaxSizeForPing = m_oPingArray.Length;
            m_oMutex = new Mutex();
			Log4cplus.DEBUG_LogMessage( "Exit AppDomainPing::Constructor");
		}
		~AppDomainPing()
		{
			Log4cplus.DEBUG_LogMessage( "Enter  in AppDomainPing::~AppDomainPing");
			try
			{
			    Dispose();	
			}
			catch ( System.Exception oEx)
			{
				Log4cplus.ERROR_LogMessage( String.Format( "Exception in ~AppDomainPing System description {0}",oEx.Message));
			}
			Log4cplus.DEBUG_LogMessage( "Exit  in AppDomainPing::~AppDomainPing");
		}

        #region IDisposable Members

        /// <summary>
        /// Disposes every Ping, then the mutex and the event. All of it sits under the array null
        /// check, so a second call, including the one from the finalizer, does nothing.
        /// </summary>
        public void Dispose()
		{
			Log4cplus.DEBUG_LogMessage( "Enter  in AppDomainPing::~Dispose");
            if ( m_oPingArray != null)
			{
				for ( int iIndex = 0; iIndex < m_oPingArray.Length; iIndex++)
				{
					// An error from one Ping is swallowed so the rest still get disposed.
					try
					{
						((Component)m_oPingArray[iIndex]).Dispose();
						((IDisposable)m_oPingArray[iIndex]).Dispose();
						m_oPingArray[iIndex] = null;
                    }
					catch ( System.Exception)
					{
					}
				}
                m_oPingArray = null;
				if ( m_oMutex != null  )
				{
					m_oMutex.Close();
					m_oMutex = null;
                }
				m_oEvent.Close();
            }
            Log4cplus.DEBUG_LogMessage( "Exit  in AppDomainPing::~Dispose");
        }
        #endregion

        /// <summary>
        /// Raised once per sent ping. A missing reply counts as IcmpError, which both filters treat
        /// as no answer.
        /// </summary>
        protected void PingCompleted( object sender, PingCompletedEventArgs e)
		{
			IPStatus oStatus;
			int iLeftPingCount;
			if ( e.Reply != null)
			{
				oStatus = e.Reply.Status;
			}
			else
			{
				oStatus = IPStatus.IcmpError;
			}

			// The index PingRange or PingRangeForAD passed as user state, pointing into the
			// address or name array.
			int iIndex = ( int)e.UserState;
			if ( !m_bIsADMode )
			{
				lock(m_onLineList)
				{
					iLeftPingCount = --m_iCurrentPingCount;
					if ( m_bReturnMode )
					{
						// Return mode drops hosts that did not answer, leaving the responders.
						if (  oStatus != IPStatus.Success)
						{
							m_onLineList.Remove( m_oAddressToCheckArray[iIndex]); 
						}
					}
					else
					{
						// The other mode drops hosts that answered, leaving the silent ones.
						if (  oStatus == IPStatus.Success)
						{
							m_onLineList.Remove( m_oAddressToCheckArray[iIndex]); 
						}
					}
				}
			}
			else
			{
				lock(m_onLineListForAD)
				{
					iLeftPingCount = --m_iCurrentPingCount;
					if (  oStatus == IPStatus.Success)
					{
						// Records the address that actually replied, under the computer's name.
						m_onLineListForAD.Add( m_ComputersToCheckArray[iIndex], e.Reply.Address); 
					}
				}
			}
			// The mode tells which array the index belongs to; the other may be left from an
			// earlier run of this object, with fewer entries.
			if ( !m_bIsADMode )
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Ping Finish {0}",m_oAddressToCheckArray[iIndex]));
			}
			else
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Ping Finish {0}",m_ComputersToCheckArray[iIndex]));
			}
			// The last reply in a batch wakes the thread waiting in PingRange or PingRangeForAD; the
			// count is taken under the lock, so only that one reply sets the event.
			if ( iLeftPingCount == 0)
			{
				m_oEvent.Set();
			}
		}

		protected void PingRange( int a_StartIndex, int a_iLength, int a_TimeOut)
		{
			Log4cplus.DEBUG_LogMessage( "Enter AppDomainPing::PingRange");
            try
			{
                // Must be set before the first SendAsync, since a quick reply already decrements
                // it.
                m_iCurrentPingCount = a_iLength;
				int iIndex = a_StartIndex;
				for ( int i = 0; i < a_iLength ; i++)
				{
					Log4cplus.DEBUG_LogMessage( String.Format( "Start Ping To {0}", m_oAddressToCheckArray[iIndex]));

                    // The index rides along as user state so the handler can find which address
                    // this reply belongs to.
                    m_oPingArray[i].SendAsync( m_oAddressToCheckArray[iIndex], a_TimeOut, iIndex); 
					iIndex++;
				}
				// Waits with no timeout for the last reply of the batch.
				m_oEvent.WaitOne();
			}
			catch ( System.Exception oEx)
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Error Happend in  AppDomainPing::PingRange System Description {0}",oEx.Message));
				// A send that failed leaves its address unchecked and pings of the batch still
				// busy, so the run ends here and FastPing reports no results.
				throw;
            }
			Log4cplus.DEBUG_LogMessage( "Exit AppDomainPing::PingRange");
        }

		/// <summary>
		/// Same as PingRange but for computer names; a send error is logged and not rethrown, so
		/// FastPingForAD goes on to the next batch.
		/// </summary>
		protected void PingRangeForAD( int a_StartIndex, int a_iLength, int a_TimeOut)
		{
			Log4cplus.DEBUG_LogMessage( "Enter AppDomainPing::PingRangeForAD");
			try
			{
				m_iCurrentPingCount = a_iLength;
				int iIndex = a_StartIndex;
				for ( int i = 0; i < a_iLength ; i++)
				{
					Log4cplus.DEBUG_LogMessage( String.Format( "Start Ping To {0}", m_ComputersToCheckArray[iIndex]));
					m_oPingArray[i].SendAsync( m_ComputersToCheckArray[iIndex], a_TimeOut, iIndex); 
					iIndex++;
				}
				m_oEvent.WaitOne();
			}
			catch ( System.Exception oEx)
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Error Happend in  AppDomainPing::PingRangeForAD System Description {0}",oEx.Message));
			}
			Log4cplus.DEBUG_LogMessage( "Exit AppDomainPing::PingRangeForAD");
		}

		/// <summary>
		/// Filters a_oAddressToCheck in place, since that same object becomes m_onLineList.
		/// Example: with 600 addresses and a batch size of 256, 600 / 256 = 2 full batches start at
		/// 0 and 256, and 600 % 256 = 88 addresses remain, pinged from index 512.
		/// </summary>
		public void FastPing ( ref Dictionary<IPAddress, string> a_oAddressToCheck, Int32 a_iTimeOut, bool a_bRunMode)
		{
			Log4cplus.DEBUG_LogMessage( "Enter AppDomainPing::FastPing");
			int iIndexLabel    = 0;
			int iIndexLeft	   = 0;
			m_bIsADMode = false;
			try
			{
				m_oAddressToCheckArray = new IPAddress[a_oAddressToCheck.Count];
				a_oAddressToCheck.Keys.CopyTo( m_oAddressToCheckArray, 0);
				m_onLineList = a_oAddressToCheck;
				m_bReturnMode = a_bRunMode;
				
				iIndexLabel = 0;
				iIndexLeft  = 0;
                iIndexLabel = m_oAddressToCheckArray.Length / m_iMaxSizeForPing;
				iIndexLeft = m_oAddressToCheckArray.Length % m_iMaxSizeForPing;
				for ( int i = 0; i < iIndexLabel; i++)
				{
					PingRange( i * m_iMaxSizeForPing, m_iMaxSizeForPing, a_iTimeOut);
				}
				if ( iIndexLeft > 0)
				{
					PingRange( iIndexLabel * m_iMaxSizeForPing, iIndexLeft, a_iTimeOut);
				}
				
			}
			catch ( System.Exception oEx)
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Error Happend in  AppDomainPing::FastPing System Description {0}",oEx.Message));
                a_oAddressToCheck.Clear();
			}
			Log4cplus.DEBUG_LogMessage( "Exit AppDomainPing::FastPing");
		}

		/// <summary>
		/// Resolves each name to its IPv4 addresses and fills a_OnLineList with address-to-name
		/// entries, then pings them in return mode so only responders remain. Names that fail to
		/// resolve are skipped silently. If a_bIsRuning is false, the loop stops before the next
		/// name and no ping runs.
		/// </summary>
		public void FastPing ( List<string> a_oComputeToCheck, ref Dictionary<IPAddress, string> a_OnLineList, Int32 a_iTimeOut, ref bool a_bIsRuning )
		{
			a_OnLineList.Clear();
			foreach ( string addr in a_oComputeToCheck )
			{
				try
				{
					if ( ! a_bIsRuning )
					{
						break;
					}
					IPHostEntry hostEntry = Dns.GetHostEntry( addr);
					for (int iIndex = 0; iIndex < hostEntry.AddressList.Length; iIndex++)
					{
						if (hostEntry.AddressList[iIndex].AddressFamily == AddressFamily.InterNetwork)
						{
							// An address that another name already resolved to stays under that name.
							if (!a_OnLineList.ContainsKey(hostEntry.AddressList[iIndex]))
							{
								a_OnLineList.Add(hostEntry.AddressList[iIndex],addr);
							}
						}
					}
				}
				catch ( System.Exception)
				{
				}
			}
			
			if ( a_bIsRuning)
			{
				FastPing ( ref a_OnLineList, a_iTimeOut, true);
			}	
		}

		/// <summary>
		/// Pings each key of a_oComputeToCheck by name in the same batches as FastPing and adds
		/// name-to-address pairs for replies; the input's values are never read.
		/// </summary>
		public void FastPingForAD ( Dictionary<string, string> a_oComputeToCheck, ref Dictionary<string,IPAddress> a_OnLineList, Int32 a_iTimeOut)
		{
			Log4cplus.DEBUG_LogMessage( "Enter AppDomainPing::FastPingForAD");
			int iIndexLabel    = 0;
			int iIndexLeft	   = 0;
			m_bIsADMode = true;
			try
			{
				m_ComputersToCheckArray = new string[a_oComputeToCheck.Count];
                a_oComputeToCheck.Keys.CopyTo( m_ComputersToCheckArray, 0);
				m_onLineListForAD = a_OnLineList;
				
				iIndexLabel = 0;
				iIndexLeft  = 0;
                iIndexLabel = m_ComputersToCheckArray.Length / m_iMaxSizeForPing;
                iIndexLeft = m_ComputersToCheckArray.Length % m_iMaxSizeForPing;
				for ( int i = 0; i < iIndexLabel; i++)
				{
					PingRangeForAD( i * m_iMaxSizeForPing, m_iMaxSizeForPing, a_iTimeOut);
				}
				if ( iIndexLeft > 0)
				{
					PingRangeForAD( iIndexLabel * m_iMaxSizeForPing, iIndexLeft, a_iTimeOut);
				}
				
			}
			catch ( System.Exception oEx)
			{
				Log4cplus.DEBUG_LogMessage( String.Format( "Error Happend in  AppDomainPing::FastPingForAD System Description {0}",oEx.Message));
			}
			Log4cplus.DEBUG_LogMessage( "Exit AppDomainPing::FastPingForAD");
		}
		
		/// <summary>
		/// Changes only the priority of the thread that makes the call.
		/// </summary>
		public void SetProcessAndThreadPriority( System.Threading.ThreadPriority  a_eThreadPriority)
		{
			Thread.CurrentThread.Priority= a_eThreadPriority;
		}

		/// <summary>
		/// Returning null gives this remote object an unlimited lease, so remoting does not release
		/// it while a proxy is still in use.
		/// </summary>
		public override Object InitializeLifetimeService()
		{
			return null;
		}
		
	}
	internal class AppDomainObjectHold
	{
		public AppDomain  AppDomainObject;
		public AppDomainPing PingEngine ;
	}
}

/*
 * Resolves host names or addresses through Dns.GetHostEntry, run asynchronously through a delegate
 * so each call waits at most the caller's timeout. Lookups that time out are parked in a list and
 * collected when they finish. While more than 100 are still pending, the DNS server is treated as
 * overloaded, and a lookup runs at most once per hour; all other calls return null.
 */
using System;
using System.Net;
using System.Collections.Generic;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.SmartList
{
	/// <summary>
	/// DNS Query Toll 
	/// query is peformed async in case that DNS server is in timeout
	///  when DNS query Q too big (overload the server)
	///  we allow single query every one hour
	/// </summary>
	internal class DNSManager
	{
		#region Types
		protected delegate IPHostEntry GetHostEntryHandler(string ip);
		#endregion

		#region Members
		/// <summary>
		/// Pending-query limit, and the hours that must pass between lookups in overload mode.
		/// </summary>
		protected const int MAX_QUERY_FOR_OVERLOAD = 100;
		protected const double MAX_TIME_INTERVAL_BETWEEN_QUERY_IN_OVERLOAD_MODE = 1.0; 

		private GetHostEntryHandler m_oHostEntryDelegate = null;
		/// <summary>
		/// Timed-out lookups not yet collected; it is locked on itself because the list is shared
		/// with other callers.
		/// </summary>
		private List<IAsyncResult> m_oDNSQuery = null;
		private DateTime m_oStartDNSOverloadTime;
		bool m_bIsDNSOverload;
		#endregion
		#region Constructors
		public DNSManager()
		{
			m_oHostEntryDelegate = new GetHostEntryHandler(Dns.GetHostEntry);
			m_oDNSQuery = new List<IAsyncResult>();
			m_bIsDNSOverload = false;
			m_oStartDNSOverloadTime = DateTime.MinValue;
		}
		#endregion

		#region Methodes
		/// <summary>
		/// Copies the list under the lock, then removes each completed lookup and calls EndInvoke
		/// to collect it. Errors that EndInvoke rethrows from failed lookups are logged.
		/// </summary>
		protected void ChakeFinshDNSQuery()
		{
			Log4cplus.DEBUG_LogMessage("Enter DNSManager::ChakeFinshDNSQuery");
			IAsyncResult[] l_arrIAsyncResultDelegate = null;
			if (m_oDNSQuery.Count != 0)
			{
				lock (m_oDNSQuery)
				{
					l_arrIAsyncResultDelegate = m_oDNSQuery.ToArray();
				}
				for (int i = 0; i < l_arrIAsyncResultDelegate.Length; i++)
				{
					if (l_arrIAsyncResultDelegate[i].IsCompleted)
					{
						try
						{
							lock (m_oDNSQuery)
							{
								if (m_oDNSQuery.Remove(l_arrIAsyncResultDelegate[i]))
								{
									m_oHostEntryDelegate.EndInvoke(l_arrIAsyncResultDelegate[i]);
								}
							}
						}
						catch (System.Exception e)
						{
							Log4cplus.ERROR_LogMessage(string.Format("Error happened when try to remove DNS  Query System description {0}",e.Message));
						}
					}
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit DNSManager::ChakeFinshDNSQuery");
		}

		/// <summary>
		/// Returns null when the lookup failed, timed out, or was refused in overload mode. For
		/// example, with 101 pending the first call runs and starts the clock; a call 30 minutes
		/// later returns null; one an hour after the start runs and restarts the clock.
		/// </summary>
		public IPHostEntry QueryDNS(string a_IPOrDNSName, int a_iDNSTimeOut)
		{
			Log4cplus.DEBUG_LogMessage("Enter DNSManager::QueryDNS");
			IPHostEntry l_oHostEntry = null;
			ChakeFinshDNSQuery();
			if (m_oDNSQuery.Count <= MAX_QUERY_FOR_OVERLOAD)
			{
				m_bIsDNSOverload = false;
				l_oHostEntry = InvokQueryDNS(a_IPOrDNSName, a_iDNSTimeOut);
			}
			else
			{
				if (m_bIsDNSOverload == false)
				{
					Log4cplus.INFO_LogMessage("DNS Is in Overload mode");
					m_bIsDNSOverload = true;
					m_oStartDNSOverloadTime = DateTime.Now;
					l_oHostEntry = InvokQueryDNS(a_IPOrDNSName, a_iDNSTimeOut);
				}
				else
				{
					DateTime t_Now = DateTime.Now;
					TimeSpan t_IntervalTime = t_Now - m_oStartDNSOverloadTime;
					if (t_IntervalTime.TotalHours >= MAX_TIME_INTERVAL_BETWEEN_QUERY_IN_OVERLOAD_MODE)
					{
						m_oStartDNSOverloadTime = t_Now;
						l_oHostEntry = InvokQueryDNS(a_IPOrDNSName, a_iDNSTimeOut);
					}
				}
			}
			Log4cplus.DEBUG_LogMessage("Exit DNSManager::QueryDNS");
			return l_oHostEntry;
		}

		protected IPHostEntry InvokQueryDNS(string a_IPOrDNSName, int a_iDNSTimeOut)
		{
			Log4cplus.DEBUG_LogMessage("Enter DNSManager::InvokQueryDNS");
			IPHostEntry l_oHostEntry = null;
			try
			{
				IAsyncResult l_oIAsyncResultDelegate = m_oHostEntryDelegate.BeginInvoke(a_IPOrDNSName, null, null);
				// If the lookup has not finished within the timeout, it is parked for later
				// collection and null is returned.
				if (!l_oIAsyncResultDelegate.AsyncWaitHandle.WaitOne(a_iDNSTimeOut))
				{
					lock (m_oDNSQuery)
					{
						m_oDNSQuery.Add(l_oIAsyncResultDelegate);
					}
				}
				else
				{
					// EndInvoke rethrows any lookup error, which the catch below logs before
					// returning null.
					l_oHostEntry = m_oHostEntryDelegate.EndInvoke(l_oIAsyncResultDelegate);
				}
			}
			catch (System.Exception e)
			{
				Log4cplus.ERROR_LogMessage(string.Format("Error happened in InvokQueryDNS Host {0} System description {1}", a_IPOrDNSName, e.Message));
			}
			Log4cplus.DEBUG_LogMessage("Exit DNSManager::InvokQueryDNS");
			return l_oHostEntry;
		}



		#endregion
	}
}

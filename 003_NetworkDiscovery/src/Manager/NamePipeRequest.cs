/*
 * Serves named-pipe clients one at a time on a single background thread. EnqueuePipe adds pipe
 * handles to a locked queue and signals an AutoResetEvent, and Run takes each handle, wraps it in
 * m_oFileStream and calls DoWork. DoWork reads one XML getNds request per pass, picks a handler by
 * its command and writes back a serialized getNdsResp, repeating until the pipe is disconnected or
 * a GetDomains subscriber takes the pipe over. Host queries use the NetWorkMapping cache, and
 * hosts that are unknown or stale are re-pinged through VerifyOnLineListManager for the configured
 * number of passes. Start launches the thread, Stop ends it, and m_oFileStream and m_hNamedPipe
 * always describe the client now being served.
 */
#region Using Directives

using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Net;
using System.Configuration;

using NetworkDiscovery.DiscoveryEngine.IPRange;
using NetworkDiscovery.SmartList;
using NetworkDiscovery.UnmanagedInterface;

#endregion Using Directives

namespace NetworkDiscovery.Manager
{
    class NamePipeRequest
    {
        public delegate void FinshWorkCallback();

        public event FinshWorkCallback OnFinshWork;

        /// <summary>
        /// Raised on GetDomains with the current pipe handle and the request's service name.
        /// Returning true ends DoWork for that pipe but leaves it open; returning false makes
        /// DoWork disconnect the client without a reply.
        /// </summary>
        public delegate bool UpDateDomainListPipe(IntPtr a_hUpDatePipe, string a_szDiscoveryServiceName);

        /// <summary>
        /// Raised on the "unregister" command with the request's service name, just before the
        /// client is disconnected.
        /// </summary>
        public delegate bool UnregisterDomainListPipe(string a_szDiscoveryServiceName);

        public event UpDateDomainListPipe OnUpDataDomainListPipeChange;

        public event UnregisterDomainListPipe OnUnregisterDomainListPipe;

        /// <summary>
        /// Stream over the current client's pipe, replaced for each client taken from the queue. It
        /// is built with ownsHandle false, so closing it leaves the handle to Disconnect.
        /// </summary>
        protected FileStream m_oFileStream;

        protected NetWorkMapping m_oNetWorkMapping;

        /// <summary>
        /// The one worker thread running Run. It is created in the constructor and started by
        /// Start, so every client is served in turn on it.
        /// </summary>
        protected Thread m_oWoringThread;

        protected static int Count;

        /// <summary>
        /// Pipe handles waiting for the worker; every Enqueue and Dequeue locks on the queue
        /// itself.
        /// </summary>
        protected Queue<IntPtr> m_oCientQueue;

        /// <summary>
        /// Auto-reset, so each Set releases the worker from a single WaitOne. EnqueuePipe and Stop
        /// both set it.
        /// </summary>
        protected AutoResetEvent m_Event;

        /// <summary>
        /// Set by Start and cleared by Stop; Run rechecks it after each dequeue or wake.
        /// </summary>
        protected bool m_bIsRun;

        /// <summary>
        /// While this is false, DoWork holds each request until 3000 ms have passed since
        /// m_oStartWoringTime.
        /// </summary>
        protected bool m_bEnumServerSuccess;

        protected DateTime m_oStartWoringTime;

        protected AppDomainPingManager m_oAppDomainPingManager;

        /// <summary>
        /// Handle of the client now served. Disconnect resets it to IntPtr.Zero, which ends
        /// DoWork's loop.
        /// </summary>
        protected IntPtr m_hNamedPipe = IntPtr.Zero;

        /// <summary>
        /// Number of ping passes for hosts that need an online check, read once in the constructor.
        /// </summary>
        protected int m_IPRangeTestsCount;

        public NamePipeRequest(NetWorkMapping a_oNetWorkMapping, AppDomainPingManager a_oAppDomainPingManager)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::Constructor");

            m_oFileStream = null;

            m_oNetWorkMapping = a_oNetWorkMapping;

            m_oCientQueue = new Queue<IntPtr>();

            m_Event = new AutoResetEvent(false);

            m_oWoringThread = new Thread(new ThreadStart(Run));

            m_oAppDomainPingManager = a_oAppDomainPingManager;

            // A missing, empty or non-integer IP_RANGE_TESTS_COUNT gives 1. A value of "3" gives
            // three passes, and "0" or a negative value gives no passes, so only hosts already
            // known to be fresh are returned.
            string szTmp = ConfigurationManager.AppSettings["IP_RANGE_TESTS_COUNT"];
            if ((szTmp == null) || (szTmp == string.Empty))
            {
                m_IPRangeTestsCount = 1;
            }
            else
            {
                if (!int.TryParse(szTmp, out m_IPRangeTestsCount))
                {
                    m_IPRangeTestsCount = 1;
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Constructor");
        }

        /// <summary>
        /// Callable from any thread. Run empties the queue before it waits again, so several Sets
        /// that merge into one signal lose no handle.
        /// </summary>
        public void EnqueuePipe(IntPtr a_hPipe)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::EnqueuePipe");

            lock (m_oCientQueue)
            {
                m_oCientQueue.Enqueue(a_hPipe);
            }

            m_Event.Set();

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::EnqueuePipe");
        }

        /// <summary>
        /// Worker loop: take a queued handle if there is one, otherwise block until signalled, then
        /// serve that handle to completion before looking again.
        /// </summary>
        protected void Run()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::Run");

            IntPtr hTmpPipe = IntPtr.Zero;

            do
            {
                if (m_oCientQueue.Count > 0)
                {
                    lock (m_oCientQueue)
                    {
                        hTmpPipe = m_oCientQueue.Dequeue();
                    }
                }
                else
                {
                    // Nothing is served on a wake; the next pass dequeues whatever the signal
                    // announced.
                    hTmpPipe = IntPtr.Zero;
                    m_Event.WaitOne();
                }

                // Checked before serving, so after Stop any handles still queued are left
                // unserved. A client already inside DoWork is not interrupted.
                if (!m_bIsRun)
                {
                    break;
                }

                if (hTmpPipe != IntPtr.Zero)
                {
                    // ownsHandle is false, so closing this stream does not close the pipe;
                    // Disconnect closes it separately.
                    m_oFileStream = new FileStream(hTmpPipe, FileAccess.ReadWrite, false, 4096);
                    m_hNamedPipe = hTmpPipe;
                    DoWork();
                }
            }
			while (m_bIsRun);

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Run");
        }

        /// <summary>
        /// Handles one client: each pass reads a request, builds a reply and sends it. The loop
        /// ends when a branch disconnects the pipe or a GetDomains subscriber takes it over.
        /// </summary>
        protected void DoWork()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::DoWork");

            getNdsResp oGetDomainsResp = null;

            getNds oXSDNdsRequest = null;

            bool IsUnRegiste = false;

            bool bOSDRequest = false;

            do
            {
                // Analysing Command Comming From The Client
                AnalysisServerCommand(out oXSDNdsRequest);

                // Startup delay. If m_oStartWoringTime was set 1200 ms ago and enumeration has not
                // succeeded, the request waits 1800 ms. This also runs for a failed read, before
                // the disconnect.
                TimeSpan span = DateTime.Now - m_oStartWoringTime;
                if (!m_bEnumServerSuccess && span.TotalMilliseconds < 3000)
                {
                    int sleepTime = 3000 - (int)span.TotalMilliseconds;
                    Log4cplus.INFO_LogMessage(string.Format("Enter for Sleep Delay Start up {0} ", sleepTime));
                    Thread.Sleep(sleepTime);
                    Log4cplus.INFO_LogMessage("Wake from the sleep");
                }

                // A null request means the read or the deserialization failed, for example when
                // the client closed its end and zero bytes were read.
                if (oXSDNdsRequest == null)
                {
                    oGetDomainsResp = null;
                    Disconnect();
                }
                else if (oXSDNdsRequest.command == "GetDomains")
                {
                    // If no one subscribes, the domain list is sent and the loop goes on reading.
                    // A true result sends the list and then stops, leaving the pipe to the
                    // subscriber.
                    oGetDomainsResp = m_oNetWorkMapping.GetDomainsList();

                    if (OnUpDataDomainListPipeChange != null)
                    {
                        if (OnUpDataDomainListPipeChange(m_hNamedPipe, oXSDNdsRequest.discoveryServiceName))
                        {
                            IsUnRegiste = true;
                        }
                        else
                        {
                            oGetDomainsResp = null;
                            Disconnect();
                        }
                    }
                }
                else if (oXSDNdsRequest.command == "GetXml")
                {
                    oGetDomainsResp = m_oNetWorkMapping.GetAllComputersAsXML();
                }
                else if (oXSDNdsRequest.command == "GetHostsByDomain")
                {
                    oGetDomainsResp = RunComputersByDomain(oXSDNdsRequest);
                }
                else if (((oXSDNdsRequest.command == "GetHostsByIp") || (oXSDNdsRequest.command == "GetIpsByIp")))
                {
                    oGetDomainsResp = PerformIPRangCommand(oXSDNdsRequest);

                    bOSDRequest = true;
                }
                else if (oXSDNdsRequest.command == "ClosePipe")
                {
                    Disconnect();
                    oGetDomainsResp = null;
                }
                else if (oXSDNdsRequest.command != null && oXSDNdsRequest.command.ToLower() == "unregister")
                {
                    OnUnregisterDomainListPipe(oXSDNdsRequest.discoveryServiceName);

                    Disconnect();
                    oGetDomainsResp = null;
                }
                else
                {
                    Disconnect();
                    oGetDomainsResp = null;
                }

                // Every branch that disconnects also nulls the reply, so nothing is written to a
                // closed stream. The loop condition below then sees the zeroed handle.
                if (oGetDomainsResp != null)
                {
                    TransmitToServer(oGetDomainsResp);

                    if (bOSDRequest)
                    {
                        // Runs after the reply is sent, so the client is not kept waiting on the
                        // enqueue work.
                        UpDateMainTable(oGetDomainsResp);
                        bOSDRequest = false;
                    }
                }
            }
			while ((m_hNamedPipe != IntPtr.Zero) && (!IsUnRegiste));

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::DoWork");
        }

        /// <summary>
        /// Queues every address from a range reply into NetWorkMapping, tagged with this class's
        /// type name as the source.
        /// </summary>
        protected void UpDateMainTable(getNdsResp a_oGetNdsResp)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::UpDateMainTable");

            ComputerInfo oComputerInfo = null;

            if (a_oGetNdsResp.ndsRespList != null)
            {
                for (int i = 0; i < a_oGetNdsResp.ndsRespList.Length; i++)
                {
                    oComputerInfo = new ComputerInfo(IPAddress.Parse(a_oGetNdsResp.ndsRespList[i]), m_oNetWorkMapping.PingTimeOut, m_oNetWorkMapping.DnsTimeOut);
                    m_oNetWorkMapping.Enqueue(oComputerInfo, GetType().Name);
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::UpDateMainTable");
        }

        /// <summary>
        /// Builds the reply in three steps: collect the last octets to ignore, split the range into
        /// fresh cached hosts and hosts to check, then ping the hosts to check. Results are keyed
        /// by last octet, so the reply lists them in ascending order of that octet. Any exception
        /// yields an empty list rather than no reply, so the client still gets an answer.
        /// </summary>
        protected getNdsResp PerformIPRangCommand(getNds a_oXSDNdsRequest)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::PerformIPRangCommand");

            SortedList<int, ComputerInfo> oComputerInfoList = new SortedList<int, ComputerInfo>();

            List<ComputerInfo> oNeedToChakeOnLineList = new List<ComputerInfo>();

            Dictionary<int, int> oIgnorIPAddress = null;

            getNdsResp oGetNdsResp = null;

            try
            {
                oIgnorIPAddress = BuildIgnorIPAddress(a_oXSDNdsRequest);

                FilterIPAddressToChake(a_oXSDNdsRequest, oIgnorIPAddress, oComputerInfoList, oNeedToChakeOnLineList);

                if (oNeedToChakeOnLineList.Count > 0)
                {
                    RunIPRangCommand(oNeedToChakeOnLineList, oComputerInfoList);
                }

                oGetNdsResp = new getNdsResp();

                // The SortedList enumerates Values in key order. For example, keys 5, 1 and 4 are
                // sent as the .1, .4 and .5 addresses.
                oGetNdsResp.ndsRespList = new string[oComputerInfoList.Values.Count];

                int i = 0;

                foreach (ComputerInfo oComputerInfo in oComputerInfoList.Values)
                {
                    oGetNdsResp.ndsRespList[i] = oComputerInfo.IP.ToString();
                    i++;
                }
            }
            catch (Exception oEx)
            {
                oGetNdsResp = new getNdsResp();
                oGetNdsResp.ndsRespList = new string[0];

                Log4cplus.ERROR_LogMessage(string.Format("Exception happened in  PerformIPRangCommand System description {0}", oEx.Message));
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::PerformIPRangCommand");

            return oGetNdsResp;
        }

        protected Dictionary<int, int> BuildIgnorIPAddress(getNds a_oXSDNdsRequest)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::BuildIgnorIPAddress");

            Dictionary<int, int> oIgnorIPAddress = new Dictionary<int, int>();

            if (a_oXSDNdsRequest.GetHostsByIp.ignoreIpList != null)
            {
                for (int i = 0; i < a_oXSDNdsRequest.GetHostsByIp.ignoreIpList.Length; i++)
                {
                    IPAddress oIgnorAddress = null;
                    if (IPAddress.TryParse(a_oXSDNdsRequest.GetHostsByIp.ignoreIpList[i], out oIgnorAddress))
                    {
                        Byte Member4 = oIgnorAddress.GetAddressBytes()[3];
                        oIgnorIPAddress[Member4] = Member4;
                    }
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::BuildIgnorIPAddress");

            return oIgnorIPAddress;
        }

        protected void FilterIPAddressToChake(getNds a_oXSDNdsRequest, Dictionary<int, int> a_oIgnorIPAddress, SortedList<int, ComputerInfo> a_oComputerInfoList,
			List<ComputerInfo> a_oNeedToChakeOnLineList)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::FilterIPAddressToChake");
            byte[] StartIpBuffer = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.startIp).GetAddressBytes();
            byte[] EndIpBuffer = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.endIp).GetAddressBytes();

            byte[] CurrentIp = IPAddress.Parse(a_oXSDNdsRequest.GetHostsByIp.startIp).GetAddressBytes();

            int StartIpMember4 = StartIpBuffer[3];

            int EndIpMember4 = EndIpBuffer[3];

            IPAddress oCurrentIPAddress = null;

            ComputerInfo oComputerInfo = null;


            // Taken once, so every cached host is compared against the same instant.
            DateTime CurrentTime = DateTime.Now;

            TimeSpan span = TimeSpan.Zero;

            for (int i = StartIpMember4; i <= EndIpMember4; i++)
            {
                if (!a_oIgnorIPAddress.ContainsKey(i))
                {
                    CurrentIp[3] = (byte)i;

                    if (m_oNetWorkMapping.IsValidIPAddress(CurrentIp))
                    {
                        oCurrentIPAddress = new IPAddress(CurrentIp);

                        oComputerInfo = m_oNetWorkMapping.GetComputer(oCurrentIPAddress);
                        // Hosts missing from the cache are always pinged, with no OS filter
                        // applied.
                        if (oComputerInfo == null)
                        {
                            a_oNeedToChakeOnLineList.Add(new ComputerInfo(oCurrentIPAddress, m_oNetWorkMapping.PingTimeOut, m_oNetWorkMapping.DnsTimeOut));
                        }
                        else if (oComputerInfo.IsOSFilterMach((OSDFilterType)a_oXSDNdsRequest.GetHostsByIp.listType))
                        {
                            span = CurrentTime - oComputerInfo.LastAcessTime;
                            // A host seen more than one minute ago is rechecked; one seen within
                            // the minute goes straight into the result under its last octet.
                            if (span.TotalMinutes > 1)
                            {
                                a_oNeedToChakeOnLineList.Add(oComputerInfo);
                            }
                            else
                            {
                                a_oComputerInfoList.Add(i, oComputerInfo);
                            }
                        }
                    }
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::FilterIPAddressToChake");
        }

        /// <summary>
        /// Pings the hosts to check for up to m_IPRangeTestsCount passes and adds each host that
        /// answers to the result under its last octet. Hosts that never answer are left out of the
        /// reply.
        /// </summary>
        protected void RunIPRangCommand(List<ComputerInfo> a_oNeedToChakeOnLineList, SortedList<int, ComputerInfo> a_oComputerInfoList)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::RunIPRangCommand");

            ComputerInfo[] oOnlineComputers = null;

            VerifyOnLineListManager oVerifyOnLineListManager = new VerifyOnLineListManager(m_oNetWorkMapping.PingTimeOut, m_oAppDomainPingManager);

            // Each pass checks the hosts still left: VerifyOnLine takes every host that answers out
            // of the list, so no host is added twice.
            for (int j = 0; j < m_IPRangeTestsCount; j++)
            {
                oVerifyOnLineListManager.VerifyOnLine(a_oNeedToChakeOnLineList, false, false);

                oOnlineComputers = oVerifyOnLineListManager.OnlineComputersList;

                foreach (ComputerInfo oComputerInfo in oOnlineComputers)
                {
                    Byte Member4 = oComputerInfo.IP.GetAddressBytes()[3];
                    a_oComputerInfoList.Add(Member4, oComputerInfo);
                }
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::RunIPRangCommand");
        }

        /// <summary>
        /// Splits the domain's computers into those seen within the last minute (inclusive) and
        /// those to recheck, then pings the rest for up to m_IPRangeTestsCount passes. BuildDNSList
        /// turns the combined list into the reply, and any exception yields an empty list.
        /// </summary>
        protected getNdsResp RunComputersByDomain(getNds a_oXSDNdsRequest)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::RunComputersByDomain");

            getNdsResp oGetNdsResp = null;

            List<ComputerInfo> oDomainComputersList = null;

            List<ComputerInfo> oLastActiveTime = new List<ComputerInfo>();

            List<ComputerInfo> oNeedToChakeOnLineList = new List<ComputerInfo>();

            ComputerInfo[] oOnlineComputers = null;

            VerifyOnLineListManager oVerifyOnLineListManager = new VerifyOnLineListManager(m_oNetWorkMapping.PingTimeOut, m_oAppDomainPingManager);

            try
            {
                oDomainComputersList = m_oNetWorkMapping.GetDomainComputers(a_oXSDNdsRequest);

                // A directory search that outlived its wait may still add to the list, under
                // this same lock.
                lock (oDomainComputersList)
                {
                    foreach (ComputerInfo oComputerInfo in oDomainComputersList)
                    {
                        TimeSpan span = DateTime.Now - oComputerInfo.LastAcessTime;
                        if (span.TotalMinutes <= 1)
                        {
                            oLastActiveTime.Add(oComputerInfo);
                        }
                        else
                        {
                            oNeedToChakeOnLineList.Add(oComputerInfo);
                        }
                    }
                }
                
                for (int j = 0; j < m_IPRangeTestsCount; j++)
                {
                    // Stops early once every host has answered, saving the remaining passes.
                    if (oNeedToChakeOnLineList.Count == 0)
                    {
                        break;
                    }

                    oVerifyOnLineListManager.VerifyOnLine(oNeedToChakeOnLineList, false, false);

                    oOnlineComputers = oVerifyOnLineListManager.OnlineComputersList;

                    foreach (ComputerInfo oComputerInfo in oOnlineComputers)
                    {
                        oLastActiveTime.Add(oComputerInfo);
                    }
                }

				// VerifyOnLine takes every host that answers out of the list to check, so a later
				// pass adds no host twice.
				oGetNdsResp = oVerifyOnLineListManager.BuildDNSList(oLastActiveTime);
            }
            catch (Exception oEx)
            {
                oGetNdsResp = new getNdsResp();
                oGetNdsResp.ndsRespList = new string[0];

                Log4cplus.ERROR_LogMessage(string.Format("Exception happened in  RunComputersByDomain System description {0}", oEx.Message));
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::RunComputersByDomain");

            return oGetNdsResp;
        }

        /// <summary>
        /// Reads one request from the current pipe and deserializes it into a getNds. On any
        /// failure it sets the output to null, which DoWork treats as a disconnect.
        /// </summary>
        protected void AnalysisServerCommand(out getNds a_oXSDNdsRequest)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::AnalysisServerCommand");

            string szTmp = null;

            byte[] Buffer = new byte[4096];

            MemoryStream oMemoryStream = null;

            XmlSerializer oXmlSerializer = null;

            int nReadCount = 0;

            try
            {
                // Only a single Read of at most 4096 bytes is made, so a larger request arrives
                // cut short and fails to deserialize.
                nReadCount = m_oFileStream.Read(Buffer, 0, Buffer.Length);

                // This decoded copy is used only for the log line.
                szTmp = Encoding.UTF8.GetString(Buffer, 0, nReadCount);

                Log4cplus.INFO_LogMessage(string.Format("Get Buffer from Client:\r\n {0}", szTmp));

                // Only the nReadCount bytes read, so no zero bytes of the buffer follow the XML.
                oMemoryStream = new MemoryStream(Buffer, 0, nReadCount);

                oXmlSerializer = new XmlSerializer(typeof(getNds));

                a_oXSDNdsRequest = (getNds)oXmlSerializer.Deserialize(oMemoryStream);

                Log4cplus.ERROR_LogMessage(string.Format("Request Type {0}", a_oXSDNdsRequest.command));
            }
            catch (Exception ex)
            {
                // Returning from the catch still runs the finally block below, so the memory
                // stream is disposed.
                a_oXSDNdsRequest = null;
                Log4cplus.ERROR_LogMessage(string.Format("Error In Deserialize Input buffer to XML System Message: {0}", ex.Message));
                Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::AnalysisServerCommand");
                return;
            }

            finally
            {
                if (oMemoryStream != null)
                {
                    oMemoryStream.Dispose();
                    oMemoryStream = null;
                }

                szTmp = null;
                Buffer = null;
                oXmlSerializer = null;
            }

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::AnalysisServerCommand");
        }

        /// <summary>
        /// Serializes the reply as XML and writes it to the current pipe. The XmlTextWriter is
        /// given a null encoding, so it writes UTF-8. The reply is always sent as one write
        /// followed by a flush.
        /// </summary>
        protected void TransmitToServer(getNdsResp a_oGetDomainsResp)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::TransmitToServer");

            MemoryStream oMemoryStream = new MemoryStream();

            XmlTextWriter oXmlTextWriter = new XmlTextWriter(oMemoryStream, null);

            XmlSerializer oXmlSerializer = new XmlSerializer(typeof(getNdsResp));

            Byte[] buffer = null;

            try
            {
                oXmlSerializer.Serialize(oXmlTextWriter, a_oGetDomainsResp);
                // Only the written bytes, not the unused end of the stream's internal array.
                buffer = oMemoryStream.ToArray();

                Log4cplus.INFO_LogMessage(string.Format("Send Buffer To Client \r\n{0}", System.Text.Encoding.UTF8.GetString(buffer)));
                Log4cplus.INFO_LogMessage(string.Format("Result Found {0}", a_oGetDomainsResp.ndsRespList.Length));

                m_oFileStream.Write(buffer, 0, buffer.Length);
                // Pushes the whole reply onto the pipe before DoWork blocks on the client's next
                // request.
                m_oFileStream.Flush();


                Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::TransmitToServer");
            }
            catch (Exception ex)
            {
                // A client gone before its reply leaves this pipe to the next read, which fails
                // and disconnects it; the worker goes on with the other pipes.
                Log4cplus.ERROR_LogMessage(string.Format("Error In Send Buffer To Client System Message: {0}", ex.Message));
            }
            finally
            {
                oXmlTextWriter.Close();
                oXmlTextWriter = null;

                oMemoryStream.Dispose(); oMemoryStream = null;

                buffer = null;

                oXmlSerializer = null;
            }
        }

        /// <summary>
        /// Closes the stream first, since it does not own the handle, then disconnects and closes
        /// the pipe handle itself.
        /// </summary>
        protected void Disconnect()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::Disconnect");

            m_oFileStream.Close();

            ExternCalls.DisconnectNamedPipe(m_hNamedPipe);
            ExternCalls.CloseHandle(m_hNamedPipe);

            // The zeroed handle is what ends DoWork's loop for this client.
            m_hNamedPipe = IntPtr.Zero;

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Disconnect");
        }

        /// <summary>
        /// Does nothing while already running, so the worker thread is started at most once per
        /// run.
        /// </summary>
        public void Start()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::Start");

            if (m_bIsRun)
            {
                Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Start");
                return;
            }

            m_bIsRun = true;

            m_oWoringThread.Start();

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Start");
        }

        /// <summary>
        /// The flag must be cleared before the signal. Otherwise the woken worker could still see
        /// it set, find the queue empty and block again. Stop does not wait for the thread to
        /// finish.
        /// </summary>
        public void Stop()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeRequest::Stop");

            m_bIsRun = false;
            m_Event.Set();

            Log4cplus.DEBUG_LogMessage("Exit NamePipeRequest::Stop");
        }

        /// <summary>
        /// Write-only. When set to true, it turns off DoWork's startup delay.
        /// </summary>
        public bool EnumServerSuccess
        {
            set
            {
                m_bEnumServerSuccess = value;
            }
        }

        /// <summary>
        /// Write-only. It is the reference instant for DoWork's 3000 ms startup delay.
        /// </summary>
        public DateTime StartWoringTime
        {
            set
            {
                m_oStartWoringTime = value;
            }
        }
    }
}

/*
 * Accepts client connections on a local named pipe and keeps a set of pipes, keyed by service
 * name, that receive network structure updates. WaitForCient loops creating a pipe instance,
 * blocking until a client connects, and handing the connected handle to the NamePipeRequest queue.
 * That handler calls back to register or unregister update pipes, or to finish work.
 * DomainListChange serializes a getNdsResp to XML and writes it to every registered pipe that
 * still answers a peek. A keep-alive thread, started on the first registration, checks those pipes
 * every five seconds and unregisters broken ones. When none are left, or the server name
 * unregisters, the server shuts down. The dictionary is the lock shared by all these threads.
 */
using System;
using NetworkDiscovery.SmartList;
using System.Threading;
using NetworkDiscovery.UnmanagedInterface;
using System.IO;
using System.Xml.Serialization;
using System.Xml;
using NetworkDiscovery.DiscoveryEngine.IPRange;
using System.Collections.Generic;
using System.Text;

namespace NetworkDiscovery.Manager
{
    /// <summary>
    /// Named Pipe Server
    /// </summary>
    internal class NamePipeServer
    {
        #region Members

        #region Pipe Flags
        /// <summary>
        /// Windows open-mode constants for CreateNamedPipe; WaitForCient uses only duplex access.
        /// </summary>
        [Flags]
        public enum PipeOpenModeFlags : uint
        {
            PIPE_ACCESS_DUPLEX = 0x00000003,
            PIPE_ACCESS_INBOUND = 0x00000001,
            PIPE_ACCESS_OUTBOUND = 0x00000002,
            FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000,
            FILE_FLAG_WRITE_THROUGH = 0x80000000,
            FILE_FLAG_OVERLAPPED = 0x40000000,
            WRITE_DAC = 0x00040000,
            WRITE_OWNER = 0x00080000,
            ACCESS_SYSTEM_SECURITY = 0x01000000
        }

        [Flags]
        public enum OpenFileFlags:uint
        {
            GENERIC_READ = 0x80000000,
            GENERIC_WRITE = 0x40000000,
            GENERIC_EXECUTE = 0x20000000,
            GENERIC_ALL = 0x10000000,
        }
        [Flags]
        public enum OpenModeFlags : uint
        {
            CREATE_NEW        = 0x00000001,
            CREATE_ALWAYS     = 0x00000002,
            OPEN_EXISTING     = 0x00000003,
            OPEN_ALWAYS       = 0x00000004,
            TRUNCATE_EXISTING = 0x00000005
        }
        /// <summary>
        /// Several members are zero, so byte type, byte read mode, blocking wait and accepting
        /// remote clients all apply when no bit is set.
        /// </summary>
        [Flags]
        public enum PipeModeFlags : uint
        {
            PIPE_TYPE_BYTE = 0x00000000,
            PIPE_TYPE_MESSAGE = 0x00000004,
            PIPE_READMODE_BYTE = 0x00000000,
            PIPE_READMODE_MESSAGE = 0x00000002,
            PIPE_WAIT = 0x00000000,
            PIPE_NOWAIT = 0x00000001,
            PIPE_ACCEPT_REMOTE_CLIENTS = 0x00000000,
            PIPE_REJECT_REMOTE_CLIENTS = 0x00000008
        }
        #endregion


        /// <summary>
        /// Created in the constructor, started at most once by OnUpDataDomainListPipeChange.
        /// </summary>
        Thread m_oKeepPipeLiveThread;
        AutoResetEvent m_KeepPipeLiveEvent;
        /// <summary>
        /// Cleared by OnFinshWork; read by the accept loop and the keep-alive thread.
        /// </summary>
        private bool m_bIsRun = true;
        /// <summary>
        /// The instance waiting for a connection; it is set back to zero once the handle is handed
        /// to the request queue.
        /// </summary>
        IntPtr m_hNamedPipe = IntPtr.Zero;
        /// <summary>
        /// The dot names the local machine; the same name is passed to DeleteFile on shutdown.
        /// </summary>
        string PIPE_NAME = @"\\.\pipe\NetworkDiscoveryPipe";
        NetworkDiscovery.SmartList.NetWorkMapping m_oNetWorkMapping = null;
        NamePipeRequest m_oNamePipeRequest = null;
        /// <summary>
        /// Maps service name to its update pipe handle; the dictionary owns these handles and
        /// closes them when an entry is removed.
        /// </summary>
        Dictionary<string, IntPtr> m_oUpDataDomainsPipeDictionary = null;
        #endregion

        #region Constructor
        /// <summary>
        /// Wires the request handler's three callbacks to this server before any connection can
        /// arrive.
        /// </summary>
        public NamePipeServer(NetworkDiscovery.SmartList.NetWorkMapping a_oNetWorkMapping, AppDomainPingManager a_oAppDomainPingManager)
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::Constructor");
            m_oNetWorkMapping = a_oNetWorkMapping;
            m_oNamePipeRequest = new NamePipeRequest(m_oNetWorkMapping, a_oAppDomainPingManager);
            m_oNamePipeRequest.OnFinshWork += new NamePipeRequest.FinshWorkCallback(OnFinshWork);
            m_oNamePipeRequest.OnUpDataDomainListPipeChange += new NamePipeRequest.UpDateDomainListPipe(OnUpDataDomainListPipeChange);
            m_oNamePipeRequest.OnUnregisterDomainListPipe += new NamePipeRequest.UnregisterDomainListPipe(OnUnregisterDomainListPipe);
            m_oUpDataDomainsPipeDictionary = new Dictionary<string, IntPtr>();
            m_oKeepPipeLiveThread = new Thread(KeepPipeLiveEvent);
            m_KeepPipeLiveEvent = new AutoResetEvent(false);
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::Constructor");
        }
        #endregion

        #region Methods

        /// <summary>
        /// Both setters only forward the value to the request handler.
        /// </summary>
        public bool EnumServerSuccess
        {
            set
            { 
               m_oNamePipeRequest.EnumServerSuccess = value;
            }
        }

        public DateTime StartWoringTime
        {
            set
            {
                m_oNamePipeRequest.StartWoringTime = value;
            }
        }

        /// <summary>
        /// On Connect-Upadate Pipe Removed
        /// </summary>
        /// <param name="a_szDiscoveryServiceName"></param>
        private bool OnUnregisterDomainListPipe(String a_szDiscoveryServiceName)
        {
            // Returns true when a pipe was removed, or for the server name; shutdown runs for the
            // server name or when no pipes remain.
            bool l_bRV = false;
            bool l_bStopWork = false;
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::OnUnregisterDomainListPipe");
            lock (m_oUpDataDomainsPipeDictionary)
            {
                // Compares the argument lowercased against a fixed lowercase name; a match closes
                // every update pipe, not just one.
                if (a_szDiscoveryServiceName.ToLower() == "fenberex server")
                {//if agent disconect from PS clean pipe
                    foreach (IntPtr l_hNamePipe in m_oUpDataDomainsPipeDictionary.Values)
                    {
                        ExternCalls.DisconnectNamedPipe(l_hNamePipe);
                        ExternCalls.CloseHandle(l_hNamePipe);
                    }
                    m_oUpDataDomainsPipeDictionary.Clear();
                    l_bStopWork = true;
                    l_bRV = true;
                }
                else
                {
                    if (m_oUpDataDomainsPipeDictionary.ContainsKey(a_szDiscoveryServiceName))
                    {
                        IntPtr l_hNamePipe = m_oUpDataDomainsPipeDictionary[a_szDiscoveryServiceName];
                        ExternCalls.DisconnectNamedPipe(l_hNamePipe);
                        ExternCalls.CloseHandle(l_hNamePipe);
                        m_oUpDataDomainsPipeDictionary.Remove(a_szDiscoveryServiceName);
                        l_bRV = true;
                    }
                    // This also triggers shutdown when the name was not registered but the
                    // dictionary is already empty.
                    if (m_oUpDataDomainsPipeDictionary.Count == 0)
                    {
                        l_bStopWork = true;
                    }
                }
            }
            // Shutdown runs after the lock is released. When the keep-alive thread calls this, it
            // already holds the lock; Monitor locks are reentrant, so the nested lock does not
            // deadlock.
            if (l_bStopWork)
            {
                OnFinshWork();
            }
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::OnUnregisterDomainListPipe");
            return l_bRV;
        }
        /// <summary>
        /// On PS request to stop server events
        /// </summary>
        private void OnFinshWork()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::OnFinshWork");
            // Clearing the flag before setting the event lets the woken keep-alive thread see it
            // and leave its loop.
            m_bIsRun = false;
            m_KeepPipeLiveEvent.Set();
            m_oNamePipeRequest.Stop();
            m_oNetWorkMapping.PreparationToStop();
            Log4cplus.INFO_LogMessage("Before Delete Pipe");
            // The accept loop only sees the cleared flag once its blocking connect returns.
            ExternCalls.DeleteFile(PIPE_NAME);
            Log4cplus.INFO_LogMessage("After Delete Pipe");
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::OnFinshWork");
        }

        /// <summary>
        /// Create pipe and wait for PS to accept
        /// </summary>
        public void WaitForCient()
        {
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::WaitForCient");
            // Runs on the caller's thread until stopped; starts the request handler first so
            // handed-off pipes are served.
            PipeOpenModeFlags  l_enPipeOpenMode = PipeOpenModeFlags.PIPE_ACCESS_DUPLEX;
            PipeModeFlags l_enPipeMode = PipeModeFlags.PIPE_TYPE_BYTE;
            m_oNamePipeRequest.Start();
            do
            {
                IntPtr l_hNamedPipe = IntPtr.Zero;
                // A new instance per connection (up to 255 at once, 4096-byte buffers), so the
                // next client can connect while earlier ones are served.
                m_hNamedPipe = ExternCalls.CreateNamedPipe(
                                                            PIPE_NAME,
                                                            (uint)l_enPipeOpenMode,
                                                            (uint)l_enPipeMode, 
                                                            255,
                                                            4096,  //buffer size
                                                            4096,
                                                            0,   // timeout
                                                            IntPtr.Zero);
                Log4cplus.ERROR_LogMessage(string.Format("Waite For Connect On Pipe {0}", PIPE_NAME));
                // Without an overlapped argument this call blocks until a client connects.
                ExternCalls.ConnectNamedPipe(m_hNamedPipe, IntPtr.Zero);
                // A connection that arrives after shutdown is closed instead of served.
                if (m_bIsRun == false)
                {
                    Log4cplus.INFO_LogMessage("Stop Accept Connect");
                    ExternCalls.DisconnectNamedPipe(m_hNamedPipe);
                    ExternCalls.CloseHandle(m_hNamedPipe);
                    break;
                }
                Log4cplus.ERROR_LogMessage(string.Format("Accept New Connect", PIPE_NAME));
                // The handle is now owned by the request queue; zeroing the field keeps this loop
                // from touching it again.
                l_hNamedPipe = m_hNamedPipe;
                m_hNamedPipe = IntPtr.Zero;
                m_oNamePipeRequest.EnqueuePipe(l_hNamedPipe);
            } while (m_bIsRun == true);
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::WaitForCient");
        }

        /// <summary>
        /// Accept Update pipe registration
        /// </summary>
        /// <param name="a_hUpDatePipe">pipe handle</param>
        /// <param name="a_szDiscoveryServiceName">discover service name</param>
        protected bool OnUpDataDomainListPipeChange(IntPtr a_hUpDatePipe, String a_szDiscoveryServiceName)
        {
            Log4cplus.DEBUG_LogMessage("Enter  NamePipeServer::OnUpDataDomainListPipeChange");
            // Registers a handle under a service name; a name already present returns false and
            // the handle is not stored.
            bool l_bRV = false;
            try
            {
                lock (m_oUpDataDomainsPipeDictionary)
                {
                    if (!m_oUpDataDomainsPipeDictionary.ContainsKey(a_szDiscoveryServiceName))
                    {
                        m_oUpDataDomainsPipeDictionary.Add(a_szDiscoveryServiceName, a_hUpDatePipe);
                        l_bRV = true;
                    }
                }
            }
            catch (System.Exception)
            {
                l_bRV = false;
            }
            // The keep-alive thread is started when the first entry has been added, once: a Thread
            // can be started only once.
            if (m_oUpDataDomainsPipeDictionary.Count == 1 && m_oKeepPipeLiveThread.ThreadState == ThreadState.Unstarted)
            {
                m_oKeepPipeLiveThread.Start();
            }
            Log4cplus.DEBUG_LogMessage("Exit  NamePipeServer::OnUpDataDomainListPipeChange");
            return l_bRV;
        }

        /// <summary>
        /// When NetWork structure is changed update all Clients
        /// </summary>
        /// <param name="a_oGetDomainsResp">Current NetWork structure</param>
        public bool DomainListChange(getNdsResp a_oGetDomainsResp)
        {
            // Sends the serialized structure to every live registered pipe. The return value
            // reflects only the last pipe that was attempted: a skipped pipe leaves it unchanged,
            // and an empty dictionary gives false.
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::DomainListChange");
            MemoryStream l_oSrcMemoryStream = null;
            XmlTextWriter l_oXmlTextWriter = null;
            XmlSerializer l_oXmlSerializer = null;
            byte[] l_oParsesRecdByteArray = null;
            bool l_bRV = false;
            FileStream l_oNamePipeStream = null;
            IntPtr l_hNamePipe = IntPtr.Zero;
            // Holding the lock keeps the keep-alive thread from closing a handle while it is being
            // written.
            lock (m_oUpDataDomainsPipeDictionary)
            {
                foreach (string l_szServiceName in m_oUpDataDomainsPipeDictionary.Keys)
                {
                    try
                    {
                        l_hNamePipe = m_oUpDataDomainsPipeDictionary[l_szServiceName];
                        // A peek with no buffer only tests whether the pipe is still connected;
                        // broken pipes are skipped here and removed by the keep-alive thread.
                        if ((!ExternCalls.PeekNamedPipe(l_hNamePipe, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)))
                        {
                            continue;
                        }
                        // ownsHandle is false, so this stream never closes the handle the
                        // dictionary still owns.
                        l_oNamePipeStream = new FileStream(l_hNamePipe, FileAccess.ReadWrite, false, 4096);
                        l_oSrcMemoryStream = new MemoryStream();
                        // A null encoding makes the writer emit UTF-8, which matches the UTF8
                        // decoding used for the log line.
                        l_oXmlTextWriter = new XmlTextWriter(l_oSrcMemoryStream, null);
                        l_oXmlSerializer = new System.Xml.Serialization.XmlSerializer(typeof(getNdsResp));
                        l_oXmlSerializer.Serialize(l_oXmlTextWriter, a_oGetDomainsResp);
                        // Only the written bytes, not the unused end of the stream's internal array.
                        l_oParsesRecdByteArray = l_oSrcMemoryStream.ToArray();
                        Log4cplus.INFO_LogMessage(string.Format("Send Buffer To clint {0} \r\n{1}", l_szServiceName, UTF8Encoding.UTF8.GetString(l_oParsesRecdByteArray)));
               
                        l_oNamePipeStream.Write(l_oParsesRecdByteArray, 0, l_oParsesRecdByteArray.Length);
                        l_oNamePipeStream.Flush();
                        l_oSrcMemoryStream.Dispose();
                        l_oXmlTextWriter.Close();
                        l_bRV = true;
                    }
                    catch (System.Exception)
                    {
                        l_bRV = false;
                    }
                }
            }
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::DomainListChange");
            return l_bRV;
        }

        /// <summary>
        /// keep pipe alive
        /// </summary>
        protected void KeepPipeLiveEvent()
        {
            // Every five seconds, or sooner when signalled, peeks each registered pipe and
            // unregisters the first broken one found; at most one pipe is removed per pass.
            Log4cplus.DEBUG_LogMessage("Enter NamePipeServer::KeepPipeLiveEvent");
            string l_szServiceName = null;
            IntPtr l_hNamePipe = IntPtr.Zero;
            do
            {
              
                lock (m_oUpDataDomainsPipeDictionary)
                {
                    if (!m_bIsRun)
                    {
                        break;
                    }
                    // The dictionary cannot be changed while it is being enumerated, so the broken
                    // pipe's name is only recorded here and acted on after the loop.
                    foreach (string l_szServiceKey in m_oUpDataDomainsPipeDictionary.Keys)
                    {
                        l_szServiceName = l_szServiceKey;
                        l_hNamePipe = m_oUpDataDomainsPipeDictionary[l_szServiceKey];
                        if ((!ExternCalls.PeekNamedPipe(l_hNamePipe, IntPtr.Zero, 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)))
                        {
                            break;
                        }
                        l_szServiceName = null;
                        l_hNamePipe = IntPtr.Zero;
                        if (!m_bIsRun)
                        {
                            continue;
                        }
                    }
                    if (!m_bIsRun)
                    {
                        break;
                    }
                    // Unregistering may run OnFinshWork, which clears m_bIsRun and ends this loop.
                    if (l_szServiceName != null)
                    {
                        Log4cplus.INFO_LogMessage(string.Format("Pipe {0} was been disconnected!", l_szServiceName));
                        OnUnregisterDomainListPipe(l_szServiceName);
                    }
                }
                // The wait is outside the lock, so broadcasts and registrations go on meanwhile.
                if (m_bIsRun)
                {
                    m_KeepPipeLiveEvent.WaitOne(5000);
                }
            } while (m_bIsRun);
            Log4cplus.DEBUG_LogMessage("Exit NamePipeServer::KeepPipeLiveEvent");
        }
        #endregion
    }
}

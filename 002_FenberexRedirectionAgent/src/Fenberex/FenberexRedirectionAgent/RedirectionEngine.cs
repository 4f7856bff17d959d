/*
 * Moves an installed agent to a new server. It parses an XML command passed as text, checks the
 * new server with an HTTP login probe, stops the agent service and related processes, writes the
 * new settings into the agent's registry key and restarts the service. DoRedirection runs these
 * steps in order and stops at the first failure. Init must run first, because it fills
 * m_oOldAgentSchema from the registry and m_oRedirectingSchema from the command, and later steps
 * read both. m_oAgentServiceController is found while stopping and reused for the restart and for
 * RollBack. m_bRegistryRoolBackNeeds tells RollBack whether the saved values must be written back.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Reflection;
using Microsoft.Win32;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;


namespace Fenberex.FenberexRedirectionAgent
{
    class RedirectionEngine
    {
        /// <summary>
        /// Opened under HKEY_LOCAL_MACHINE both to read the current settings and to write the new
        /// ones.
        /// </summary>
        protected const string X32_REGISTRY_PATH = "SOFTWARE\\Telvero\\Agent";
        /// <summary>
        /// Attempt limit shared by the connectivity probe and the service start loop.
        /// </summary>
        protected const int MAX_RETRY_TIMES = 3;
        /// <summary>
        /// Milliseconds to sleep after each failed probe or start attempt, so three failed attempts
        /// add 4.5 seconds of waiting.
        /// </summary>
        protected const int MAX_CONNECTIVITY_TIMEOUT_FAILURE = 1500;
        /// <summary>
        /// Milliseconds StopService waits for Stopped (60 seconds) before the wait throws a
        /// timeout.
        /// </summary>
        protected const int STOP_TIME_OUT = 60000;
        /// <summary>
        /// Marker in the command text: everything up to and including it is dropped, and the rest
        /// is parsed as XML.
        /// </summary>
        protected const string COMMAND_SEPARATOR = "getRedirect,getRedirect";
        protected const int MIN_INPUT_ARGUMENT_NEED = 2;

        /// <summary>
        /// New server settings built by ParseServerCommand; stays null when parsing fails before
        /// deserialization.
        /// </summary>
        protected RedirectionSchema m_oRedirectingSchema;
        protected string m_szRedirectingSchemaAsString;
        /// <summary>
        /// Registry values captured before any change, so that RollBack can write them back.
        /// </summary>
        protected RedirectionSchema m_oOldAgentSchema;
        protected string m_szOldAgentSchemaAsString;
        protected string m_szRegistryPath;
        protected string m_szCompID;
        /// <summary>
        /// Controller of the main agent service, set by StopService; it stays null when that
        /// service is not installed, which StopAgentService and RollBack both test.
        /// </summary>
        protected ServiceController m_oAgentServiceController;
        /// <summary>
        /// Set once new settings may be in the registry, so RollBack knows whether the old values
        /// must be written back.
        /// </summary>
        protected bool m_bRegistryRoolBackNeeds;

        #region constractor
        public RedirectionEngine()
        {
            m_oRedirectingSchema = null;
            m_szRegistryPath = null;
            m_oAgentServiceController = null;
            m_bRegistryRoolBackNeeds = false;
        }
        #endregion

        #region  public_method_implementation

        /// <summary>
        /// Reads the current registry settings before parsing the command, so the old values are
        /// captured before anything changes. The command is not parsed at all if the registry read
        /// fails.
        /// </summary>
        public bool Init(string a_InputSchema)
        {
            SimpleLoger.WriteToLog("Start to Init Engine");
            bool bRetStatus = true;
            m_szRedirectingSchemaAsString = a_InputSchema;
            SimpleLoger.WriteToLog(string.Format("Input Schema \r\n{0}\r\n", m_szRedirectingSchemaAsString));

            // This path must be set before ReadSchemaFromRegistry or ApplySchemaInRegistry runs,
            // because both open it.
            m_szRegistryPath = X32_REGISTRY_PATH;
            if (!ReadSchemaFromRegistry())
            {
                SimpleLoger.WriteToLog("Error in Read Schema From Registry");
                bRetStatus = false;
            }
            else if (!ParseServerCommand())
            {
                SimpleLoger.WriteToLog("Error in DeserializeSchema");
                bRetStatus = false;
            }

            SimpleLoger.WriteToLog("Finish to Init Engine");
            return bRetStatus;
        }

        /// <summary>
        /// Builds m_oRedirectingSchema from the command text. It normalises the text, cuts it at
        /// the separator, deserializes the rest as getAgentRedirect and copies the URL, account,
        /// serial and proxy settings. Returns false on a missing separator, bad XML or an invalid
        /// proxy port; m_oRedirectingSchema may then already be partly filled.
        /// </summary>
        protected bool ParseServerCommand()
        {
            SimpleLoger.WriteToLog("Start to Parse Server Command");
            bool bRetStatus = true;
            string szXmlCommand = null;
            byte[] TempAsci = null;
            byte[] TempUnicode = null;
            getAgentRedirect oAgentRedirectCommand = null;
            XmlSerializer serializer = new XmlSerializer(typeof(getAgentRedirect));


            StringReader reader = null;

            // The round trip through ASCII bytes turns every non-ASCII character into '?' and
            // leaves every other character unchanged.
            TempAsci = Encoding.ASCII.GetBytes(m_szRedirectingSchemaAsString);
            TempUnicode = Encoding.Convert(Encoding.ASCII, Encoding.Unicode, TempAsci);
            szXmlCommand = Encoding.Unicode.GetString(TempUnicode);
            // Each literal syspar1 becomes a double quote, e.g. version=syspar11.0syspar1 becomes
            // version="1.0".
            szXmlCommand = szXmlCommand.Replace("syspar1", @"""");

            int iSeparatorPos = 0;
            // E.g. for "xgetRedirect,getRedirect<getAgentRedirect .../>" the Substring below keeps
            // only "<getAgentRedirect .../>".
            iSeparatorPos = szXmlCommand.IndexOf(COMMAND_SEPARATOR);
            if (iSeparatorPos == -1)
            {
                SimpleLoger.WriteToLog("Invalid input string as argument");
                bRetStatus = false;
            }
            else
            {
                szXmlCommand = szXmlCommand.Substring(iSeparatorPos + COMMAND_SEPARATOR.Length);
                reader = new StringReader(szXmlCommand);
                try
                {
                    // The root element must be getAgentRedirect in the namespace declared on that
                    // class; a mismatch or malformed XML throws and is logged as a failure.
                    oAgentRedirectCommand = (getAgentRedirect)serializer.Deserialize(reader);
                }
                catch (Exception e)
                {
                    string szMessage = string.Format("Exception Happend, System Error Code {0}, System Description {1} ",
                      Marshal.GetLastWin32Error(), e.Message);
                    SimpleLoger.WriteToLog(szMessage);
                    bRetStatus = false;
                }
                if (bRetStatus)
                {
                    m_oRedirectingSchema = new RedirectionSchema();
                    // Setting URL also derives MsgURL, ServerURL and SubmitURL, so only the base
                    // address comes from the command.
                    m_oRedirectingSchema.URL = oAgentRedirectCommand.AgentRedirectParams.serverUrl;
                    m_oRedirectingSchema.Account = oAgentRedirectCommand.AgentRedirectParams.accountId;
                    m_oRedirectingSchema.Serial = oAgentRedirectCommand.AgentRedirectParams.serverSerial;

                    // An empty proxyUrl is treated as absent, so no proxy is configured.
                    if (oAgentRedirectCommand.AgentRedirectParams.proxyUrl == string.Empty)
                    {
                        oAgentRedirectCommand.AgentRedirectParams.proxyUrl = null;
                    }
                    // With a proxy, the port must be present, non-empty, numeric and non-zero; the
                    // branches below reject each case in turn.
                    if (oAgentRedirectCommand.AgentRedirectParams.proxyUrl != null && oAgentRedirectCommand.AgentRedirectParams.proxyPort == null)
                    {
                        SimpleLoger.WriteToLog(string.Format("Error ProxyPort  value is missing"));
                        bRetStatus = false;
                    }
                    else if (oAgentRedirectCommand.AgentRedirectParams.proxyUrl != null && oAgentRedirectCommand.AgentRedirectParams.proxyPort == string.Empty)
                    {
                        SimpleLoger.WriteToLog(string.Format("Error ProxyPort  value is missing"));
                        bRetStatus = false;
                    }
                    else
                    {
                        m_oRedirectingSchema.ProxyServer = oAgentRedirectCommand.AgentRedirectParams.proxyUrl;
                        int iProxyPort = 0;
                        // Without a proxy, a missing port is stored as 0; a port given without a
                        // proxy is still parsed, so "80a" fails the command while "8080" is
                        // stored.
                        if (oAgentRedirectCommand.AgentRedirectParams.proxyPort == null || oAgentRedirectCommand.AgentRedirectParams.proxyPort == string.Empty)
                        {
                            m_oRedirectingSchema.ProxyPort = 0;
                        }
                        else if (!int.TryParse(oAgentRedirectCommand.AgentRedirectParams.proxyPort, out iProxyPort))
                        {
                            SimpleLoger.WriteToLog(string.Format("Error ProxyPort is not number: {0}", oAgentRedirectCommand.AgentRedirectParams.proxyPort));
                            bRetStatus = false;
                        }
                        else if (oAgentRedirectCommand.AgentRedirectParams.proxyUrl != null && iProxyPort == 0)
                        {
                            SimpleLoger.WriteToLog(string.Format("Error ProxyPort  value is missing"));
                            bRetStatus = false;
                        }
                        else
                        {
                            m_oRedirectingSchema.ProxyPort = iProxyPort;
                        }
                    }
                }
            }

            SimpleLoger.WriteToLog("Finish to Parse Server Command");
            return bRetStatus;
        }
        /// <summary>
        /// Each step runs only if every earlier one succeeded, so the registry is written only
        /// after the new server answered OK and the service is stopped. Any failure, including a
        /// failed Init, ends in RollBack.
        /// </summary>
        public bool DoRedirection(string a_szInputSchema)
        {
            SimpleLoger.WriteToLog("Start Redirection");
            bool bRetStatus = true;
            //First init the engine
            if (!Init(a_szInputSchema))
            {
                SimpleLoger.WriteToLog("Failed Init Redirection Engine");
                bRetStatus = false;
            }
            //Validate connectivity with the new server
            else if (!TestConnectToNewServer())
            {
                SimpleLoger.WriteToLog("Failed to connect to the new server");
                bRetStatus = false;
            }
            //Stop all agent programs
            else if (!StopAgentService())
            {
                SimpleLoger.WriteToLog("Failed to stop agent service");
                bRetStatus = false;

            }
                //Update Agent Schema with new agent info
            else if (!ApplySchemaInRegistry(m_oRedirectingSchema))
            {
                SimpleLoger.WriteToLog("Failed Apply new Server info in registry");
                bRetStatus = false;
                // A write that failed partway may have left some new values in the registry.
                m_bRegistryRoolBackNeeds = true;
            }
            else
            {
                //Start Agent service from new Registry value
                m_bRegistryRoolBackNeeds = true;
                // The flag was set just above, so if this start fails, RollBack writes the old
                // settings back instead of just restarting the service.
                if (!StartAgentService())
                {
                    SimpleLoger.WriteToLog("Failed Start Agent Service");
                    bRetStatus = false;
                }
            }
            //Any problem detected does full roolback of the registry and services.
            if (!bRetStatus)
            {
                // After an Init or probe failure the controller is still null, so RollBack only
                // logs.
                RollBack();
            }
            SimpleLoger.WriteToLog("Finish Redirection");
            return bRetStatus;
              
        }
        #endregion

        #region MethodsImplementation
        protected bool DeserializeSchema()
        {
            SimpleLoger.WriteToLog("Start to DeserializeSchema");
            bool bRetStatus = true;
            XmlSerializer x = null;
            
            byte [] szInputData = null;
            MemoryStream oMemoStream = null;
            try
            {
                x = new XmlSerializer(typeof(RedirectionSchema));
                szInputData = Encoding.Unicode.GetBytes(m_szRedirectingSchemaAsString);
                oMemoStream = new MemoryStream(szInputData);
                m_oRedirectingSchema = (RedirectionSchema)x.Deserialize(oMemoStream);
            }
            catch (Exception e)
            {
                string szMessage = string.Format("Exception Happened when try to Deserialize Schema,System Description {0}",
                       e.Message);
                SimpleLoger.WriteToLog(szMessage);
                bRetStatus = false;
            }
            SimpleLoger.WriteToLog("Finish to DeserializeSchema");
            return bRetStatus;
        }
        /// <summary>
        /// Fills m_oOldAgentSchema and m_szCompID from the agent key and saves a copy as
        /// logs\OldAgentSchema.xml beside the executable. A missing key returns false. A missing or
        /// wrongly typed value throws inside the try and also returns false, e.g. an absent
        /// ProxyPort cannot be unboxed to int.
        /// </summary>
        protected bool ReadSchemaFromRegistry()
        {
            SimpleLoger.WriteToLog("Start to Read Schema From Registry");
            bool bRetStatus = true;
            RegistryKey oSchemaRegKey = null;
            string szServerUrl = null;
            int iPathSlashPos=0;
            XmlSerializer x = null;
            FileStream fs = null;
            string szXMlPath = null;
            try
            {
                oSchemaRegKey = Registry.LocalMachine.OpenSubKey(m_szRegistryPath);
                if (oSchemaRegKey == null)
                {
                    string szMessage = string.Format("Error can not open Registry path {0} ,System Error {1}",
                        m_szRegistryPath, Marshal.GetLastWin32Error());
                    SimpleLoger.WriteToLog(szMessage);
                    bRetStatus = false;
                }
                else
                {
                    m_oOldAgentSchema = new RedirectionSchema();
                    m_oOldAgentSchema.Account = (string)oSchemaRegKey.GetValue("Account");
                    // Unboxed directly, so the value must be a DWORD; a string value throws
                    // InvalidCastException.
                    m_oOldAgentSchema.ProxyPort = (int)oSchemaRegKey.GetValue("ProxyPort");
                    m_oOldAgentSchema.ProxyServer = (string)oSchemaRegKey.GetValue("ProxyServer");
                    m_oOldAgentSchema.Serial = (string)oSchemaRegKey.GetValue("Serial");
                    m_oOldAgentSchema.MsgURL = (string)oSchemaRegKey.GetValue("MsgURL");
                    m_oOldAgentSchema.SubmitURL = (string)oSchemaRegKey.GetValue("SubmitURL");
                    m_oOldAgentSchema.ServerURL = (string)oSchemaRegKey.GetValue("ServerURL");
                    m_szCompID = (string)oSchemaRegKey.GetValue("MachineID");
                    //Extract Base URL
                    szServerUrl = m_oOldAgentSchema.ServerURL;
                    iPathSlashPos = szServerUrl.LastIndexOf('/');
                    // Assigning URL recomputes MsgURL, ServerURL and SubmitURL from the base,
                    // replacing the three values just read; RollBack later writes these derived
                    // values.
                    m_oOldAgentSchema.URL = szServerUrl.Substring(0, iPathSlashPos);

                    //Print old agent registry
                    szXMlPath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs\\OldAgentSchema.xml");
                   // FileMode.Create overwrites the copy from any earlier run.
                   using (fs= new FileStream(szXMlPath, FileMode.Create, FileAccess.Write))
                   {
                       x = new XmlSerializer(typeof(RedirectionSchema));
                       x.Serialize(fs, m_oOldAgentSchema); // write schema to xml file
                   }
                }
            }
            catch (Exception e)
            {
                string szMessage = string.Format("Exception Happened when try to read values from registry key {0} ,System Error {1},System Description {2} ",
                  m_szRegistryPath, Marshal.GetLastWin32Error(), e.Message);
                SimpleLoger.WriteToLog(szMessage);
                bRetStatus = false;
            }
            // Runs on every path, because the catch above does not rethrow.
            if (oSchemaRegKey != null)
                oSchemaRegKey.Close();

            SimpleLoger.WriteToLog("Finish to Read Schema From Registry");
            return bRetStatus;
        }
        /// <summary>
        /// Sends a GET to {URL}/deploylogin with the new account and serial, through the proxy if
        /// one is set, and succeeds only when the body is exactly OK. Exceptions and a missing
        /// response are retried up to MAX_RETRY_TIMES, with a pause after each. A body other than
        /// OK ends the loop at once as a failure.
        /// </summary>
        protected bool TestConnectToNewServer()
        {  
            SimpleLoger.WriteToLog("Start to  Test Connect To New Server");
            bool bRetStatus = true;
            HttpWebRequest httpRequest = null;
            HttpWebResponse httpResponse = null;
            string szResponse = null;
            int iRetryNumber = 0;
            bool bRetryNeeds = false;
            string szValidateServerUrlAddress = string.Format("{0}/deploylogin?accountID={1}&serial={2}", m_oRedirectingSchema.URL,
                     m_oRedirectingSchema.Account,m_oRedirectingSchema.Serial);
            do
            {
                iRetryNumber++;
                SimpleLoger.WriteToLog(string.Format("Start Connnect To new Server Try Number {0}", iRetryNumber));
                try
                {
                    httpRequest = (HttpWebRequest)HttpWebRequest.Create(szValidateServerUrlAddress);
                    // The proxy sends the process's default credentials and is bypassed for local
                    // addresses; with no proxy the request keeps the system default.
                    if (m_oRedirectingSchema.ProxyServer != null && m_oRedirectingSchema.ProxyServer.Length > 0)
                    {
                        WebProxy Proxy = new WebProxy(m_oRedirectingSchema.ProxyServer,
                            m_oRedirectingSchema.ProxyPort);
                        Proxy.UseDefaultCredentials = true;
                        Proxy.BypassProxyOnLocal = true;
                        httpRequest.Proxy = Proxy;
                    }
                    // Registered on the process-wide ServicePointManager, so it applies to every
                    // HTTPS request in this process, not only this one.
                    ServicePointManager.ServerCertificateValidationCallback += new RemoteCertificateValidationCallback(ValidateRemoteCertificate);
                    // GetResponse throws a WebException for error status codes and network
                    // failures, and the catch below turns that into a retry.
                    using (httpResponse = (HttpWebResponse)httpRequest.GetResponse())
                    {
                        if (!httpRequest.HaveResponse)
                        {
                            string szError = string.Format("Error  did not get any response from the server {0}", szValidateServerUrlAddress);
                            SimpleLoger.WriteToLog(szError);
                            bRetryNeeds = true;
                            Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                            // continue in a do-while jumps to the loop condition, so this retries
                            // while attempts remain.
                            continue;
                        }
                        using (Stream receiveStream = httpResponse.GetResponseStream())
                        {
                            StreamReader readStream = new StreamReader(receiveStream);
                            szResponse = readStream.ReadToEnd();
                        }
                    }
                                    
                    if (szResponse != "OK")
                    {
                        string szErrorMsg = string.Format("Error  The server don't accepted the license parameters AccountID={0},Serial={1},Response={2}",
                        m_oRedirectingSchema.Account, m_oRedirectingSchema.Serial, szResponse);
                        SimpleLoger.WriteToLog(szErrorMsg);
                        bRetStatus = false;
                        // Clearing the retry flag ends the loop after this attempt, so a server
                        // that answers but rejects the values is not asked again.
                        bRetryNeeds = false;
                        Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                        continue;

                    }
                    bRetryNeeds = false;
                    bRetStatus = true;
                    SimpleLoger.WriteToLog("Connect to new Server successfully");
                    
                }
                catch (Exception e)
                {
                    string szMessage = string.Format("Exception Happened when try to Connect to Server {0} ,System Error {1}, System Description {2} ",
                      szValidateServerUrlAddress, Marshal.GetLastWin32Error(), e.Message);
                    SimpleLoger.WriteToLog(szMessage);
                    bRetryNeeds = true;
                    Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                }
            }
            while (bRetryNeeds && (iRetryNumber < MAX_RETRY_TIMES));
            // E.g. three exceptions in a row end here with false, while an OK on the second
            // attempt leaves true.
            if (bRetryNeeds && iRetryNumber == MAX_RETRY_TIMES)
            {
                bRetStatus = false;
            }
            if (httpResponse != null)
                httpResponse.Close();
            SimpleLoger.WriteToLog("Finish to  Test Connect To New Server");
            return bRetStatus;
        }
        /// <summary>
        /// Certificate check used by the probe: it passes only when SslPolicyErrors reports no
        /// errors.
        /// </summary>
        protected bool ValidateRemoteCertificate(Object sender, X509Certificate cert, X509Chain chain, SslPolicyErrors policyErrors)
        {
            return policyErrors == SslPolicyErrors.None;
        }
        /// <summary>
        /// Stops the main agent service, then the second service, then kills any process matching
        /// one of the four listed names case-insensitively. If the first stop failed, it tries the
        /// main service again. Fails only when the main service is missing or its second stop
        /// fails; failures to stop the second service or to kill a process are only logged.
        /// </summary>
        protected bool StopAgentService()
        {
            SimpleLoger.WriteToLog("Start to Stop Agent Service");
            bool bRetStatus = true;
            // Reset because StopService leaves the reference untouched when no service matches, so
            // null afterwards means the service was not found.
            m_oAgentServiceController = null;
            Process[] Processes = null;
            string[] szAgentsName = { "IliAS", "ilimess", "IliTask", "FenbeRexRCC" };
            ServiceController sharedProcessService = null;
            //Stop services first
            bool bIlasServiceAlreadyStop = false;
            if (!StopService("sysaidagent", ref m_oAgentServiceController))
            {
                SimpleLoger.WriteToLog("Error Can not stop FenbeRex agent service");
                bIlasServiceAlreadyStop = false;
            }
            else
            {
                bIlasServiceAlreadyStop = true;
            }
            // StopService returns true when no service matches, so only this null check detects a
            // missing service.
            if (m_oAgentServiceController == null)
            {
                SimpleLoger.WriteToLog("Error Can find  FenbeRex agent service");
                bRetStatus = false;
            }
            else
            {
                if (!StopService("sysaidrcc remote", ref sharedProcessService))
                {
                    SimpleLoger.WriteToLog("Error Can not stop FenbeRexRCC Remote service");
                }
                //Isure that all the processes are also stop
                SimpleLoger.WriteToLog("Try to find IliAS.exe,ilimess.exe,IliTask.exe,FenbeRexRCC.exe process and kill them");
                // ProcessName has no .exe extension, so it compares directly with the listed
                // names.
                Processes = Process.GetProcesses();
                foreach (Process proc in Processes)
                {
                    if (proc.ProcessName.ToLower() == szAgentsName[0].ToLower() || proc.ProcessName.ToLower() == szAgentsName[1].ToLower()
                        || proc.ProcessName.ToLower() == szAgentsName[2].ToLower() ||
                        (proc.ProcessName.ToLower() == szAgentsName[3].ToLower()))
                    {
                        try
                        {
                            string szMessage = string.Format("Kill Process {0} ID {1}", proc.ProcessName, proc.Id);
                            SimpleLoger.WriteToLog(szMessage);
                            proc.Kill();
                        }
                        catch (Exception e)
                        {
                            string szMessage = string.Format("Exception Happened when try to Kill  Process  {0} ,System Error {1},System Description {2} ",
                                proc.ProcessName, Marshal.GetLastWin32Error(), e.Message);
                            SimpleLoger.WriteToLog(szMessage);

                        }
                    }
                }
                // Runs only when the first stop failed, and this attempt decides the result.
                if (!bIlasServiceAlreadyStop && !StopService("sysaidagent", ref m_oAgentServiceController))
                {
                    SimpleLoger.WriteToLog("Error Can not stop FenbeRex agent service");
                    bRetStatus = false;
                }
            }


            SimpleLoger.WriteToLog("Finish to Stop Agent Service");
            return bRetStatus;
        }
        /// <summary>
        /// Looks up the service by case-insensitive name, puts its controller in the ref argument,
        /// sends Stop when it is running, paused or pending in any state but StopPending, and waits
        /// up to STOP_TIME_OUT for Stopped. Returns false on a timeout or any exception. Returns
        /// true when the service was already stopped or not found; in the latter case the ref
        /// argument is unchanged.
        /// </summary>
        protected bool StopService(string a_szServiceName, ref ServiceController a_oServiceController)
        {
            SimpleLoger.WriteToLog(string.Format("Start to Stop  Service {0}", a_szServiceName));
            bool bRet = true;
            ServiceControllerStatus status = ServiceControllerStatus.Stopped;
            ServiceController[] servicesOnDevice = ServiceController.GetServices();
            TimeSpan Timeout = TimeSpan.FromMilliseconds(STOP_TIME_OUT);
            try
            {
                foreach (ServiceController service in servicesOnDevice)
                {
                                      
                    if (service.ServiceName.ToLower() == a_szServiceName.ToLower())
                    {
                        
                        status = service.Status;
                        a_oServiceController = service;
                        SimpleLoger.WriteToLog(string.Format("Found service {0} Status:{1}",
                        a_szServiceName, Enum.GetName(typeof(ServiceControllerStatus), status)));
                        switch (status)
                        {
                            case (ServiceControllerStatus.StartPending):
                            case (ServiceControllerStatus.Running):
                            case (ServiceControllerStatus.ContinuePending):
                            case (ServiceControllerStatus.PausePending):
                            case (ServiceControllerStatus.Paused):
                                a_oServiceController.Stop();
                                break;
                        }
                        // Also runs for a stopped or StopPending service, so a stop already in
                        // progress is waited for without a second Stop request.
                        a_oServiceController.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                        break; // Found and handle the service
                    }
                }
            }
            catch (System.ServiceProcess.TimeoutException e)
            {
                SimpleLoger.WriteToLog(string.Format("Stop Servers TimeOut happened, System Description {0} ", e.Message));
                bRet = false;
            }
            catch (Exception e)
            {
                string szMessage = string.Format("Exception Happened when try to Stop Servers {0} ,System Error {1},System Description {2} ",
                  a_szServiceName, Marshal.GetLastWin32Error(), e.Message);
                SimpleLoger.WriteToLog(szMessage);
                bRet = false;
            }
            SimpleLoger.WriteToLog(string.Format("Finish to Stop  Service {0}", a_szServiceName));
            return bRet;
        }
        /// <summary>
        /// Writes the schema's account, URLs, serial and proxy values into the agent key and
        /// flushes it. Returns false if the key cannot be opened for writing or a write throws;
        /// values written before the failing one stay in place.
        /// </summary>
        protected bool ApplySchemaInRegistry(RedirectionSchema a_oRedirectingSchema)
        {
            SimpleLoger.WriteToLog("Start to Apply Schema In Registry");
            bool bRetStatus = true;
            RegistryKey oRegKey = null;
            try
            {

                oRegKey = Registry.LocalMachine.OpenSubKey(m_szRegistryPath, true);
                if (oRegKey == null)
                {
                    string szMessage = string.Format("Error can not open Registry path {0} ,System Error {1}",
                        m_szRegistryPath, Marshal.GetLastWin32Error());
                    SimpleLoger.WriteToLog(szMessage);
                    bRetStatus = false;
                }
                else
                {
                    // A null value makes SetValue throw; the catch below then fails the write.
                    oRegKey.SetValue("Account", a_oRedirectingSchema.Account);
                    oRegKey.SetValue("MsgURL", a_oRedirectingSchema.MsgURL);
                    // An int is stored as a DWORD, the type ReadSchemaFromRegistry unboxes.
                    oRegKey.SetValue("ProxyPort", a_oRedirectingSchema.ProxyPort);
                    // A null ProxyServer leaves any existing ProxyServer value as it was.
                    if (a_oRedirectingSchema.ProxyServer != null)
                    {
                        oRegKey.SetValue("ProxyServer", a_oRedirectingSchema.ProxyServer);
                    }
                    oRegKey.SetValue("Serial", a_oRedirectingSchema.Serial);
                    oRegKey.SetValue("ServerURL", a_oRedirectingSchema.ServerURL); 
                    oRegKey.SetValue("SubmitURL", a_oRedirectingSchema.SubmitURL);
                    oRegKey.Flush();
                }

            }
            catch (Exception e)
            {
                string szMessage = string.Format("Exception Happened when try Apply Schema In Registry,System Error {0},System Description {1} ",
                     Marshal.GetLastWin32Error(), e.Message);
                SimpleLoger.WriteToLog(szMessage);
                bRetStatus = false;
            }
            if (oRegKey != null)
                oRegKey.Close();

            SimpleLoger.WriteToLog("Finish to Apply Schema In Registry");
            return bRetStatus;

        }
        /// <summary>
        /// Calls Start on the controller found by StopAgentService up to MAX_RETRY_TIMES times,
        /// pausing after each exception. Succeeds on the first call that does not throw; Start
        /// returns without waiting for Running.
        /// </summary>
        protected bool StartAgentService()
        {
            bool bRetStatus = true;
            //We try to start the service because we stop it manually
            //But we also try to rely on failure settings on the service in case some one or something start the service first.

            int iRetryNumber = 0;
            do
            {
                try
                {
                    iRetryNumber++;
                    SimpleLoger.WriteToLog(string.Format("Try to start agent service retry number {0}", iRetryNumber));
                    m_oAgentServiceController.Start();
                    SimpleLoger.WriteToLog("Agent Service Running");
                    bRetStatus = true;
                }
                catch (Exception e)
                {
                    string szMessage = string.Format("Exception Happened when try to Start Service ,System Error {0},System Description {1} ",
                      Marshal.GetLastWin32Error(), e.Message);
                    SimpleLoger.WriteToLog(szMessage);
                    bRetStatus = false;
                    Thread.Sleep(MAX_CONNECTIVITY_TIMEOUT_FAILURE);
                }
            }
            while (!bRetStatus && (iRetryNumber < MAX_RETRY_TIMES));
            if (!bRetStatus)
            {
                SimpleLoger.WriteToLog(string.Format("Unable To Start Agent Service"));
            }
            SimpleLoger.WriteToLog("Finish to Start Service");
            return bRetStatus;
        }
        /// <summary>
        /// Uses the state left by DoRedirection. It stops the agent service if it is running, then
        /// either writes m_oOldAgentSchema back or, when no new values were written, starts the
        /// service again. Exceptions are logged and not rethrown.
        /// </summary>
        protected void RollBack()
        {
            SimpleLoger.WriteToLog("Start RollBack");
            try
            {
                if (m_oAgentServiceController == null)
                {
                    SimpleLoger.WriteToLog("Fenberex agent service never stop");
                }
                else
                {
                    //First stop the agent service
                    if (m_oAgentServiceController.Status == ServiceControllerStatus.Running)
                    {
                        m_oAgentServiceController.Stop();
                        // Without a timeout this blocks until the service reports Stopped.
                        m_oAgentServiceController.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                    //The agent never started then rollback the registry
                    if (m_bRegistryRoolBackNeeds)
                    {
                        // The return value is not checked, and this branch does not start the
                        // service.
                        ApplySchemaInRegistry(m_oOldAgentSchema);
                    }
                    else
                    {
                        // The Registry was not apply no need to rool back only start the service with old parameters
                        if (m_oAgentServiceController.Status == ServiceControllerStatus.Stopped)
                        {
                            m_oAgentServiceController.Start();
                            m_oAgentServiceController.WaitForStatus(ServiceControllerStatus.Running);
                        }
                    }
                }



            }
            catch (Exception e)
            {
                string szMessage = string.Format("Exception Happened when try to RollBack ,System Error {0},System Description {1} ",
                       Marshal.GetLastWin32Error(), e.Message);
                SimpleLoger.WriteToLog(szMessage);
            }
            SimpleLoger.WriteToLog("Finish RollBack");
        }

        #endregion
    }
}

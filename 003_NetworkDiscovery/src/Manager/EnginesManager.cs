/*
 * Runs one discovery session. The constructor folds a pending settings file into the application's
 * config and optionally starts the native logger. It then builds a shared network mapping and ping
 * manager, creates each engine whose appSettings switch is on, and hands the mapping to a
 * named-pipe server. DoWork starts the mapping and the created engines, blocks in the pipe server,
 * then shuts everything down under a five-second timer that kills the process if shutdown hangs.
 * Engines left null by their switch are skipped at every later step.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net.NetworkInformation;

using System.IO.Pipes;
using System.Threading;
using System.Security.Principal;
using System.Configuration;
using System.Collections.Generic;

using NetworkDiscovery.SmartList;
using System.Diagnostics;

using NetworkDiscovery.DiscoveryEngine.ARPEngine;
using NetworkDiscovery.DiscoveryEngine.NetServerEnum;
using NetworkDiscovery.DiscoveryEngine.Sinffer;
using NetworkDiscovery.UnmanagedInterface;

using System.Xml.Serialization;
using System.Xml;

namespace NetworkDiscovery.Manager
{
    /// <summary>
    /// Owns the shared mapping, the ping manager, the pipe server and every engine for one session.
    /// </summary>
    class EnginesManager
    {
        /// <summary>
        /// Each engine field stays null when its appSettings switch is off, and is set back to null
        /// once DeactivateEngines has stopped it.
        /// </summary>
        protected NetworkDiscovery.DiscoveryEngine.ActiveDirectory.ActiveDirectoryEngine m_oActiveDirectoryEngine;
        protected NetworkDiscovery.DiscoveryEngine.IPRange.IPRangeEngines m_oIPRangeEngines;
        protected NetworkDiscovery.DiscoveryEngine.NetServerEnum.NetServerEnumEngine m_oNetServerEnumEngine;
        protected NetworkDiscovery.DiscoveryEngine.NetEnumResource.NetEnumResource m_oNetEnumResource;
        protected NetworkDiscovery.DiscoveryEngine.Sinffer.SinfferUnManageEngine m_oSinfferEngine;
        protected NetworkDiscovery.DiscoveryEngine.ARPEngine.ARPEngine m_oARPEngine;

        /// <summary>
        /// Shared by every engine and the pipe server. Engines receive it in their constructors, so
        /// it must exist before BuildEngines runs.
        /// </summary>
        protected NetworkDiscovery.SmartList.NetWorkMapping m_oNetWorkMapping;
        protected NamePipeServer m_oNamePipeServer;
        /// <summary>
        /// Set in ActivationEngines right after the mapping starts, then copied to the pipe server
        /// in DoWork.
        /// </summary>
        protected DateTime m_oStartWoringTime;
        protected NetworkDiscovery.DiscoveryEngine.IPRange.AppDomainPingManager m_oAppDomainPingManager;

        /// <summary>
        /// Watchdog that exists only around DeactivateEngines in DoWork. It fires ForceExit once
        /// after 5000 ms unless it is disposed first.
        /// </summary>
        protected System.Threading.Timer m_oCloseTimer;

        public EnginesManager()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::Constructor");
            // The merge must come before every AppSettings read below, so that values from the
            // pending file already apply to the logger and engine switches.
            MergeConfingFile();
            // Only "1" or any casing of "true" turns the logger on. A missing, empty or other
            // value such as "yes" leaves it off.
            bool bLoggerEnable = false;
            string szLoggerEnableValue = ConfigurationManager.AppSettings["LoggerEnable"];
            if (szLoggerEnableValue == null || szLoggerEnableValue.Length == 0)
            {
                bLoggerEnable = false;
            }
            else if (szLoggerEnableValue == "1" || szLoggerEnableValue.ToLower() == "true")
            {
                bLoggerEnable = true;
            }
            else
            {
                bLoggerEnable = false;
            }

            if (bLoggerEnable)
            {
                NetworkDiscovery.UnmanagedInterface.Log4cplus.InitLogger();
            }
            // The mapping, the ping manager and the event hookups must exist before BuildEngines,
            // which passes them into the engines. The pipe server is built last and gets the same
            // two objects.
            m_oNetWorkMapping = new NetworkDiscovery.SmartList.NetWorkMapping();
            m_oAppDomainPingManager = new NetworkDiscovery.DiscoveryEngine.IPRange.AppDomainPingManager();
            m_oNetWorkMapping.DomainPingManager = m_oAppDomainPingManager;
             // OnDomainListChange forwards to m_oNamePipeServer, which is assigned further down.
             // The mapping must therefore not raise this event before the constructor finishes.
             m_oNetWorkMapping.OnDomainListChange += new NetworkDiscovery.SmartList.NetWorkMapping.DomainListChangeDelegate(this.OnDomainListChange);
            m_oNetWorkMapping.OnInvokeActiveDirectory += new NetworkDiscovery.SmartList.NetWorkMapping.InvokeActiveDirectory(InvokeActiveDirectory);
            BuildEngines();
            m_oNamePipeServer = new NamePipeServer(m_oNetWorkMapping, m_oAppDomainPingManager);
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::Constructor");
        }

        /// <summary>
        /// Passes a directory request from the mapping to the directory engine's thread entry. When
        /// that engine is switched off, the request is ignored.
        /// </summary>
        void InvokeActiveDirectory(getNds a_oXSDNdsRequest, List<ComputerInfo> a_oComputerNameList, Dictionary<string, string> a_oIgnorDictionaryList)
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::InvokeActiveDirectory");
            if (m_oActiveDirectoryEngine != null)
            {
                m_oActiveDirectoryEngine.InvokeActiveDirectoryThread(a_oXSDNdsRequest, a_oComputerNameList, a_oIgnorDictionaryList);
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::InvokeActiveDirectory");
        }

        /// <summary>
        /// Returns whatever the pipe server reports for the new domain list. It relies on the pipe
        /// server already having been built.
        /// </summary>
        bool OnDomainListChange(getNdsResp a_oGetDomainsResp)
        {
            return m_oNamePipeServer.DomainListChange(a_oGetDomainsResp);
        }

        void MergeConfingFile()
        {
            // The pending file sits beside the running assembly. When it is absent, the method
            // returns and the current configuration is used unchanged.
            string szConfingFile = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "tmp_NetworkDiscovery.exe.config");
            XmlDocument oXmlDocument = null;
            XmlNodeList oXmlNodeList = null;
            System.Configuration.Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (!File.Exists(szConfingFile))
            {
                return;
            }

            // Any exception stops the merge without logging. Edits made before the failure are
            // then not saved, and the pending file stays in place to be read again on the next
            // construction.
            try
            {
                oXmlDocument = new System.Xml.XmlDocument();
                oXmlDocument.Load(szConfingFile);
                oXmlNodeList = oXmlDocument.SelectNodes("/configuration/appSettings/add");
                if (oXmlNodeList == null)
                {
                    return;
                }
                // Only keys already defined in the exe config are overwritten. Entries with a
                // missing or empty key or value, and keys not already present, are skipped, so no
                // new settings are ever added. For example, an entry with key LoggerEnable and
                // value 1 replaces the existing LoggerEnable value.
                foreach (XmlNode oXmlNode in oXmlNodeList)
                {
                    if (oXmlNode.Attributes["key"] == null)
                    {
                        continue;
                    }
                    string szKey = oXmlNode.Attributes["key"].Value;
                    if (szKey == null || szKey.Length == 0)
                    {
                        continue;
                    }
                    if (oXmlNode.Attributes["value"] == null)
                    {
                        continue;
                    }
                    string szNewValue = oXmlNode.Attributes["value"].Value;
                    if (szNewValue == null || szNewValue.Length == 0)
                    {
                        continue;
                    }

                    if (configuration.AppSettings.Settings[szKey] == null)
                    {
                        continue;
                    }

                    string szOldValue = configuration.AppSettings.Settings[szKey].Value;
                    if (szOldValue == null)
                    {                        
                        continue;
                    }
                    configuration.AppSettings.Settings[szKey].Value = szNewValue;
                }
               
                // Saving and then refreshing the section makes the new values visible to later
                // ConfigurationManager.AppSettings reads in this process. The pending file is
                // deleted only after both steps succeed.
                configuration.Save();
                ConfigurationManager.RefreshSection("appSettings");
                File.Delete(szConfingFile);
            }
            catch (Exception)
            {
            }

        }

        protected bool IsSRunInFenbeRexNetWork(bool bUseNetEmumServer)
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::IsSRunInFenbeRexNetWork");
            // The result is true only when the marker file exists and
            // IGNORE_SILENT_DISCOVERY_FALGE is not exactly "1". For example, the value "true" does
            // not override the marker.
            bool bRetValue = false;
            if (ConfigurationManager.AppSettings["IGNORE_SILENT_DISCOVERY_FALGE"] == "1")
            {
                bRetValue = false;
            }
            else
            {
                bRetValue = File.Exists(@"c:\windows\SilentDiscovery.txt");
            }
            if (bRetValue)
            {
                NetworkDiscovery.UnmanagedInterface.Log4cplus.ERROR_LogMessage("Running in FenbeRex NetWork");              
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::IsSRunInFenbeRexNetWork");
            return bRetValue;
        }

        protected void BuildEngines()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::BuildEngines");
            // Computed once and used twice: it is passed to the sniffer engine, and it keeps the
            // IP-range engine from being created at all.
            bool IsSilentDiscoveryDevice = IsSRunInFenbeRexNetWork(false);

            // Each engine is created only when its key passes IsNeedEnableEngines. Only the
            // NetServerEnum engine is wired to OnSuccessOperation.
            if (IsNeedEnableEngines("NetServerEnumEngineEnable"))
            {
                this.m_oNetServerEnumEngine = new NetworkDiscovery.DiscoveryEngine.NetServerEnum.NetServerEnumEngine(m_oNetWorkMapping);
                this.m_oNetServerEnumEngine.OnSuccessOperation += new NetworkDiscovery.DiscoveryEngine.INetWorkSanner.SuccessOperation(OnSuccessOperation);
            }

            if (IsNeedEnableEngines("NetEnumResourceEnable"))
            {
                this.m_oNetEnumResource = new NetworkDiscovery.DiscoveryEngine.NetEnumResource.NetEnumResource(m_oNetWorkMapping);
            }

            if (IsNeedEnableEngines("SinfferEnumEngineEnable"))
            {
                this.m_oSinfferEngine = new NetworkDiscovery.DiscoveryEngine.Sinffer.SinfferUnManageEngine(m_oNetWorkMapping, IsSilentDiscoveryDevice);
            }

            if (IsNeedEnableEngines("IPRangeEngineEnable") && !IsSilentDiscoveryDevice)
            {
                this.m_oIPRangeEngines = new NetworkDiscovery.DiscoveryEngine.IPRange.IPRangeEngines(m_oNetWorkMapping);
                // The IP-range, directory and ARP engines also receive the shared ping manager,
                // which the mapping already holds.
                this.m_oIPRangeEngines.AppDomainManager = m_oAppDomainPingManager;
            }

            if (IsNeedEnableEngines("ActiveDirectoryEngineEnable"))
            {
                this.m_oActiveDirectoryEngine = new NetworkDiscovery.DiscoveryEngine.ActiveDirectory.ActiveDirectoryEngine(m_oNetWorkMapping);
                this.m_oActiveDirectoryEngine.AppDomainManager = m_oAppDomainPingManager;
            }

            if (IsNeedEnableEngines("ARPEngineEnable"))
            {
                m_oARPEngine = new NetworkDiscovery.DiscoveryEngine.ARPEngine.ARPEngine(m_oNetWorkMapping);
                m_oARPEngine.AppDomainManager = m_oAppDomainPingManager;
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::BuildEngines");
        }

        /// <summary>
        /// Uses the same rule as the logger switch: "1" or "TRUE" gives true, while "0", an empty
        /// value or a missing key gives false. An engine whose key is absent therefore stays off.
        /// </summary>
        protected bool IsNeedEnableEngines(string a_szEnginesKey)
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::IsNeedEnableEngines");
            string szEngineValue = null;
            bool bRetValue = false;
            szEngineValue = ConfigurationManager.AppSettings[a_szEnginesKey];

            if (szEngineValue == null || szEngineValue.Length == 0)
            {
                bRetValue = false;
            }
            else if (szEngineValue == "1" || szEngineValue.ToLower() == "true")
            {
                bRetValue = true;
            }
            else
            {
                bRetValue = false;
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::IsNeedEnableEngines");
            return bRetValue;
        }

        protected void ActivationEngines()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::ActivationEngines");
            // The mapping is started before any engine, so it is already running when the first
            // engine starts. The start time is recorded between the mapping and the engines.
            m_oNetWorkMapping.Start();
            m_oStartWoringTime = DateTime.Now;
            if (m_oActiveDirectoryEngine != null)
            {
                m_oActiveDirectoryEngine.Start();
            }

            if (m_oIPRangeEngines != null)
            {
                m_oIPRangeEngines.Start();
            }

            if (m_oNetServerEnumEngine != null)
            {
                m_oNetServerEnumEngine.Start();
            }

            if (m_oSinfferEngine != null)
            {
                m_oSinfferEngine.Start();
            }

            if (m_oARPEngine != null)
            {
                m_oARPEngine.Start();
            }

            if (m_oNetEnumResource != null)
            {
                m_oNetEnumResource.Start();
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::ActivationEngines");
        }

        protected void DeactivateEngines()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::DeactivateEngines");
            // Shutdown runs in two passes. Every component gets PreparationToStop first, so each
            // has been asked to wind down before any Stop call begins. Then each is stopped in the
            // same order and its field is cleared.
            try
            {
                if (m_oNetWorkMapping != null)
                {
                    m_oNetWorkMapping.PreparationToStop();                    
                }
              
                if (m_oActiveDirectoryEngine != null)
                {
                    m_oActiveDirectoryEngine.PreparationToStop();
                }

                if (m_oIPRangeEngines != null)
                {
                    m_oIPRangeEngines.PreparationToStop();
                }

                if (m_oNetServerEnumEngine != null)
                {
                    m_oNetServerEnumEngine.PreparationToStop();
                }

                if (m_oSinfferEngine != null)
                {
                    m_oSinfferEngine.PreparationToStop();
                }

                if (m_oARPEngine != null)
                {
                    m_oARPEngine.PreparationToStop();
                }

                if (m_oNetEnumResource != null)
                {
                    m_oNetEnumResource.PreparationToStop();
                }

                if (m_oNetWorkMapping != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before NetWorkMapping Stop");
                    m_oNetWorkMapping.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After NetWorkMapping Stop");
                    // Clearing each field after Stop means a later call finds nothing left to stop
                    // for that component.
                    m_oNetWorkMapping = null;
                }

                if (m_oActiveDirectoryEngine != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before ActiveDirectory Stop");
                    m_oActiveDirectoryEngine.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After ActiveDirectory Stop");
                    m_oActiveDirectoryEngine = null;
                }

                if (m_oIPRangeEngines != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before IPRange Stop");
                    m_oIPRangeEngines.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After IPRange Stop");
                    m_oIPRangeEngines = null;
                }

                if (m_oNetServerEnumEngine != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before NetServerEnum Stop");
                    m_oNetServerEnumEngine.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After NetServerEnum Stop");
                    m_oNetServerEnumEngine = null;
                }

                if (m_oSinfferEngine != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before SinfferEngine Stop");
                    m_oSinfferEngine.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After SinfferEngine Stop");
                    m_oSinfferEngine = null;
                }

                if (m_oARPEngine != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before ARP Stop");
                    m_oARPEngine.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After ARP Stop");
                    m_oARPEngine = null;
                }

                if (m_oNetEnumResource != null)
                {
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Before NetEnumResource Stop");
                    m_oNetEnumResource.Stop();
                    NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("After NetEnumResource Stop");
                    m_oNetEnumResource = null;
                }
            }
            catch (Exception ex)
            {
                NetworkDiscovery.UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("Error Happened in DeactivateEngines System Description {0}", ex.Message));
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::DeactivateEngines");
        }

        protected void OnSuccessOperation()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::DeactivateEngines");
            // Runs when the NetServerEnum engine reports success. It sets the pipe server's
            // success flag and switches every created engine to its normal span time.
            m_oNamePipeServer.EnumServerSuccess = true;
            if (m_oActiveDirectoryEngine != null)
            {
                m_oActiveDirectoryEngine.SetNormalSpanTime();                
            }

            if (m_oIPRangeEngines != null)
            {
                m_oIPRangeEngines.SetNormalSpanTime();
            }

            if (m_oNetServerEnumEngine != null)
            {
                m_oNetServerEnumEngine.SetNormalSpanTime();
            }

            if (m_oSinfferEngine != null)
            {
                m_oSinfferEngine.SetNormalSpanTime();
            }

            if (m_oARPEngine != null)
            {
                m_oARPEngine.SetNormalSpanTime();
            }

            if (m_oNetEnumResource != null)
            {
                m_oNetEnumResource.SetNormalSpanTime();
            }
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Exit EnginesManager::DeactivateEngines");
        }

        public void DoWork()
        {
            NetworkDiscovery.UnmanagedInterface.Log4cplus.DEBUG_LogMessage("Enter EnginesManager::DoWork");
            NetworkDiscovery.UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("NetworkDiscovery Start"));
            ActivationEngines();
            // Copied only after ActivationEngines, because that is where the start time is set.
            m_oNamePipeServer.StartWoringTime = m_oStartWoringTime;
            // Blocks until the pipe server's wait returns. Everything after this call is the
            // shutdown path.
            m_oNamePipeServer.WaitForCient();
            // A period of 0 makes the timer fire at most once, 5 s after this line. If
            // DeactivateEngines finishes first, the Dispose below cancels it.
            m_oCloseTimer = new Timer(new TimerCallback(ForceExit), null, 5000, 0);
            NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Start to DeactivateEngines");
            DeactivateEngines();
            NetworkDiscovery.UnmanagedInterface.Log4cplus.INFO_LogMessage("Finish to DeactivateEngines");
            m_oCloseTimer.Dispose();
            NetworkDiscovery.UnmanagedInterface.Log4cplus.ERROR_LogMessage(string.Format("NetworkDiscovery End"));

        }

        protected void ForceExit(object obj)
        {
            // Runs on a thread-pool timer thread when shutdown has not finished within 5 s, and
            // ends the process by killing the current process.
            NetworkDiscovery.UnmanagedInterface.Log4cplus.ERROR_LogMessage("DeactivateEngines Has Timeout: Force shutdown");
            Process.GetCurrentProcess().Close();
            Process.GetCurrentProcess().Dispose();
            Process.GetCurrentProcess().Kill();
        }
    }
}

using System;
using System.Net;
using System.Text;
using NetworkDiscovery.UnmanagedInterface;

namespace NetworkDiscovery.SmartList
{
    /// <summary>
    /// Asks a host over SMB for its domain and OS name, through the native SMB engine.
    /// </summary>
    internal class SMBManager
    {
        protected SMBInterface m_oSMBInterface;

        public SMBManager()
        {
            m_oSMBInterface = new SMBInterface();
        }

        /// <summary>
        /// Returns the host's domain, or null when nothing answers; on an answer the OS name is
        /// set and a Windows OS name marks the host as Windows.
        /// </summary>
        public string GetDomainFromSMB(IPAddress a_oIPAddress, string a_szName, ref bool a_bIsWindows, ref string a_szOSName)
        {
            Log4cplus.DEBUG_LogMessage("Enter SMBManager::GetDomainFromSMB");
            StringBuilder l_oOSName = new StringBuilder();
            string l_szDomain = null;
            lock (m_oSMBInterface)
            {
                l_szDomain = m_oSMBInterface.GetDomainName(Encoding.ASCII.GetBytes(a_oIPAddress.ToString() + "\0"),
                    Encoding.ASCII.GetBytes((a_szName ?? string.Empty) + "\0"), l_oOSName);
            }
            if (l_szDomain != null)
            {
                a_szOSName = l_oOSName.ToString();
                a_bIsWindows = a_szOSName.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            Log4cplus.DEBUG_LogMessage("Exit SMBManager::GetDomainFromSMB");
            return l_szDomain;
        }
    }
}

/*
 * Holds one set of agent connection settings and serializes them as a Redirection element. The
 * same type carries both the values read from the registry and the new server's values. Setting
 * URL derives the message, entry and submit addresses from that base; a later assignment to
 * MsgURL, ServerURL or SubmitURL replaces the derived value.
 */
using System.Xml.Serialization;

namespace Fenberex.FenberexRedirectionAgent
{
    [XmlRoot("Redirection")]
    public class RedirectionSchema
    {
        public RedirectionSchema()
        {
            m_Account = null;
            m_URL = null;
            m_ProxyServer = null;
            m_Serial = null;
            m_MsgURL = null;
            m_ServerURL = null;
            m_SubmitURL = null;
            m_ProxyPort = 0;
        }
        protected string m_Account;
        [XmlElement("Account")]
        public string Account
        {
            get
            {
                return m_Account;
            }
            set
            {
                m_Account = value;
            }
        }
        protected string m_URL;

        [XmlElement("URL")]
        public string URL
        {
            get
            {
                return m_URL;
            }
            set
            {
                m_URL = value;
                m_MsgURL = string.Format("{0}/agentmsg", m_URL);
                m_ServerURL = string.Format("{0}/agententry", m_URL);
                m_SubmitURL = string.Format("{0}/Login.jsp", m_URL);

            }
        }
        protected string m_MsgURL;
        [XmlElement("MsgURL")]
        public string MsgURL
        {
            get
            {
                return m_MsgURL;
            }
            set
            {
                m_MsgURL = value;
            }
        }

        protected string m_ServerURL;
        [XmlElement("ServerURL")]
        public string ServerURL
        {
            get
            {
                return m_ServerURL;
            }
            set
            {
                m_ServerURL = value;
            }
        }

        protected string m_SubmitURL;
        [XmlElement("SubmitURL")]
        public string SubmitURL
        {
            get
            {
                return m_SubmitURL;
            }
            set
            {
                m_SubmitURL = value;
            }
        }
        protected string m_ProxyServer;
        [XmlElement("ProxyServer")]
        public string ProxyServer
        {
            get
            {
                return m_ProxyServer;
            }
            set
            {
                m_ProxyServer = value;
            }
        }
        protected string m_Serial;
        [XmlElement("Serial")]
        public string Serial
        {
            get
            {
                return m_Serial;
            }
            set
            {
                m_Serial = value;
            }
        }
        /// <summary>
        /// Written to the registry as a DWORD; ParseServerCommand leaves it 0 when no port was
        /// given.
        /// </summary>
        protected int m_ProxyPort;
        [XmlElement("ProxyPort")]
        public int ProxyPort
        {
            get
            {
                return m_ProxyPort;
            }
            set
            {
                m_ProxyPort = value;
            }
        }
    }
}

using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using NetworkDiscovery.DiscoveryEngine.IPRange;
using NetworkDiscovery.Manager;
using NetworkDiscovery.SmartList;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each pipe command through NamePipeRequest's Run and DoWork, joined to a NamePipeServer as the
    /// program joins them. In place of a pipe, the request gets the handle of a temp file that holds
    /// the request XML; the reply is read back from the same file. The map comes from a backup file.
    /// The 10.203.0.0/24 addresses answer pings inside the tests' network namespace.
    /// </summary>
    public class PipeCommandTests
    {
        const string Backup =
            "<ComputersList>" +
            "<CORP TotalComputers=\"3\">" +
            "<Computer IP=\"10.203.0.5\" Name=\"win1.corp.local\" ComputerPlatform=\"eWindows\" OSName=\"Windows 10\" />" +
            "<Computer IP=\"10.203.0.6\" Name=\"lnx1\" ComputerPlatform=\"eUnknownPlatformOS\" OSName=\"Linux\" />" +
            "<Computer IP=\"10.203.0.7\" Name=\"win2\" ComputerPlatform=\"eWindows\" OSName=\"Windows 11\" />" +
            "</CORP>" +
            "<corp TotalComputers=\"1\"><Computer IP=\"10.203.0.8\" Name=\"win3\" ComputerPlatform=\"eWindows\" OSName=\"\" /></corp>" +
            "<LAB TotalComputers=\"1\"><Computer IP=\"10.203.0.2\" Name=\"lab1\" ComputerPlatform=\"eUnknownPlatformOS\" OSName=\"\" /></LAB>" +
            "</ComputersList>";

        [DllImport("libc")]
        static extern int readlink(string path, byte[] buffer, int size);

        readonly NetWorkMapping m_oMapping;
        readonly NamePipeServer m_oServer;
        readonly NamePipeRequest m_oRequest;

        public PipeCommandTests()
        {
            m_oMapping = MappingFromBackup(Backup);
            m_oServer = new NamePipeServer(m_oMapping, new AppDomainPingManager());
            m_oRequest = (NamePipeRequest)typeof(NamePipeServer).GetField("m_oNamePipeRequest", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oServer);
            m_oRequest.Start();
        }

        internal static NetWorkMapping MappingFromBackup(string a_szBackup)
        {
            UseBackup(a_szBackup);
            return new NetWorkMapping();
        }

        /// <summary>Points the next NetWorkMapping at a new config folder that holds the given backup, if any.</summary>
        internal static void UseBackup(string a_szBackup)
        {
            string szConfig = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(szConfig, "NetworkDiscovery"));
            if (a_szBackup != null)
            {
                File.WriteAllText(Path.Combine(szConfig, "NetworkDiscovery", "ComputersList.xml"), a_szBackup);
            }
            // Mono takes ApplicationData, where the backup lives, from XDG_CONFIG_HOME.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", szConfig);
        }

        internal class Connection
        {
            public string Path;
            public int RequestLength;

            public IntPtr Handle;

            /// <summary>Whether the server has closed its handle, which then no longer names the file.</summary>
            public bool IsClosed
            {
                get
                {
                    byte[] target = new byte[4096];
                    int length = readlink("/proc/self/fd/" + Handle, target, target.Length);
                    return length < 0 || Encoding.UTF8.GetString(target, 0, length) != Path;
                }
            }

            /// <summary>What the server wrote after the request, or null.</summary>
            public getNdsResp Reply
            {
                get { return ReplyAt(RequestLength); }
            }

            /// <summary>What the server wrote from the given place of the file on, or null.</summary>
            public getNdsResp ReplyAt(int a_iOffset)
            {
                byte[] data = File.ReadAllBytes(Path);
                string text = Encoding.UTF8.GetString(data, a_iOffset, data.Length - a_iOffset);
                if (text.Length == 0)
                {
                    return null;
                }
                // The reply is the XML alone, with nothing after it.
                Assert.DoesNotContain('\0', text);
                return (getNdsResp)new XmlSerializer(typeof(getNdsResp)).Deserialize(new StringReader(text));
            }
        }

        Connection Connect(string a_szRequest)
        {
            return Connect(m_oRequest, a_szRequest);
        }

        /// <summary>Hands the server a handle on a file that holds the request; one that only reads fails every write, as to a client already gone.</summary>
        internal static Connection Connect(NamePipeRequest a_oRequest, string a_szRequest, FileAccess a_eAccess = FileAccess.ReadWrite)
        {
            Connection oConnection = new Connection { Path = System.IO.Path.GetTempFileName() };
            File.WriteAllText(oConnection.Path, a_szRequest);
            oConnection.RequestLength = Encoding.UTF8.GetByteCount(a_szRequest);
            FileStream oStream = new FileStream(oConnection.Path, FileMode.Open, a_eAccess, FileShare.ReadWrite);
            // The server closes the handle itself, so this stream must never close it again.
            oConnection.Handle = oStream.SafeFileHandle.DangerousGetHandle();
            oStream.SafeFileHandle.SetHandleAsInvalid();
            a_oRequest.EnqueuePipe(oConnection.Handle);
            return oConnection;
        }

        internal static void WaitFor(Func<bool> a_oCondition)
        {
            for (int i = 0; i < 300 && !a_oCondition(); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(a_oCondition());
        }

        /// <summary>Sends one request and waits until the server has hung up.</summary>
        getNdsResp Send(string a_szRequest)
        {
            return Send(m_oRequest, a_szRequest);
        }

        internal static getNdsResp Send(NamePipeRequest a_oRequest, string a_szRequest)
        {
            Connection oConnection = Connect(a_oRequest, a_szRequest);
            WaitFor(() => oConnection.IsClosed);
            return oConnection.Reply;
        }

        internal static string Request(string a_szCommand, string a_szBody = "")
        {
            return "<getNds xmlns=\"http://telvero.com/server/conf/getNds\"><command>" + a_szCommand + "</command>" + a_szBody + "</getNds>";
        }

        [Fact]
        public void GetDomainsRegistersTheClientWithEachDomainOnceAndUnregisterStopsTheServer()
        {
            Connection oRegistered = Connect(Request("GetDomains", "<discoveryServiceName>agent1</discoveryServiceName>"));
            WaitFor(() => oRegistered.Reply != null);

            // Domains that differ only in case are one domain, under the first spelling seen.
            Assert.Equal(new[] { "CORP", "LAB" }, oRegistered.Reply.ndsRespList.OrderBy(s => s));
            // The registered client keeps its pipe for the updates to come.
            Thread.Sleep(300);
            Assert.False(oRegistered.IsClosed);
            // A second client under the same name is refused and hung up on.
            Assert.Null(Send(Request("GetDomains", "<discoveryServiceName>agent1</discoveryServiceName>")));

            // A change of the domains reaches the registered client as one whole reply.
            int iUpdateAt = (int)new FileInfo(oRegistered.Path).Length;
            Assert.True(m_oServer.DomainListChange(new getNdsResp { ndsRespList = new[] { "NEW" } }));
            Assert.Equal(new[] { "NEW" }, oRegistered.ReplyAt(iUpdateAt).ndsRespList);

            Assert.Null(Send(Request("unregister", "<discoveryServiceName>agent1</discoveryServiceName>")));
            Assert.True(oRegistered.IsClosed);
            Thread oWorker = (Thread)typeof(NamePipeRequest).GetField("m_oWoringThread", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(m_oRequest);
            WaitFor(() => !oWorker.IsAlive);
        }

        [Fact]
        public void GetXmlReturnsTheMapThatReloadsAsTheSameBackup()
        {
            string szXml = Send(Request("GetXml")).ndsRespList.Single();

            XmlDocument oDocument = new XmlDocument();
            oDocument.LoadXml(szXml);
            XmlElement oWin1 = (XmlElement)oDocument.SelectSingleNode("/ComputersList/CORP/Computer[@IP='10.203.0.5']");
            Assert.Equal("win1.corp.local", oWin1.GetAttribute("Name"));
            Assert.Equal("eWindows", oWin1.GetAttribute("ComputerPlatform"));
            Assert.Equal("Windows 10", oWin1.GetAttribute("OSName"));
            Assert.Equal("3", oDocument.SelectSingleNode("/ComputersList/CORP/@TotalComputers").Value);

            Assert.Equal(szXml, MappingFromBackup(szXml).GetAllComputersAsXML().ndsRespList.Single());
        }

        [Fact]
        public void GetHostsByDomainReturnsTheOnlineHostsOfTheDomainThatPassTheFilterAndIgnoreList()
        {
            getNdsResp oReply = Send(Request("GetHostsByDomain",
                "<GetHostsByDomain><domainName>corp</domainName><ignoreHostsList>win2</ignoreHostsList><listType>1</listType></GetHostsByDomain>"));

            // lnx1 is no Windows host, win2 is ignored, win3 and lab1 stand in other domains.
            Assert.Equal(new[] { "WIN1" }, oReply.ndsRespList);
        }

        [Fact]
        public void GetHostsByIpPingsTheRangeLessIgnoredAddressesAndKnownHostsOfAnotherPlatform()
        {
            getNdsResp oReply = Send(Request("GetHostsByIp",
                "<GetHostsByIp><startIp>10.203.0.1</startIp><endIp>10.203.0.6</endIp><ignoreIpList>10.203.0.3</ignoreIpList><listType>1</listType></GetHostsByIp>"));

            // .2 and .6 are known hosts that are not Windows; .3 is ignored; the rest answer the ping.
            Assert.Equal(new[] { "10.203.0.1", "10.203.0.4", "10.203.0.5" }, oReply.ndsRespList);
        }

        [Fact]
        public void ClosePipeAndARequestThatIsNoXmlOrHasNoCommandHangUpWithoutReply()
        {
            Assert.Null(Send("<getNds xmlns=\"http://telvero.com/server/conf/getNds\"></getNds>"));
            Assert.Null(Send(Request("ClosePipe")));
            Assert.Null(Send("this is no request"));
        }

        [Fact]
        public void AClientThatCannotTakeItsReplyIsHungUpOnAndTheNextIsServed()
        {
            Connection oGone = Connect(m_oRequest, Request("GetXml"), FileAccess.Read);
            WaitFor(() => oGone.IsClosed);

            Assert.Single(Send(Request("GetXml")).ndsRespList);
        }

        [Theory]
        [InlineData("10.203.0.1", true)]
        [InlineData("0.1.2.3", false)]
        [InlineData("127.0.0.1", false)]
        [InlineData("240.0.0.1", false)]
        [InlineData("169.254.1.1", false)]
        public void OnlyUsableAddressesAreValid(string a_szAddress, bool a_bValid)
        {
            Assert.Equal(a_bValid, m_oMapping.IsValidIPAddress(System.Net.IPAddress.Parse(a_szAddress).GetAddressBytes()));
        }
    }
}

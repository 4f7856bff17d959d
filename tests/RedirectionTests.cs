using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Fenberex.FenberexRedirectionAgent;
using Microsoft.Win32;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The redirect as Program runs it, on Mono's registry in a temp folder, the service manager
    /// stand-in with its services in a temp folder, and a login server of the test's own on loopback.
    /// </summary>
    public class RedirectionTests : IDisposable
    {
        /// <summary>
        /// The shared registry keeps the last test's values, but the constructor rewrites every
        /// value, so each test starts from these.
        /// </summary>
        const string AgentKey = @"SOFTWARE\Telvero\Agent";
        const string OldUrl = "http://127.0.0.1:9/old";

        // Mono reads the registry's folder once per process, so all these tests share one.
        static readonly string RegistryFolder = CreateFolder("MONO_REGISTRY_PATH");

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own services folder,
        /// and the variable is pointed at it.
        /// </summary>
        readonly string m_szServices = CreateFolder("SERVICE_STATE_DIR");
        readonly HttpListener m_oServer = new HttpListener();
        readonly string m_szServerUrl;
        string m_szLoginQuery;

        static string CreateFolder(string a_szVariable)
        {
            string szFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(szFolder);
            // The variable is set before any redirect runs, so the code reading it sees this
            // folder.
            Environment.SetEnvironmentVariable(a_szVariable, szFolder);
            return szFolder;
        }

        /// <summary>An installed agent of account acct1 with both services running.</summary>
        public RedirectionTests()
        {
            // These values are the old server's settings, which the failure tests expect to find
            // unchanged.
            using (RegistryKey oKey = Registry.LocalMachine.CreateSubKey(AgentKey))
            {
                oKey.SetValue("Account", "acct1");
                oKey.SetValue("Serial", "ser1");
                oKey.SetValue("ProxyServer", "");
                oKey.SetValue("ProxyPort", 0, RegistryValueKind.DWord);
                oKey.SetValue("MsgURL", OldUrl + "/agentmsg");
                oKey.SetValue("SubmitURL", OldUrl + "/Login.jsp");
                oKey.SetValue("ServerURL", OldUrl + "/agententry");
                oKey.SetValue("MachineID", "machine1");
            }
            // Each file is one service, and its text is that service's state.
            File.WriteAllText(Path.Combine(m_szServices, "sysaidagent"), "Running");
            File.WriteAllText(Path.Combine(m_szServices, "sysaidrcc remote"), "Running");

            // Binding port 0 picks a free port. It is released so the HttpListener can take it.
            TcpListener oFreePort = new TcpListener(IPAddress.Loopback, 0);
            oFreePort.Start();
            m_szServerUrl = "http://127.0.0.1:" + ((IPEndPoint)oFreePort.LocalEndpoint).Port;
            oFreePort.Stop();
            m_oServer.Prefixes.Add(m_szServerUrl + "/");
            m_oServer.Start();
        }

        public void Dispose()
        {
            m_oServer.Close();
        }

        /// <summary>The login server answers the next login check with this text.</summary>
        void Answer(string a_szReply)
        {
            // Only one request is answered. If no login check arrives, m_szLoginQuery stays null.
            m_oServer.BeginGetContext(oResult =>
            {
                HttpListenerContext oContext = m_oServer.EndGetContext(oResult);
                m_szLoginQuery = oContext.Request.Url.PathAndQuery;
                byte[] reply = Encoding.UTF8.GetBytes(a_szReply);
                oContext.Response.OutputStream.Write(reply, 0, reply.Length);
                oContext.Response.Close();
            }, null);
        }

        static string Command(string a_szParams)
        {
            // The leading "getRedirect,getRedirect" is the marker that one parse case strips.
            return "getRedirect,getRedirect<getAgentRedirect xmlns=syspar1http://telvero.com/server/conf/getAgentRedirectsyspar1>" +
                "<command>redirect</command><AgentRedirectParams>" + a_szParams + "</AgentRedirectParams></getAgentRedirect>";
        }

        string NewServer(string a_szProxy = "")
        {
            // The new server is this test's listener, so the login check lands in Answer.
            return "<serverUrl>" + m_szServerUrl + "/srv</serverUrl><serverSerial>ser2</serverSerial><accountId>acct2</accountId>" + a_szProxy;
        }

        static object Setting(string a_szName)
        {
            using (RegistryKey oKey = Registry.LocalMachine.OpenSubKey(AgentKey))
            {
                return oKey.GetValue(a_szName);
            }
        }

        string AgentService
        {
            get { return File.ReadAllText(Path.Combine(m_szServices, "sysaidagent")); }
        }

        [Fact]
        public void RedirectWritesTheNewServerRestartsTheAgentAndEndsItsLeftoverProcesses()
        {
            // A copy of sleep runs as IliTask in the services folder. With 60 seconds to run, it
            // exits within the 5-second wait only if the redirect ends it.
            string szLeftover = Path.Combine(m_szServices, "IliTask");
            File.Copy("/bin/sleep", szLeftover);
            Process oLeftover = Process.Start(szLeftover, "60");
            // The reply is queued first because DoRedirection waits for the login check.
            Answer("OK");

            Assert.True(new RedirectionEngine().DoRedirection(Command(NewServer())));

            Assert.Equal("/srv/deploylogin?accountID=acct2&serial=ser2", m_szLoginQuery);
            Assert.Equal("acct2", Setting("Account"));
            Assert.Equal("ser2", Setting("Serial"));
            // Each URL is the new serverUrl plus a fixed suffix, e.g. m_szServerUrl + "/srv" +
            // "/agententry".
            Assert.Equal(m_szServerUrl + "/srv/agententry", Setting("ServerURL"));
            Assert.Equal(m_szServerUrl + "/srv/agentmsg", Setting("MsgURL"));
            Assert.Equal(m_szServerUrl + "/srv/Login.jsp", Setting("SubmitURL"));
            Assert.Equal("Running", AgentService);
            Assert.True(oLeftover.WaitForExit(5000));
        }

        [Fact]
        public void ARefusedLoginKeepsTheOldSettingsAndTheAgentRunning()
        {
            Answer("Refused");

            Assert.False(new RedirectionEngine().DoRedirection(Command(NewServer())));

            Assert.Equal("acct1", Setting("Account"));
            Assert.Equal(OldUrl + "/agententry", Setting("ServerURL"));
            Assert.Equal("Running", AgentService);
        }

        [Fact]
        public void AWriteThatFailsPartwayFailsTheRedirectAndRestoresTheOldSettings()
        {
            Answer("OK");

            // With no serial the write of the new settings stops partway, at the serial.
            Assert.False(new RedirectionEngine().DoRedirection(Command(NewServer().Replace("<serverSerial>ser2</serverSerial>", ""))));

            // Account is written before the serial, so both being old shows a rollback.
            Assert.Equal("acct1", Setting("Account"));
            Assert.Equal("ser1", Setting("Serial"));
        }

        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "<proxyUrl>proxy.local</proxyUrl>")]
        [InlineData(true, "<proxyUrl>proxy.local</proxyUrl><proxyPort>eighty</proxyPort>")]
        public void ACommandThatDoesNotParseChangesNothing(bool a_bWithMarker, string a_szProxy)
        {
            string szCommand = Command(NewServer(a_szProxy));
            if (!a_bWithMarker)
            {
                szCommand = szCommand.Replace("getRedirect,getRedirect", "");
            }

            Assert.False(new RedirectionEngine().DoRedirection(szCommand));

            // Null shows that parsing failed before any login check.
            Assert.Null(m_szLoginQuery);
            Assert.Equal("acct1", Setting("Account"));
            Assert.Equal("Running", AgentService);
        }
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using NetworkDiscovery.Manager;
using NetworkDiscovery.SmartList;
using Xunit;

namespace Tests
{
    /// <summary>
    /// GetHostsByDomain with credentials, served by the NamePipeRequest of an EnginesManager as the
    /// program builds it; the tests' App.config turns the Active Directory engine on. The domain
    /// controller of network.txt, CORPDC, is Debian's slapd on stubs/directory/slapd.conf, started on
    /// its address in the tests' network namespace and loaded from computers.ldif.
    /// </summary>
    public class ActiveDirectoryTests : IDisposable
    {
        const string Backup =
            "<ComputersList><CORP TotalComputers=\"1\">" +
            "<Computer IP=\"10.203.0.11\" Name=\"WIN1\" ComputerPlatform=\"eWindows\" OSName=\"Windows 10 Pro\" />" +
            "</CORP></ComputersList>";

        readonly string m_szDatabase;
        readonly Process m_oDirectory;
        readonly NetWorkMapping m_oMapping;
        readonly NamePipeRequest m_oRequest;

        static object Field(object a_oObject, string a_szName)
        {
            return a_oObject.GetType().GetField(a_szName, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a_oObject);
        }

        static Process Start(string a_szProgram, string a_szArguments, string a_szFolder)
        {
            return Process.Start(new ProcessStartInfo(a_szProgram, a_szArguments) { UseShellExecute = false, WorkingDirectory = a_szFolder });
        }

        public ActiveDirectoryTests()
        {
            string szFolder = AppDomain.CurrentDomain.BaseDirectory;
            string szConfig = Path.Combine(szFolder, "slapd.conf");
            m_szDatabase = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(m_szDatabase);
            using (Process oLoad = Start("slapadd", "-f " + szConfig + " -l " + Path.Combine(szFolder, "computers.ldif"), m_szDatabase))
            {
                oLoad.WaitForExit();
            }
            m_oDirectory = Start("slapd", "-d 0 -f " + szConfig + " -h ldap://10.203.0.10/", m_szDatabase);
            PipeCommandTests.WaitFor(() =>
            {
                try
                {
                    new TcpClient("10.203.0.10", 389).Close();
                    return true;
                }
                catch (SocketException)
                {
                    return false;
                }
            });

            Environment.SetEnvironmentVariable("NETWORK_STANDIN_FILE", Path.Combine(szFolder, "network.txt"));
            PipeCommandTests.UseBackup(Backup);
            EnginesManager oManager = new EnginesManager();
            m_oMapping = (NetWorkMapping)Field(oManager, "m_oNetWorkMapping");
            m_oRequest = (NamePipeRequest)Field(Field(oManager, "m_oNamePipeServer"), "m_oNamePipeRequest");
            m_oRequest.Start();
        }

        public void Dispose()
        {
            m_oDirectory.Kill();
            m_oDirectory.WaitForExit();
            Directory.Delete(m_szDatabase, true);
        }

        /// <summary>The request with the directory's root DN and the password as the program's client sends it, or as it is given.</summary>
        static string Request(string a_szPassword, bool a_bEncrypt = true)
        {
            string szPassword = a_szPassword;
            if (a_bEncrypt)
            {
                using (TripleDESCryptoServiceProvider oTripleDes = new TripleDESCryptoServiceProvider())
                {
                    oTripleDes.Key = Encoding.ASCII.GetBytes("REPLACE_WITH_24BYTE_KEY!");
                    oTripleDes.Mode = CipherMode.ECB;
                    oTripleDes.Padding = PaddingMode.PKCS7;
                    byte[] oPassword = Encoding.ASCII.GetBytes(a_szPassword);
                    szPassword = Convert.ToBase64String(oTripleDes.CreateEncryptor().TransformFinalBlock(oPassword, 0, oPassword.Length));
                }
            }
            return PipeCommandTests.Request("GetHostsByDomain",
                "<GetHostsByDomain><domainName>corp</domainName><ignoreHostsList>win7</ignoreHostsList><listType>1</listType>" +
                "<credentials><domain>corp</domain><user>cn=admin,dc=corp,dc=local</user><password>" + szPassword + "</password></credentials></GetHostsByDomain>");
        }

        [Fact]
        public void TheDirectorysComputersThatAnswerAndPassTheFilterJoinTheReplyAndTheMap()
        {
            getNdsResp oReply = PipeCommandTests.Send(m_oRequest, Request("secret"));

            // WIN1 is the map's own; WIN6 does not answer, WIN7 is ignored, LNX5 is no Windows host.
            Assert.Equal(new[] { "WIN1", "WIN5" }, oReply.ndsRespList.OrderBy(s => s));
            Assert.Equal(new[] { "LNX5", "WIN5" }, EngineTests.Handed(m_oMapping).Select(c => c.Name).OrderBy(s => s));
        }

        [Theory]
        [InlineData("wrong", true)]
        [InlineData("no Base64!", false)]
        public void AWrongPasswordIsRefusedAndTheReplyHoldsTheMapsOwnHosts(string a_szPassword, bool a_bEncrypt)
        {
            Stopwatch oWatch = Stopwatch.StartNew();
            getNdsResp oReply = PipeCommandTests.Send(m_oRequest, Request(a_szPassword, a_bEncrypt));

            // Refused at once, not after the engine's wait for its search (ten seconds) runs out.
            Assert.InRange(oWatch.ElapsedMilliseconds, 0, 5000);

            Assert.Equal(new[] { "WIN1" }, oReply.ndsRespList);
            Assert.Empty(EngineTests.Handed(m_oMapping));
        }
    }
}

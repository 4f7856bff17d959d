using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using NetworkDiscovery;
using NetworkDiscovery.DiscoveryEngine;
using NetworkDiscovery.DiscoveryEngine.ARPEngine;
using NetworkDiscovery.DiscoveryEngine.IPRange;
using NetworkDiscovery.DiscoveryEngine.NetEnumResource;
using NetworkDiscovery.DiscoveryEngine.NetServerEnum;
using NetworkDiscovery.DiscoveryEngine.Sinffer;
using NetworkDiscovery.SmartList;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each engine as EnginesManager builds it, on the stand-ins, in the tests' network namespace:
    /// what it hands to the mapping through NetWorkMapping.Enqueue. The stand-in network is the
    /// tests' own network.txt, whose names tests/hosts resolves.
    /// </summary>
    public class EngineTests : IDisposable
    {
        NetWorkMapping m_oMapping;
        INetWorkSanner m_oEngine;

        public EngineTests()
        {
            Environment.SetEnvironmentVariable("NETWORK_STANDIN_FILE", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "network.txt"));
            m_oMapping = PipeCommandTests.MappingFromBackup(null);
        }

        public void Dispose()
        {
            if (m_oEngine != null)
            {
                m_oEngine.PreparationToStop();
                m_oEngine.Stop();
            }
        }

        /// <summary>The computers handed to the mapping so far; its own thread is not started, so they wait in its queue.</summary>
        ComputerInfo[] Handed()
        {
            return Handed(m_oMapping);
        }

        internal static ComputerInfo[] Handed(NetWorkMapping a_oMapping)
        {
            Queue<ComputerInfo> oQueue = (Queue<ComputerInfo>)typeof(NetWorkMapping).GetField("m_oIncomingComputerQueue", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(a_oMapping);
            lock (oQueue)
            {
                return oQueue.ToArray();
            }
        }

        ComputerInfo[] WaitForHanded(params string[] a_szAddresses)
        {
            PipeCommandTests.WaitFor(() => a_szAddresses.All(a => Handed().Any(c => c.IP.ToString() == a)));
            return Handed();
        }

        static void Ip(string a_szArguments)
        {
            using (Process oProcess = Process.Start(new ProcessStartInfo("ip", a_szArguments) { UseShellExecute = false }))
            {
                oProcess.WaitForExit();
            }
        }

        [Fact]
        public void NetServerEnumHandsOnTheListedHostsOfEachDomainAndReportsSuccess()
        {
            NetServerEnumEngine oEngine = new NetServerEnumEngine(m_oMapping);
            bool bSucceeded = false;
            oEngine.OnSuccessOperation += () => bSucceeded = true;
            (m_oEngine = oEngine).Start();

            ComputerInfo[] oHanded = WaitForHanded("10.203.0.10", "10.203.0.11");

            Assert.True(bSucceeded);
            Assert.Equal(new[] { "CORPDC", "WIN1" }, oHanded.Select(c => c.Name));
            Assert.All(oHanded, c => Assert.Equal("CORP", c.Domain));
            Assert.All(oHanded, c => Assert.Equal(OSDFilterType.eWindows, c.PlatformID));
            Assert.All(oHanded, c => Assert.Equal("NetServerEnumEngine", c.EngineName));
            // Only the last host of the last domain asks the mapping to save.
            Assert.Equal(new[] { false, true }, oHanded.Select(c => c.SignalToSave));
        }

        [Fact]
        public void NetEnumResourceHandsOnTheMachinesOfEachDomainOfTheWindowsNetwork()
        {
            (m_oEngine = new NetEnumResource(m_oMapping)).Start();

            ComputerInfo[] oHanded = WaitForHanded("10.203.0.10", "10.203.0.11");

            Assert.Equal(new[] { "CORPDC", "WIN1" }, oHanded.Select(c => c.Name));
            Assert.All(oHanded, c => Assert.Equal("CORP", c.Domain));
        }

        [Fact]
        public void NetEnumResourceHandsOnAllMachinesOfADomainThatFillsMoreThanOneBuffer()
        {
            // Twelve machines, BIG100 to BIG111 of tests/hosts; one 16 KB buffer of the stand-in holds eleven.
            int[] oNumbers = Enumerable.Range(100, 12).ToArray();
            string[] szAddresses = oNumbers.Select(i => "10.203.0." + i).ToArray();
            string szNetwork = Path.GetTempFileName();
            File.WriteAllLines(szNetwork, oNumbers.Select(i => "BIG BIG" + i + " 10.203.0." + i + " Windows 10"));
            Environment.SetEnvironmentVariable("NETWORK_STANDIN_FILE", szNetwork);

            (m_oEngine = new NetEnumResource(m_oMapping)).Start();

            Assert.Equal(szAddresses, WaitForHanded(szAddresses).Select(c => c.IP.ToString()));
        }

        [Fact]
        public void ListingEnginesStartedAgainAfterStopListAgainAndThenWait()
        {
            NetServerEnumEngine oServerEnum = new NetServerEnumEngine(m_oMapping);
            NetEnumResource oEnumResource = new NetEnumResource(m_oMapping);
            foreach (INetWorkSanner oEngine in new INetWorkSanner[] { oServerEnum, oEnumResource, oServerEnum, oEnumResource })
            {
                int iHanded = Handed().Length;
                oEngine.Start();
                PipeCommandTests.WaitFor(() => Handed().Length >= iHanded + 2);
                oEngine.PreparationToStop();
                oEngine.Stop();
            }
            m_oEngine = oServerEnum;
            oServerEnum.Start();
            PipeCommandTests.WaitFor(() => Handed().Length >= 10);
            Thread.Sleep(1000);

            // One pass of CORPDC and WIN1 each start, and no more passes until the hour is up.
            Assert.Equal(10, Handed().Length);
        }

        [Fact]
        public void ArpHandsOnTheAnsweringNeighboursOfEachInterfaceSubnet()
        {
            Ip("link add nv0 type veth peer name nv1");
            Ip("addr add 10.203.0.1/24 dev nv0");
            Ip("link set nv0 up");
            Ip("link set nv1 up");
            Ip("neigh replace 10.203.0.7 lladdr 02:00:00:00:00:07 dev nv0 nud permanent");
            Ip("neigh replace 10.204.0.7 lladdr 02:00:00:00:00:08 dev nv0 nud permanent");
            // A /20 subnet, whose third byte the mask splits; its neighbour answers on this machine.
            Ip("addr add 10.205.16.1/20 dev nv0");
            Ip("neigh replace 10.205.17.7 lladdr 02:00:00:00:00:09 dev nv0 nud permanent");
            Ip("route add local 10.205.17.7 dev lo");
            ARPEngine oEngine = new ARPEngine(m_oMapping);
            oEngine.AppDomainManager = new AppDomainPingManager();
            (m_oEngine = oEngine).Start();

            ComputerInfo[] oHanded = WaitForHanded("10.203.0.7", "10.205.17.7");

            // 10.204.0.7 is no neighbour of the 10.203.0.0/24 or 10.205.16.0/20 interface.
            Assert.Equal(new[] { "10.203.0.7", "10.205.17.7" }, oHanded.Select(c => c.IP.ToString()).OrderBy(a => a));
        }

        [Fact]
        public void ArpStoppedWhileItWaitsForTheTableStopsAtOnce()
        {
            Ip("link add nv2 type veth peer name nv3");
            Ip("addr add 10.206.0.1/24 dev nv2");
            Ip("link set nv2 up");
            Ip("link set nv3 up");
            AppDomainPingManager oManager = new AppDomainPingManager();
            // Another engine holds the ARP table, so this one waits for it on the interface's subnet.
            oManager.ARPAcessControl(true);
            ARPEngine oEngine = new ARPEngine(m_oMapping);
            oEngine.AppDomainManager = oManager;
            (m_oEngine = oEngine).Start();
            Thread.Sleep(500);

            Assert.True(System.Threading.Tasks.Task.Run(() => oEngine.Stop()).Wait(10000));
        }

        [Fact]
        public void IPRangePingsTheRangesOfTheMappedComputersAndHandsOnWhatAnswers()
        {
            m_oMapping = PipeCommandTests.MappingFromBackup(
                "<ComputersList><CORP><Computer IP=\"10.203.0.10\" Name=\"CORPDC\" ComputerPlatform=\"eWindows\" OSName=\"\" /></CORP></ComputersList>");
            IPRangeEngines oEngine = new IPRangeEngines(m_oMapping);
            oEngine.AppDomainManager = new AppDomainPingManager();
            (m_oEngine = oEngine).Start();

            ComputerInfo[] oHanded = WaitForHanded("10.203.0.63");

            // The first piece of the range: 10.203.0.0 to 10.203.0.63, which all answer here.
            Assert.Equal(Enumerable.Range(0, 64).Select(i => "10.203.0." + i), oHanded.Take(64).Select(c => c.IP.ToString()));
        }

        [Fact]
        public void SnifferHelloCarriesItsChecksumAndTheOptionLengthsItDeclares()
        {
            byte[] oHello = (byte[])typeof(SinfferUnManageEngine).GetMethod("BuildPIM", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(new SinfferUnManageEngine(m_oMapping, true), null);

            // Header, hold time (type 1, length 2, 60 s), generation ID (type 20, length 4, 564).
            Assert.Equal(new byte[] { 0x20, 0, 0, 1, 0, 2, 0, 60, 0, 20, 0, 4, 0, 0, 2, 0x34 },
                oHello.Take(2).Concat(oHello.Skip(4)).ToArray());
            // Summed with its checksum field, a valid message gives zero.
            Assert.Equal(0, ProtocolHeader.ComputeChecksum(oHello));
        }

        [Fact]
        public void SnifferHandsOnTheSourcesOfTheTrafficItSaw()
        {
            (m_oEngine = new SinfferUnManageEngine(m_oMapping, false)).Start();
            Thread.Sleep(500);
            using (Ping oPing = new Ping())
            {
                Assert.Equal(IPStatus.Success, oPing.Send("10.203.0.9", 1000).Status);
            }
            // Another process's signal makes the sniffer hand on at once, instead of after a minute.
            new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\FenbeRexNetworkDiscoveryEvent").Set();

            ComputerInfo[] oHanded = WaitForHanded("10.203.0.9");

            Assert.Contains(oHanded, c => c.IP.ToString() == "10.203.0.9" && c.EngineName == "SinfferUnManageEngine");
        }
    }
}

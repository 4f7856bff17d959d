// Stand-in for the agent's install, which the redirect works on: writes the agent's settings to
// HKLM\SOFTWARE\Telvero\Agent as an installed agent has them, and registers its two services,
// running, with the service manager stand-in (a file per service in SERVICE_STATE_DIR, default
// "services" in the temp folder).
// Usage: AgentInstall.exe <account> <serial> <serverUrl> [<proxyServer> <proxyPort>]
using System;
using System.IO;
using Microsoft.Win32;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3 && args.Length != 5)
        {
            Console.WriteLine("Usage: AgentInstall.exe <account> <serial> <serverUrl> [<proxyServer> <proxyPort>]");
            return 1;
        }
        using (RegistryKey oKey = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Telvero\Agent"))
        {
            oKey.SetValue("Account", args[0]);
            oKey.SetValue("Serial", args[1]);
            oKey.SetValue("ProxyServer", args.Length == 5 ? args[3] : string.Empty);
            oKey.SetValue("ProxyPort", args.Length == 5 ? int.Parse(args[4]) : 0, RegistryValueKind.DWord);
            oKey.SetValue("MsgURL", args[2] + "/agentmsg");
            oKey.SetValue("SubmitURL", args[2] + "/Login.jsp");
            oKey.SetValue("ServerURL", args[2] + "/agententry");
            oKey.SetValue("MachineID", Guid.NewGuid().ToString());
        }
        string szFolder = Environment.GetEnvironmentVariable("SERVICE_STATE_DIR");
        if (string.IsNullOrEmpty(szFolder))
        {
            szFolder = Path.Combine(Path.GetTempPath(), "services");
        }
        Directory.CreateDirectory(szFolder);
        foreach (string szService in new[] { "sysaidagent", "sysaidrcc remote" })
        {
            File.WriteAllText(Path.Combine(szFolder, szService), "Running");
        }
        Console.WriteLine("Agent installed for account {0}, server {1}; services in {2}", args[0], args[2], szFolder);
        return 0;
    }
}

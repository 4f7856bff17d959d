/*
 * One-shot entry point that hands its first command-line argument to
 * RedirectionEngine.DoRedirection and writes start and finish lines to the log around the run. A
 * missing argument, a false result and any exception are only logged. Main returns void, so the
 * process exit code does not show whether the redirection worked.
 */
using System;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Xml.Schema;
using System.Security.Cryptography.X509Certificates;
namespace Fenberex.FenberexRedirectionAgent
{
    class Program
    {
        static void Main(string[] args)
        {
            
            RedirectionEngine oRedirectionEngine = null;
            SimpleLoger.WriteToLog("-----------------------------  Start To Redirecting Agent-------------");
            try
            {
                // Only args[0] is used; any further arguments are ignored.
                if (args.Length < 1)
                {
                    SimpleLoger.WriteToLog("Error no input arguments found");
                }
                else
                {
                    oRedirectionEngine = new RedirectionEngine();
                    if (!oRedirectionEngine.DoRedirection(args[0]))
                    {
                        SimpleLoger.WriteToLog("Error can not Redirection Agent");
                    }
                }
            }
            catch (Exception e)
            {
                // Catches anything that escapes DoRedirection so that the finish line below is
                // still written.
                string szMessage = string.Format("Exception Happened when try to Redirection Agent,System Description {0}",
                      e.Message);
                SimpleLoger.WriteToLog(szMessage);
            }
            SimpleLoger.WriteToLog("-----------------------------  Finish To Redirecting Agent-------------");
        }


    }
}

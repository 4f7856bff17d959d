/*
 * Starts the discovery engine only when no other instance holds a named event in the Global
 * namespace, which is visible across sessions. SingletonProcess closes the handle and returns null
 * when the event already existed, so the work is skipped. Otherwise the handle stays open through
 * EnginesManager.DoWork and is closed afterward.
 */
using System;
using System.IO;
using System.Threading;
using System.Reflection;

using System.Diagnostics;
using System.ComponentModel;

using System.DirectoryServices.ActiveDirectory;


using NetworkDiscovery.UnmanagedInterface;
using NetworkDiscovery.Manager;


namespace NetworkDiscovery
{
	class Program
	{
		/// <summary>
		/// Only a process running
		/// </summary>
		static WaitHandle SingletonProcess()
		{
			WaitHandle oWait = null;
			bool bCreated = false;

			oWait = new EventWaitHandle( false, EventResetMode.ManualReset, @"Global\NetworkDiscovery_GARSALOR", out bCreated);
			if ( !bCreated)
			{
				oWait.Close();
				oWait = null;
			}
			return oWait;
		}

		static void NetworkDiscovery()
		{
			WaitHandle oWait = null;
			EnginesManager oEngineManager = null;

			try
			{
				oWait = SingletonProcess();
				if ( oWait != null)
				{
					oEngineManager = new EnginesManager();
					oEngineManager.DoWork();
				}
			}
			catch ( System.Exception oFatalEx)
			{
				// Any exception from the engine ends here with its stack trace, and the handle
				// below is still closed.
				Log4cplus.FATAL_LogMessage( String.Format( "Fatal  Error Happend System Description {0} Call Stack Trace:\r\n {1}",oFatalEx.Message, oFatalEx.StackTrace));
			}

			if ( oWait != null)
			{
				oWait.Close();
			}
		}

        #region Main func
		static void Main(string[] args)
		{
			NetworkDiscovery();
			Process.GetCurrentProcess().Close();
		}
        #endregion
    }
}

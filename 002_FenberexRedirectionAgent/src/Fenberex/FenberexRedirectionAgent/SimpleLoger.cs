/*
 * Gives the other classes a static logging call that never throws. The folder path is rebuilt, and
 * the folder created if needed, on every call, and any failure, such as a locked file, silently
 * drops the line.
 */
using System;
using System.IO;
using System.Reflection;

namespace Fenberex.FenberexRedirectionAgent
{
    /// <summary>
    /// Appends timestamped lines to logs\SelsaRel.txt beside the executable.
    /// </summary>
    class SimpleLoger
    {
        #region constractor
        public SimpleLoger()
        {

        }
	    #endregion
	    #region method_implementation
        public static void WriteToLog(string a_szLogLine)
	    {
		    try
		    {
			    string  szLogFileName = null;
                string szFilePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "logs");
                if (!Directory.Exists(szFilePath))
                {
                    Directory.CreateDirectory(szFilePath);
                }
                szLogFileName = Path.Combine(szFilePath, "SelsaRel.txt");
    		    DateTime  time =DateTime.Now; 

			    // Local time as day/month/year hour:minute:second:millisecond, zero-padded to two,
			    // four or three digits; each line ends with a space and CRLF.
			    string  szLogData =string.Format( "<{0:00}/{1:00}/{2:0000} {3:00}:{4:00}:{5:00}:{6:000}> {7} \r\n",time.Day,time.Month,time.Year,time.Hour,time.Minute,
                                                                                                    time.Second,time.Millisecond,a_szLogLine);
			    File.AppendAllText(szLogFileName,szLogData);
                


		    }
		    catch(Exception )
		    {
			
		    }
	
	    }
	    #endregion
    }
}

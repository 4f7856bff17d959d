// Stand-in for the agent's server: answers the login check of a redirect on 127.0.0.1.
// .../deploylogin?accountID=...&serial=... gets "OK" when both equal the account and serial given at
// the start, and a refusal otherwise. Runs until it is ended.
// Usage: AgentServer.exe <port> <account> <serial>
using System;
using System.Net;
using System.Text;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 3)
        {
            Console.WriteLine("Usage: AgentServer.exe <port> <account> <serial>");
            return 1;
        }
        HttpListener oListener = new HttpListener();
        oListener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/", args[0]));
        oListener.Start();
        Console.WriteLine("Agent server on http://127.0.0.1:{0}/ for account {1}", args[0], args[1]);
        while (true)
        {
            HttpListenerContext oContext = oListener.GetContext();
            string szReply;
            if (!oContext.Request.Url.AbsolutePath.EndsWith("/deploylogin"))
            {
                oContext.Response.StatusCode = 404;
                szReply = "Not found";
            }
            else if (oContext.Request.QueryString["accountID"] == args[1] && oContext.Request.QueryString["serial"] == args[2])
            {
                szReply = "OK";
            }
            else
            {
                szReply = "Refused: unknown account or serial";
            }
            Console.WriteLine("{0} -> {1}", oContext.Request.Url.PathAndQuery, szReply);
            byte[] reply = Encoding.UTF8.GetBytes(szReply);
            oContext.Response.OutputStream.Write(reply, 0, reply.Length);
            oContext.Response.Close();
        }
    }
}

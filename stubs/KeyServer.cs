// Stand-in for the licence key server, which can't be had here. It refuses every request:
// each is answered with one error element naming the cmd, RegoID and CRC that it refused.
// It never sends a Key, a regoid or ok, so nothing gets a key from it.
using System;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;

namespace BRIROVEL.Stubs {
    public static class KeyServer {
        // Starts listening on prefix (such as http://127.0.0.1:8765/); Stop the listener to end it.
        public static HttpListener Start(string prefix) {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(Refuse, listener);
            return listener;
        }
        static void Refuse(IAsyncResult ar) {
            HttpListener listener = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try {
                ctx = listener.EndGetContext(ar);
            }
            catch {
                return; // stopped
            }
            listener.BeginGetContext(Refuse, listener);
            var q = ctx.Request.QueryString;
            string refusal = "Key server refuses " + q["cmd"] + " for RegoID " + q["RegoID"] + ", CRC " + q["CRC"];
            Console.WriteLine(refusal);
            byte[] body = Encoding.UTF8.GetBytes("<error>" + SecurityElement.Escape(refusal) + "</error>");
            ctx.Response.ContentType = "text/xml";
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
        static void Main(string[] args) {
            Start(args[0]);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}

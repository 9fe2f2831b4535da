// Stand-ins for the outside servers of the program: one HttpListener on http://127.0.0.1:8480/,
// one path prefix a server. Data is read from stubs/data/*.json on every request.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Program
    {
        public const string cPrefix = "http://127.0.0.1:8480/";
        // The exe lies in stubs/Servers/bin/<configuration>/<framework>/.
        public static readonly string StubsDir = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

        static void Main()
        {
            var lListener = new HttpListener();
            lListener.Prefixes.Add(cPrefix);
            // Requests through the TLS front keep the host names the code calls.
            lListener.Prefixes.Add("http://localhost:8480/");
            lListener.Prefixes.Add("http://api.insightly.com:8480/");
            lListener.Start();
            Console.WriteLine("Stand-ins listening on " + cPrefix + " (data: " + Path.Combine(StubsDir, "data") + ")");
            while (true)
            {
                var lContext = lListener.GetContext();
                ThreadPool.QueueUserWorkItem(_ => Handle(lContext));
            }
        }

        static void Handle(HttpListenerContext aContext)
        {
            var lPath = aContext.Request.Url.AbsolutePath;
            try
            {
                if (lPath.StartsWith("/IntegrationApi/"))
                    IntegrationApi.Handle(aContext, lPath.Substring("/IntegrationApi/".Length));
                else if (lPath == "/f5api/")
                    Fuse5.Handle(aContext);
                else if (lPath.StartsWith("/v3.0/"))
                    Insightly.Handle(aContext, lPath.Substring("/v3.0/".Length));
                else if (lPath == "/perfectview/")
                    PerfectView.Handle(aContext);
                else if (lPath.StartsWith("/incwo/"))
                    Incwo.Handle(aContext, lPath.Substring("/incwo/".Length));
                else if (lPath.StartsWith("/suitecrm/"))
                    SuiteCrm.Handle(aContext, lPath.Substring("/suitecrm/".Length));
                else
                    Reply(aContext, 404, "text/plain", "Not found");
            }
            catch (Exception lException)
            {
                Console.WriteLine(lPath + ": " + lException);
                Reply(aContext, 500, "text/plain", lException.Message);
            }
        }

        public static JObject Data(string aName)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(StubsDir, "data", aName + ".json")));
        }

        public static string ReadBody(HttpListenerContext aContext)
        {
            using (var lReader = new StreamReader(aContext.Request.InputStream, Encoding.UTF8))
            {
                return lReader.ReadToEnd();
            }
        }

        public static void Reply(HttpListenerContext aContext, int aStatus, string aContentType, string aBody)
        {
            var lBytes = Encoding.UTF8.GetBytes(aBody);
            aContext.Response.StatusCode = aStatus;
            aContext.Response.KeepAlive = false;
            aContext.Response.ContentType = aContentType + "; charset=utf-8";
            aContext.Response.ContentLength64 = lBytes.Length;
            aContext.Response.OutputStream.Write(lBytes, 0, lBytes.Length);
            aContext.Response.Close();
        }

        public static void ReplyJson(HttpListenerContext aContext, int aStatus, JToken aBody)
        {
            Reply(aContext, aStatus, "application/json", aBody.ToString(Newtonsoft.Json.Formatting.None));
        }
    }
}

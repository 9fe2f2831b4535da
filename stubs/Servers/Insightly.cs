// Stand-in for the Insightly API v3.0 (the code names https://api.insightly.com/v3.0/: the TLS
// front and a hosts line bring it here): Basic auth with the base64 API key, Contacts,
// Organisations and Leads of stubs/data/insightly.json paged by skip and top.
using System;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Insightly
    {
        public static void Handle(HttpListenerContext aContext, string aCall)
        {
            var lData = Program.Data("insightly");
            if (aContext.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)lData["ApiKey"])))
            {
                Program.Reply(aContext, 401, "text/plain", "Unauthorized");
                return;
            }
            var lRecords = lData[aCall] as JArray;
            if (lRecords == null)
            {
                Program.Reply(aContext, 404, "text/plain", "Unknown resource");
                return;
            }
            var lSkip = Int32.Parse(aContext.Request.QueryString["skip"] ?? "0");
            var lTop = Int32.Parse(aContext.Request.QueryString["top"] ?? "100");
            Program.ReplyJson(aContext, 200, new JArray(lRecords.Skip(lSkip).Take(lTop)));
        }
    }
}

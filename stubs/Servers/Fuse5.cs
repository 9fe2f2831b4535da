// Stand-in for the Fuse5 API (reached as https://localhost/f5api/ through the TLS front): the
// form field "data" holds the request; account/all, contact/all and lead/all page the records of
// stubs/data/fuse5.json by offset and limit.
using System;
using System.Linq;
using System.Net;
using System.Web;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Fuse5
    {
        public static void Handle(HttpListenerContext aContext)
        {
            var lData = Program.Data("fuse5");
            var lRequest = JObject.Parse(HttpUtility.ParseQueryString(Program.ReadBody(aContext))["data"]);
            var lApiKey = (string)lRequest["authenticate"]["apikey"];
            if (lApiKey != (string)lData["ApiKey"])
            {
                Program.ReplyJson(aContext, 401, new JObject
                {
                    ["authenticate"] = new JObject
                    {
                        ["apikey"] = lApiKey,
                        ["status"] = "failed",
                        ["error"] = new JObject { ["code"] = "401", ["message"] = "Invalid API key" }
                    }
                });
                return;
            }
            var lServices = new JArray();
            foreach (var lService in lRequest["services"])
            {
                var lRecords = lData[((string)lService["call"]).Split('/')[0]] as JArray;
                if (lRecords == null)
                {
                    lServices.Add(new JObject { ["request"] = lService, ["response"] = new JObject { ["status"] = false, ["msg"] = "Unknown call" } });
                    continue;
                }
                var lRows = lRecords.Skip(Int32.Parse((string)lService["identifier"]["offset"])).Take(Int32.Parse((string)lService["identifier"]["limit"]));
                lServices.Add(new JObject
                {
                    ["request"] = lService,
                    ["response"] = new JObject { ["status"] = true, ["msg"] = "", ["data"] = new JObject { ["rows"] = new JArray(lRows), ["total"] = lRecords.Count } }
                });
            }
            Program.ReplyJson(aContext, 200, new JObject
            {
                ["authenticate"] = new JObject { ["apikey"] = lApiKey, ["status"] = "success" },
                ["services"] = lServices
            });
        }
    }
}

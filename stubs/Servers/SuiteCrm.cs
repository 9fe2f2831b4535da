// Stand-in for the SuiteCRM V8 API: client_credentials tokens and the Contacts module of
// stubs/data/suitecrm.json, paged by page[number] and page[size].
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class SuiteCrm
    {
        static readonly HashSet<string> sTokens = new HashSet<string>();

        public static void Handle(HttpListenerContext aContext, string aCall)
        {
            var lData = Program.Data("suitecrm");
            if (aCall == "Api/access_token")
            {
                var lRequest = JObject.Parse(Program.ReadBody(aContext));
                if ((string)lRequest["grant_type"] != "client_credentials" || (string)lRequest["client_id"] != (string)lData["ClientID"] || (string)lRequest["client_secret"] != (string)lData["ClientSecret"])
                {
                    Program.ReplyJson(aContext, 401, new JObject { ["error"] = "invalid_client" });
                    return;
                }
                var lToken = Guid.NewGuid().ToString("N");
                lock (sTokens)
                    sTokens.Add(lToken);
                // Tokens are never expired or removed in this stub, though expires_in says 3600.
                // SuiteCRM itself refuses a token once that time has passed.
                Program.ReplyJson(aContext, 200, new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["access_token"] = lToken });
                return;
            }
            var lAuthorization = aContext.Request.Headers["Authorization"] ?? "";
            bool lKnown;
            lock (sTokens)
                lKnown = lAuthorization.StartsWith("Bearer ") && sTokens.Contains(lAuthorization.Substring(7));
            if (!lKnown)
            {
                Program.ReplyJson(aContext, 401, new JObject { ["error"] = "access_denied" });
                return;
            }
            if (aCall != "Api/V8/module/Contacts")
            {
                Program.Reply(aContext, 404, "text/plain", "Unknown module");
                return;
            }
            var lNumber = Int32.Parse(aContext.Request.QueryString["page[number]"] ?? "1");
            var lSize = Int32.Parse(aContext.Request.QueryString["page[size]"] ?? "20");
            var lPage = lData["Contacts"].Skip((lNumber - 1) * lSize).Take(lSize)
                .Select(c => new JObject { ["type"] = "Contacts", ["id"] = c["id"], ["attributes"] = c["attributes"] });
            // This stub answers only data, while SuiteCRM's list answers also carry meta and links
            // with page counts.
            Program.ReplyJson(aContext, 200, new JObject { ["data"] = new JArray(lPage) });
        }
    }
}

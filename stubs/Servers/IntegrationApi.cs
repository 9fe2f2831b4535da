// Stand-in for the Integration API and its scheduler (a server that commands other machines):
// hands out the tasks of stubs/data/integrationapi.json, stages uploads, inserts, deletes and
// purges per update reference, and on commit writes the live rows to stubs/state/<IntegrationGuid>.tsv.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class IntegrationApi
    {
        class TUpdate
        {
            public bool Purged;
            public string Header;
            public readonly HashSet<string> Deleted = new HashSet<string>();
            public readonly List<string> Inserted = new List<string>();
        }

        static readonly object sLock = new object();
        static readonly Dictionary<string, string[]> sUploads = new Dictionary<string, string[]>();
        static readonly Dictionary<string, TUpdate> sUpdates = new Dictionary<string, TUpdate>();
        static readonly Dictionary<string, JObject> sAwaits = new Dictionary<string, JObject>();
        static readonly TimeSpan sElapsed = TimeSpan.FromMilliseconds(1);

        public static void Handle(HttpListenerContext aContext, string aCall)
        {
            var lData = Program.Data("integrationapi");
            if (aContext.Request.Headers["Authorization"] != "Bearer " + (string)lData["SecurityToken"])
            {
                Program.Reply(aContext, 401, "text/plain", "Unauthorized");
                return;
            }
            lock (sLock)
            {
                var lAnswer = aCall == "BulkFileUpload" ? BulkFileUpload(aContext) : Call(aCall, JObject.Parse(Program.ReadBody(aContext)), lData);
                if (lAnswer == null)
                    Program.Reply(aContext, 404, "text/plain", "Unknown call " + aCall);
                else
                    Program.ReplyJson(aContext, 200, lAnswer);
            }
        }

        static JObject Call(string aCall, JObject aRequest, JObject aData)
        {
            var lUpdateReference = (string)aRequest["UpdateReference"];
            switch (aCall)
            {
                case "Scheduler":
                    var lCurrent = (aRequest["CurrentTasks"] as JArray ?? new JArray()).ToList();
                    foreach (var lTask in lCurrent)
                        Console.WriteLine("Scheduler: task {0} update {1} status {2} {3}", lTask["IntegrationGuid"], lTask["Reference"], lTask["Status"], lTask["FailReason"]);
                    var lTasks = new JArray();
                    foreach (JObject lTask in aData["Tasks"])
                    {
                        if (lCurrent.Any(t => (string)t["IntegrationGuid"] == (string)lTask["IntegrationGuid"]))
                            continue;
                        var lSettings = lTask["DatasourceSettings"];
                        lTask["DatasourceSettings"] = lSettings.Type == JTokenType.String ? lSettings : lSettings.ToString(Newtonsoft.Json.Formatting.None);
                        lTasks.Add(lTask);
                    }
                    return new JObject { ["Tasks"] = lTasks };
                case "BulkInsertAsync":
                    string[] lLines;
                    if (!sUploads.TryGetValue((string)aRequest["BulkFileUploadReference"], out lLines))
                        return new JObject { ["Exception"] = "Unknown BulkFileUploadReference" };
                    var lUpdate = GetUpdate(lUpdateReference);
                    lUpdate.Header = lLines[0];
                    lUpdate.Inserted.AddRange(lLines.Skip(1));
                    return NewAwait(new JObject { ["Count_RecordsInPost"] = lLines.Length - 1, ["Elapsed_Total"] = sElapsed });
                case "Delete":
                    var lIds = aRequest["RusIds"].Select(i => (string)i).ToList();
                    GetUpdate(lUpdateReference).Deleted.UnionWith(lIds);
                    Console.WriteLine("Delete: update {0}, {1} ids", lUpdateReference, lIds.Count);
                    return new JObject { ["Count_IdsInPost"] = lIds.Count, ["Elapsed_Total"] = sElapsed };
                case "PurgeIntegration":
                    GetUpdate(lUpdateReference).Purged = true;
                    Console.WriteLine("PurgeIntegration: update {0}", lUpdateReference);
                    return new JObject { ["Elapsed_Total"] = sElapsed };
                case "CommitAsync":
                    return NewAwait(Commit((string)aRequest["IntegrationGuid"], GetUpdate(lUpdateReference)));
                case "Rollback":
                    sUpdates.Remove(lUpdateReference);
                    Console.WriteLine("Rollback: update {0}", lUpdateReference);
                    return new JObject { ["Elapsed_Total"] = sElapsed };
                case "BulkInsertAwait":
                case "CommitAwait":
                    JObject lAnswer;
                    return sAwaits.TryGetValue((string)aRequest["AwaitReference"], out lAnswer) ? lAnswer : new JObject { ["Exception"] = "Unknown AwaitReference" };
            }
            return null;
        }

        static TUpdate GetUpdate(string aUpdateReference)
        {
            TUpdate lUpdate;
            if (!sUpdates.TryGetValue(aUpdateReference, out lUpdate))
                sUpdates[aUpdateReference] = lUpdate = new TUpdate();
            return lUpdate;
        }

        static JObject NewAwait(JObject aAnswer)
        {
            var lReference = Guid.NewGuid().ToString();
            sAwaits[lReference] = aAnswer;
            return new JObject { ["AwaitReference"] = lReference };
        }

        /// <summary>
        /// live = (purged ? none : live - deleted) + inserted, rows keyed by their first column (RusId).
        /// </summary>
        static JObject Commit(string aIntegrationGuid, TUpdate aUpdate)
        {
            var lStateDir = Path.Combine(Program.StubsDir, "state");
            Directory.CreateDirectory(lStateDir);
            var lLiveFile = Path.Combine(lStateDir, aIntegrationGuid + ".tsv");
            var lLive = File.Exists(lLiveFile) ? File.ReadAllLines(lLiveFile).ToList() : new List<string>();
            var lHeader = aUpdate.Header ?? lLive.FirstOrDefault() ?? "RusId";
            var lRows = new Dictionary<string, string>();
            foreach (var lRow in lLive.Skip(1))
                lRows[lRow.Split('\t')[0]] = lRow;
            var lBefore = lRows.Count;
            if (aUpdate.Purged)
                lRows.Clear();
            foreach (var lId in aUpdate.Deleted)
                lRows.Remove(lId);
            foreach (var lRow in aUpdate.Inserted)
                lRows[lRow.Split('\t')[0]] = lRow;
            File.WriteAllLines(lLiveFile, new[] { lHeader }.Concat(lRows.Values), new UTF8Encoding(false));
            sUpdates.Remove(sUpdates.First(u => u.Value == aUpdate).Key);
            Console.WriteLine("Commit: integration {0}, {1} live before, {2} inserted, {3} deleted, {4} live after", aIntegrationGuid, lBefore, aUpdate.Inserted.Count, aUpdate.Deleted.Count, lRows.Count);
            return new JObject
            {
                ["Count_RecordsLiveBefore"] = lBefore,
                ["Count_RecordsLiveAfter"] = lRows.Count,
                ["Count_RecordsToBeActivated"] = aUpdate.Inserted.Count,
                ["Count_RecordsToBeDeleted"] = aUpdate.Deleted.Count,
                ["Elapsed_Total"] = sElapsed
            };
        }

        /// <summary>
        /// Keeps the gzip file of the multipart part "BulkFile" as its lines.
        /// </summary>
        static JObject BulkFileUpload(HttpListenerContext aContext)
        {
            var lBoundary = Encoding.ASCII.GetBytes("--" + aContext.Request.ContentType.Split(new[] { "boundary=" }, StringSplitOptions.None)[1]);
            var lBody = new MemoryStream();
            aContext.Request.InputStream.CopyTo(lBody);
            var lBytes = lBody.ToArray();
            var lText = Encoding.ASCII.GetString(lBytes);
            var lPartStart = lText.IndexOf("name=\"BulkFile\"");
            if (lPartStart < 0)
                return new JObject { ["Exception"] = "No part BulkFile" };
            var lFileName = lText.Substring(lText.IndexOf("filename=\"", lPartStart) + 10).Split('"')[0];
            var lDataStart = lText.IndexOf("\r\n\r\n", lPartStart) + 4;
            var lDataEnd = lText.IndexOf("\r\n" + Encoding.ASCII.GetString(lBoundary), lDataStart);
            using (var lGzip = new GZipStream(new MemoryStream(lBytes, lDataStart, lDataEnd - lDataStart), CompressionMode.Decompress))
            using (var lReader = new StreamReader(lGzip, Encoding.UTF8))
            {
                var lReference = Guid.NewGuid().ToString();
                sUploads[lReference] = lReader.ReadToEnd().Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                return new JObject
                {
                    ["FileInfo"] = new JArray { new JObject { ["UploadFileName"] = lFileName, ["Reference"] = lReference } },
                    ["Elapsed_Total"] = sElapsed
                };
            }
        }
    }
}

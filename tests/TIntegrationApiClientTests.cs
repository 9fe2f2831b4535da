/*
 * Checks how TIntegrationApiClient treats failing answers, served by a TFakeServer that answers
 * every path the same way. One server sends status 200 with a JSON body holding an Exception
 * field. The other sends 401 with an empty body. Each call must return false or do nothing, and
 * must leave a log line whose level and message the asserts match.
 */
using System;
using System.Collections.Generic;
using BravaLor.Datasource2;
using VELVOVIK2017;
using Xunit;

namespace Tests
{
    public class TIntegrationApiClientTests
    {
        static TIntegrationApiClient NewClient(TFakeServer aServer, List<string> aLog)
        {
            var lClient = new TIntegrationApiClient();
            lClient.SetIntegrationApiUrl(aServer.Url + "IntegrationApi");
            // The expiry is DateTime.MaxValue, the latest date a DateTime can hold.
            lClient.SetAuthorization("tenant", "token", DateTime.MaxValue);
            // Each log line is stored as level, a space, then the message, which the StartsWith
            // checks below rely on.
            lClient.OnLog += (aSender, aArgs) => aLog.Add(aArgs.Level + " " + aArgs.Message);
            return lClient;
        }

        [Fact]
        public void AnswersWithAnExceptionFailTheCall()
        {
            // The status is 200, so the calls must fail on the Exception field in the body alone.
            using (var lServer = new TFakeServer(p => Tuple.Create(200, "{\"Exception\":\"server trouble\"}")))
            {
                var lLog = new List<string>();
                var lClient = NewClient(lServer, lLog);

                Assert.False(lClient.IntegrationDelete("tenant", "integration", "update", new HashSet<string> { "a" }));
                Assert.False(lClient.IntegrationCommitAsync("tenant", "integration", "update", 1));
                // The failed delete is logged at Error level, while the failed commit below is
                // logged only as a Warning, yet both calls return false.
                Assert.Contains(lLog, l => l.StartsWith("Error IntegrationDelete() failed: server trouble"));
                Assert.Contains(lLog, l => l.StartsWith("Warning CommitAsync Api result contains an exception"));
            }
        }

        [Fact]
        public void UnauthorizedAnswersAreLoggedAndFail()
        {
            using (var lServer = new TFakeServer(p => Tuple.Create(401, "")))
            {
                var lLog = new List<string>();
                var lClient = NewClient(lServer, lLog);
                var lTasksHandedOut = false;
                // The flag records whether OnUpdateTasks is raised at all. After a 401 from the
                // scheduler it must stay false.
                lClient.OnUpdateTasks += (aSender, aArgs) => lTasksHandedOut = true;

                lClient.CheckScheduler();
                // GetTempFileName creates an empty file, so the upload has a real file with
                // Records 0 and fails only on the 401.
                var lFile = System.IO.Path.GetTempFileName();
                Assert.False(lClient.BulkInsert("tenant", "integration", "update", new TDatasourceBulkInsertFileInfo { FileName = lFile, Records = 0 }, 0, 0));

                Assert.False(lTasksHandedOut);
                Assert.Contains(lLog, l => l.Contains("Not authorized to contact scheduler"));
                Assert.Contains(lLog, l => l.StartsWith("Error BulkInsert() failed"));
            }
        }
    }
}

/*
 * Runs TRUCS2017 update tasks with the SuiteCRM datasource and checks what they leave behind. That
 * is the live rows in stubs/state/<guid>.tsv, the <guid>.hashes file and TRUCS2017.log, the last
 * two in the current directory. NewClient makes a new empty directory current first, so each test
 * starts without hashes or log from earlier tests. The last two tests put a TFakeServer in place
 * of the Integration API, recording its paths to show a rollback and no commit.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using VELVOVIK2017;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Updates through TRUCS2017 against the stand-ins (stubs/start).
    /// </summary>
    public class TUpdateClientTests
    {
        internal static TSchedulerUpdateTask SuiteCrmTask(string aClientSecret = "suitecrm-secret")
        {
            return new TSchedulerUpdateTask
            {
                IntegrationGuid = Guid.NewGuid().ToString(),
                Datasource = "VELVOVIK2017DatasourceSuiteCRMOnline.TDatasourceSuiteCRMOnline",
                DatasourceSettings = new JObject { ["ClientID"] = "suitecrm-client", ["ClientSecret"] = aClientSecret, ["URL"] = TTestHelpers.cStandIns + "suitecrm" }.ToString()
            };
        }

        /// <summary>
        /// A contact counts when at least one of the four phone attributes is neither null nor
        /// empty.
        /// </summary>
        internal static string[] SuiteCrmIdsWithAPhone()
        {
            return TTestHelpers.StandInData("suitecrm")["Contacts"]
                .Where(c => new[] { "phone_work", "phone_mobile", "phone_home", "phone_other" }.Any(p => !String.IsNullOrEmpty((string)c["attributes"][p])))
                .Select(c => (string)c["id"]).ToArray();
        }

        /// <summary>
        /// The directory must be entered first, so that ReadSettings finds the TRUCS2017.json just
        /// written there, with IntegrationApiUrl replaced when one is given.
        /// </summary>
        internal static TRUCS2017 NewClient(string aIntegrationApiUrl = null)
        {
            TTestHelpers.EnterServiceDir(aIntegrationApiUrl);
            var lClient = new TRUCS2017();
            lClient.ReadSettings();
            return lClient;
        }

        [Fact]
        public void SuiteCrmUpdateSendsOneRowPerContactWithAPhone()
        {
            var lTask = SuiteCrmTask();
            var lResult = NewClient().RunUpdateTask(lTask);

            Assert.Equal(TIntegrationApiStatusEnum.Completed, lResult.Status);
            var lLive = TTestHelpers.LiveRows(lTask.IntegrationGuid);
            // The first line of the live rows is a header whose first three columns are these
            // names.
            Assert.Equal("RusId\tIdentifier\tDisplayName", String.Join("\t", lLive[0].Split('\t').Take(3)));
            // Column 1 of every later line is the contact id. Both sides are sorted, so only the
            // set and count are checked, not the order.
            Assert.Equal(SuiteCrmIdsWithAPhone().OrderBy(i => i), lLive.Skip(1).Select(r => r.Split('\t')[1]).OrderBy(i => i));
            Assert.Contains("committed", File.ReadAllText("TRUCS2017.log"));
        }

        [Fact]
        public void NextUpdateSendsOnlyNewRowsAndDeletesTheGoneOnes()
        {
            var lTask = SuiteCrmTask();
            var lClient = NewClient();
            lClient.RunUpdateTask(lTask);
            var lHashesFile = lTask.IntegrationGuid + ".hashes";
            var lHashes = File.ReadAllLines(lHashesFile);
            // As if the first row was new since then and a row with hash "gone" was removed.
            File.WriteAllLines(lHashesFile, lHashes.Skip(1).Concat(new[] { "gone" }));

            Assert.Equal(TIntegrationApiStatusEnum.Completed, lClient.RunUpdateTask(lTask).Status);

            Assert.Contains(String.Format("{0} records, 1 inserted, 1 deleted", lHashes.Length), File.ReadAllText("TRUCS2017.log"));
            // After the second run the hashes file holds the same set as after the first; "gone"
            // is gone and the dropped hash is back.
            Assert.Equal(lHashes.OrderBy(h => h), File.ReadAllLines(lHashesFile).OrderBy(h => h));
            // One header line plus one line per hash: the removed row was not left behind and the
            // inserted one is not doubled.
            Assert.Equal(lHashes.Length + 1, TTestHelpers.LiveRows(lTask.IntegrationGuid).Length);
        }

        [Fact]
        public void FullImportPurgesFirst()
        {
            var lTask = SuiteCrmTask();
            var lClient = NewClient();
            lClient.RunUpdateTask(lTask);
            lTask.FullImport = true;

            Assert.Equal(TIntegrationApiStatusEnum.Completed, lClient.RunUpdateTask(lTask).Status);

            var lLog = File.ReadAllText("TRUCS2017.log");
            // The log holds both runs. Splitting on the text gives one more part than there are
            // matches, so this asks for exactly two purges.
            Assert.Equal(2, lLog.Split(new[] { "POST PurgeIntegration()" }, StringSplitOptions.None).Length - 1);
            // After the full import the live rows again match the hashes one to one, plus the
            // header.
            Assert.Equal(File.ReadAllLines(lTask.IntegrationGuid + ".hashes").Length + 1, TTestHelpers.LiveRows(lTask.IntegrationGuid).Length);
        }

        [Fact]
        public void AFailureRollsBackAndDoesNotCommit()
        {
            // The Integration API fails the upload; the datasource reads from the stand-in.
            using (var lApi = new TFakeServer(p => Tuple.Create(200, p.EndsWith("/BulkFileUpload") ? "{\"Exception\":\"disk full\"}" : "{}")))
            {
                var lResult = NewClient(lApi.Url + "IntegrationApi").RunUpdateTask(SuiteCrmTask());

                Assert.Equal(TIntegrationApiStatusEnum.Failed, lResult.Status);
                Assert.Contains("/IntegrationApi/Rollback", lApi.Paths);
                // Paths holds every path the fake was asked, in order, so CommitAsync must never
                // have been requested.
                Assert.DoesNotContain("/IntegrationApi/CommitAsync", lApi.Paths);
            }
        }

        [Fact]
        public void AFailingDatasourceRollsBackAndDoesNotCommit()
        {
            using (var lApi = new TFakeServer(p => Tuple.Create(200, "{}")))
            {
                var lTask = SuiteCrmTask("wrong-secret");
                var lResult = NewClient(lApi.Url + "IntegrationApi").RunUpdateTask(lTask);

                Assert.Equal(TIntegrationApiStatusEnum.Failed, lResult.Status);
                // The whole sequence must equal this single path, so besides Rollback the API gets
                // no request at all: no upload and no commit.
                Assert.Equal(new[] { "/IntegrationApi/Rollback" }, lApi.Paths);
                // A failed run writes no hashes file, so the next run does not treat any rows as
                // already sent.
                Assert.False(File.Exists(lTask.IntegrationGuid + ".hashes"));
            }
        }
    }
}

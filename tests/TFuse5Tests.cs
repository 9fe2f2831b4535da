/*
 * Tests the Fuse5 datasource through TTestHelpers.ReadAll, which initializes it and calls ReadRows
 * until it returns false, collecting the rows and log lines. One test reads every record kind in
 * small batches and compares the id and number pairs and the record links. The other gives a wrong
 * key and expects the datasource to end Failed, with no rows and the API's message in the log.
 */
using System.Collections.Generic;
using System.Linq;
using ElreFen;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Fuse5 through the stand-in behind the TLS front (stubs/start).
    /// </summary>
    public class TFuse5Tests
    {
        /// <summary>
        /// Only the API key varies between tests. All three Include flags are on, so accounts,
        /// contacts and leads all give rows. Url is the base that the record links in column 5
        /// start with, as the asserts below expect.
        /// </summary>
        static string Settings(string aApiKey)
        {
            return new JObject { ["ApiKey"] = aApiKey, ["Url"] = "https://localhost/", ["IncludeAccounts"] = true, ["IncludeContacts"] = true, ["IncludeLeads"] = true }.ToString();
        }

        [Fact]
        public void ImportGivesOneRowPerDistinctValidNumberOfEachRecordAcrossPages()
        {
            var lDatasource = new TDatasourceFuse5();
            // Batches of 2 page every kind, the last page of accounts holding one record.
            var lRows = TTestHelpers.ReadAll(lDatasource, Settings("fuse5-api-key"), 2, new List<string>());

            Assert.False(lDatasource.Failed);
            // Each entry is column 0 (record id), a space and column 2 (number). Both sides are
            // sorted ordinally, so the order of pages and kinds does not matter. The count must
            // still match exactly, so a number repeated across a batch or page boundary would fail
            // the test.
            Assert.Equal(new[]
            {
                "101 +31 10 555 0101", "101 +31 10 555 0199", "102 +31 30 555 0202", "105 +32 2 555 0105",
                "201 +31 20 555 0201", "201 +31 6 5550 0201", "202 020 5550202", "204 06 55500204",
                "301 +31 40 555 0301", "301 +31 6 5550 0301", "302 +44 20 7946 0302"
            }, lRows.Select(r => r[0] + " " + r[2]).OrderBy(r => r, System.StringComparer.Ordinal));
            // The module in the link follows the record's kind: 201 is shown as a Contacts record
            // and 302 as a Leads record, both under the Url from Settings.
            Assert.Contains(lRows, r => r[0] == "201" && r[5] == "https://localhost/index.php?module=Contacts&action=DetailView&record=201");
            Assert.Contains(lRows, r => r[0] == "302" && r[5] == "https://localhost/index.php?module=Leads&action=DetailView&record=302");
        }

        [Fact]
        public void AWrongApiKeyFailsWithTheApiMessage()
        {
            var lDatasource = new TDatasourceFuse5();
            var lLog = new List<string>();
            // With a wrong key the failure shows in Failed and in the log, not as an exception out
            // of ReadAll.
            var lRows = TTestHelpers.ReadAll(lDatasource, Settings("wrong-key"), 500, lLog);

            Assert.True(lDatasource.Failed);
            Assert.Empty(lRows);
            Assert.Contains(lLog, l => l.Contains("Invalid API key"));
        }
    }
}

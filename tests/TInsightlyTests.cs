using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrariNex;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Insightly through the stand-in behind the TLS front and the hosts line (stubs/start).
    /// </summary>
    public class TInsightlyTests
    {
        [Fact]
        public void ImportReadsContactsThenOrganisationsThenLeadsWithAPhone()
        {
            var lDatasource = new TDatasourceInsightly();
            var lRows = TTestHelpers.ReadAll(lDatasource, "{\"apiKey\":\"insightly-api-key\"}", 500, new List<string>());

            Assert.Equal(new[] { "1001 Contact", "1003 Contact", "2001 Organisation", "3001 Lead" }, lRows.Select(r => r[0] + " " + r[8]));
        }

        [Fact]
        public void AFailedPageRequestFailsTheImport()
        {
            var lDatasource = new TDatasourceInsightly();
            lDatasource.Initialize("{\"apiKey\":\"insightly-api-key\"}", false);
            // From here on the pages are refused, as on a time-out or a rate limit.
            typeof(TDatasourceInsightly).GetField("encodedApiKey", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(lDatasource, "refused");
            var lRows = new List<string[]>();
            while (lDatasource.ReadRows(500, lRows))
            {
            }

            Assert.True(lDatasource.Failed);
        }

        [Fact]
        public void AWrongApiKeyFailsAtInitialize()
        {
            Assert.Throws<ArgumentException>(() => TTestHelpers.ReadAll(new TDatasourceInsightly(), "{\"apiKey\":\"wrong-key\"}", 500, new List<string>()));
        }
    }
}

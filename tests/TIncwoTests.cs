using System;
using System.Collections.Generic;
using System.Linq;
using VELVOVIK2017DatasourceIncwo;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Incwo through the stand-in (stubs/start): seven contacts in pages of three.
    /// </summary>
    public class TIncwoTests
    {
        /// <summary>
        /// The ServerAddress ends in 1234567, and that value comes back inside the record link
        /// checked below. Only the password varies between callers.
        /// </summary>
        static List<string[]> Import(string aPassWord, List<string> aLog, out TDatasourceIncwo aDatasource)
        {
            aDatasource = new TDatasourceIncwo();
            var lSettings = "{\"UserName\":\"incwo-user\",\"PassWord\":\"" + aPassWord + "\",\"ServerAddress\":\"" + TTestHelpers.cStandIns + "incwo/1234567\"}";
            // Batches of 2 end in the middle of the three numbers of contact 501.
            return TTestHelpers.ReadAll(aDatasource, lSettings, 2, aLog);
        }

        [Fact]
        public void ImportGivesEachNumberOfEveryContactOnEveryPageOnce()
        {
            TDatasourceIncwo lDatasource;
            var lRows = Import("incwo-password", new List<string>(), out lDatasource);

            Assert.False(lDatasource.Failed);
            // Unlike the Fuse5 test, this sequence is not sorted, so it fixes the row order:
            // contacts in page order, and each contact's numbers in their own order. 501's three
            // numbers cross a batch boundary and must still each appear once. 503 gives no row and
            // 506 and 507 come from the third page.
            Assert.Equal(new[]
            {
                "501 +31 20 555 0501", "501 +31 6 5550 0501", "501 +31 20 555 0599", "502 +32 3 555 0502", "504 +49 30 5550504",
                "505 +31 6 5550 0505", "505 +31 70 555 0505", "506 +31 10 555 0506", "507 +31 40 555 0507"
            }, lRows.Select(r => r[0] + " " + r[2]));
            Assert.Equal("http://127.0.0.1:8480/incwo/contacts/show/1234567/501", lRows[0][3]);
        }

        [Fact]
        public void EmailAndAddressTakeTheOnlyItemOfTheFirstTypeThatHasOne()
        {
            TDatasourceIncwo lDatasource;
            // Rows are keyed by contact id (column 0), and the e-mail and address columns are read
            // from each contact's first row.
            var lRows = Import("incwo-password", new List<string>(), out lDatasource).GroupBy(r => r[0]).ToDictionary(g => g.Key, g => g.First());

            // Columns: 5 e-mail, 6 address, 7 address 2, 8 city, 9 country.
            Assert.Equal(new[] { "aart@bosbouw.nl", "Werfweg 9", "Unit 2", "Volendam", "Netherlands" }, lRows["501"].Skip(5).Take(5));
            // A missing second address line comes back as an empty string, not null, so the
            // sequences compare equal.
            Assert.Equal(new[] { "bea@example.be", "Meir 10", "", "Antwerpen", "Belgium" }, lRows["502"].Skip(5).Take(5));
            // Two e-mails of type 27 fall back to type 28; no address: the contact's own country.
            Assert.Equal(new[] { "dirk.evers@example.de", "", "", "", "DE" }, lRows["504"].Skip(5).Take(5));
            // Two addresses of type 20 and 22: no address.
            Assert.Equal(new[] { "", "", "", "", "" }, lRows["505"].Skip(5).Take(5));
            // Contact 503 has no number.
            Assert.False(lRows.ContainsKey("503"));
        }

        [Fact]
        public void AnAccountWithoutContactsGivesNoRowsAndDoesNotFail()
        {
            // Every path gets status 200 and the same contact list, which has pagination with
            // total_pages 1 and no contact. This checks that an empty list ends reading without
            // marking a failure.
            using (var lServer = new TFakeServer(p => Tuple.Create(200, "<contacts><pagination><total_pages>1</total_pages></pagination></contacts>")))
            {
                var lDatasource = new TDatasourceIncwo();
                var lRows = TTestHelpers.ReadAll(lDatasource, "{\"UserName\":\"incwo-user\",\"PassWord\":\"incwo-password\",\"ServerAddress\":\"" + lServer.Url + "1234567\"}", 2, new List<string>());

                Assert.False(lDatasource.Failed);
                Assert.Empty(lRows);
            }
        }

        [Fact]
        public void AWrongPasswordFails()
        {
            TDatasourceIncwo lDatasource;
            var lLog = new List<string>();
            var lRows = Import("wrong", lLog, out lDatasource);

            Assert.True(lDatasource.Failed);
            Assert.Empty(lRows);
            // The "Unauthorized" text reaches lLog through the OnLog handler that ReadAll
            // subscribes.
            Assert.Contains(lLog, l => l.Contains("Unauthorized"));
        }
    }
}

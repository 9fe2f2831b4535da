using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BravaLor.Datasources.OutlookExporter.Exporter;
using BravaLor.Datasources.OutlookExporter.RUS2015;
using BravaLor.Datasources.PerfectViewOnline.RUS2015;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The RUS2015 datasources driven through IDatasource as the host does; PerfectView through
    /// the stand-in (stubs/start).
    /// </summary>
    public class TRus2015Tests
    {
        /// <summary>
        /// The settings file is parsed again on each call, so a test can change the returned
        /// JObject without touching any other test.
        /// </summary>
        static JObject PerfectViewSettings()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(TTestHelpers.RepoDir, "examples", "Rus2015Host", "perfectview.json")));
        }

        /// <summary>
        /// Calls Initialize, then PrepareForRead, then ReadNextData until FinishedReading, then
        /// FinalizeDatasource. aPortion (20 here) is the most asked for per call. Cast throws if
        /// the datasource hands back any other record type.
        /// </summary>
        static List<PerfectViewOnlineSimplePhoneRecord> ReadAll(IDatasource aDatasource, string aSettings, int aPortion)
        {
            aDatasource.Initialize(aSettings, true);
            aDatasource.PrepareForRead();
            var lRecords = new List<PerfectViewOnlineSimplePhoneRecord>();
            while (!aDatasource.FinishedReading)
            {
                lRecords.AddRange(aDatasource.ReadNextData(aPortion).Cast<PerfectViewOnlineSimplePhoneRecord>());
            }
            aDatasource.FinalizeDatasource();
            return lRecords;
        }

        [Fact]
        public void PerfectViewImportGivesOneRecordPerNonFaxNumberOfEveryRelationOnEveryPageOfEveryPass()
        {
            IDatasource lDatasource = new PerfectViewOnlineSimpleDatasource();
            var lRecords = ReadAll(lDatasource, PerfectViewSettings().ToString(), 20);

            // 56 relations on two pages of 50; relation 4 has only a fax.
            Assert.Equal(58, lRecords.Count);
            Assert.DoesNotContain(lRecords, r => r.PhoneLabel == "Fax");
            Assert.Equal(55, lRecords.Select(r => r.Identifier).Distinct().Count());
            // The last record comes from the second page, so reading must go past the first page
            // of 50.
            Assert.Equal("Laatste Relatie", lRecords.Last().DisplayName);
            var lFirst = lRecords.First();
            Assert.Equal(new[] { "Van Dijk Installatietechniek (Service desk)", "Customer", "+31 73 555 0001" }, new[] { lFirst.DisplayName, lFirst.Type, lFirst.PhoneNumber });
            // PopUpUri is a fixed address with the relation's Identifier appended.
            Assert.Equal("https://online.perfectview.nl/Post.Core.wgx?relationid=" + lFirst.Identifier, lFirst.PopUpUri);
            // Only the first Relationship number names the relation.
            Assert.All(lRecords.Where(r => r.Identifier.EndsWith("03")), r => Assert.Equal("Hollands Glorie Import (Inkoop)", r.DisplayName));
            // Exactly these six fields are offered; the identifiers are sorted, so only the set is
            // checked.
            Assert.Equal(new[] { "DisplayName", "Identifier", "PhoneLabel", "PhoneNumber", "PopUpUri", "Type" }, lDatasource.AutoCreateFields().Select(f => f.Identifier).OrderBy(i => i));
            // PhoneNumber is typed Number, while Outlook's FullName below is typed String.
            Assert.Equal(DatasourceFieldType.Number, lDatasource.AutoCreateFields().Single(f => f.Identifier == "PhoneNumber").FieldType);
            // A second read pass starts again at the first page.
            Assert.Equal(58, ReadAll(lDatasource, PerfectViewSettings().ToString(), 20).Count);
        }

        /// <summary>
        /// An empty ApiKey or UserId gives ArgumentException. A DatabaseId that is not empty but
        /// not a full GUID gives FormatException instead.
        /// </summary>
        [Theory]
        [InlineData("ApiKey", "", typeof(ArgumentException))]
        [InlineData("UserId", "", typeof(ArgumentException))]
        [InlineData("DatabaseId", "7c9e6679-7425-40de-944b", typeof(FormatException))]
        public void PerfectViewSettingsAreCheckedAtInitialize(string aSetting, string aValue, Type aException)
        {
            var lSettings = PerfectViewSettings();
            lSettings[aSetting] = aValue;

            // Only Initialize is called, so the exception must be thrown there and not later while
            // reading.
            Assert.Throws(aException, () => new PerfectViewOnlineSimpleDatasource().Initialize(lSettings.ToString(), true));
        }

        [Fact]
        public void PerfectViewFailsWhenTheApiDoesNotSucceed()
        {
            var lSettings = PerfectViewSettings();
            lSettings["ApiKey"] = Guid.NewGuid().ToString();

            // The datasource turns that answer into an InvalidOperationException whose message
            // names the SOAP operation.
            var lException = Assert.Throws<InvalidOperationException>(() => ReadAll(new PerfectViewOnlineSimpleDatasource(), lSettings.ToString(), 20));
            Assert.Contains("RelationGetTelephoneBook_V2", lException.Message);
        }

        [Fact]
        public void OutlookTakesTheOldTabSeparatedAddressBookSettingAnswersUnknownGetInfoAndTypesFullNameAsText()
        {
            IDatasource lDatasource = new OutlookExporterDatasource();
            // The old key holds the book ids separated by a tab, written as \t inside the JSON
            // string.
            lDatasource.Initialize("{\"AddressBookEntryIdsDelimited\":\"book-1\\tbook-2\"}", true);

            // The private field "settings" and its AddressBookEntryIds property are read by
            // reflection, so renaming either breaks this test at run time, not at compile time.
            var lSettings = typeof(OutlookExporterDatasource).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(lDatasource);
            Assert.Equal(new[] { "book-1", "book-2" }, (string[])lSettings.GetType().GetProperty("AddressBookEntryIds").GetValue(lSettings));
            // A Resource value the datasource does not handle answers this fixed text rather than
            // throwing.
            Assert.Equal("Unknown GetInfo request.", lDatasource.GetInfo("{\"Resource\":1}"));
            Assert.Equal(DatasourceFieldType.String, lDatasource.AutoCreateFields().Single(f => f.FieldLabel == "FullName").FieldType);
        }

        [Fact]
        public void OutlookPipeClientAnswersAMessageItCannotSendAsFailed()
        {
            var lClient = new OutlookExporterNamedPipeClient();
            lClient.Start(); // no exporter: the connect times out

            var lSend = lClient.SendMessage("{}");
            // Wait returns false if the send has not finished within 5000 ms, so the failure must
            // come in time and as an unsuccessful result, not as an exception.
            Assert.True(lSend.Wait(5000));
            Assert.False(lSend.Result.IsSuccess);
        }
    }
}

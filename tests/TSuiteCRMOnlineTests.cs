using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using VELVOVIK2017DatasourceSuiteCRMOnline;
using Xunit;

namespace Tests
{
    public class TSuiteCRMOnlineTests
    {
        [Fact]
        public void BatchesSmallerThanAPageLoseNoContact()
        {
            var lDatasource = new TDatasourceSuiteCRMOnline();
            var lRows = TTestHelpers.ReadAll(lDatasource, TUpdateClientTests.SuiteCrmTask().DatasourceSettings, 2, new List<string>());

            Assert.False(lDatasource.Failed);
            Assert.Equal(TUpdateClientTests.SuiteCrmIdsWithAPhone(), lRows.Select(r => r[0]));
        }

        [Fact]
        public void AnErrorAnswerWhilePagingFailsTheImport()
        {
            // Any path ending in access_token gets a token "t"; every other request gets status
            // 500 with body "{}".
            using (var lServer = new TFakeServer(p => p.EndsWith("access_token") ? Tuple.Create(200, "{\"access_token\":\"t\"}") : Tuple.Create(500, "{}")))
            {
                var lSettings = JObject.Parse(TUpdateClientTests.SuiteCrmTask().DatasourceSettings);
                lSettings["URL"] = lServer.Url;
                var lDatasource = new TDatasourceSuiteCRMOnline();
                TTestHelpers.ReadAll(lDatasource, lSettings.ToString(), 2, new List<string>());

                Assert.True(lDatasource.Failed);
            }
        }
    }
}

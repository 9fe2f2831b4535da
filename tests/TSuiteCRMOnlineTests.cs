using System;
using System.Collections.Generic;
using System.Linq;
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
            lDatasource.Initialize(TUpdateClientTests.SuiteCrmTask().DatasourceSettings, false);
            var lIds = new List<string>();
            var lRows = new List<string[]>();
            bool lMore;
            do
            {
                lRows.Clear();
                lMore = lDatasource.ReadRows(2, lRows);
                lIds.AddRange(lRows.Select(r => r[0]));
            } while (lMore);

            Assert.False(lDatasource.Failed);
            Assert.Equal(TUpdateClientTests.SuiteCrmIdsWithAPhone(), lIds);
        }
    }
}

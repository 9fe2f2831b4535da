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
            var lRows = TTestHelpers.ReadAll(lDatasource, TUpdateClientTests.SuiteCrmTask().DatasourceSettings, 2, new List<string>());

            Assert.False(lDatasource.Failed);
            Assert.Equal(TUpdateClientTests.SuiteCrmIdsWithAPhone(), lRows.Select(r => r[0]));
        }
    }
}

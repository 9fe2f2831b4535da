// Stand-in for the maker's SDK (BravaLor.Datasource2), which can't be had.
namespace BravaLor.Datasource2
{
    /// <summary>
    /// One column of a datasource; rows hold their values in the order the fields were added.
    /// </summary>
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>
    /// A bulk file ready for upload and the number of records it holds.
    /// </summary>
    public class TDatasourceBulkInsertFileInfo
    {
        public string FileName { get; set; }
        public int Records { get; set; }
    }
}

/*
 * Request shapes serialized to JSON for the exporter; the export form adds the chosen address book
 * ids and a return size.
 */
namespace BravaLor.Datasources.OutlookExporter.Exporter.Communication
{
    public class OutlookExporterRequest
    {
        public OutlookExporterCommandType Command { get; set; }
        public string Id { get; set; }
    }

    class OutlookExporterExportDataRequest : OutlookExporterRequest
    {
        public string[] AddressBooks { get; set; }
        public int ReturnSize { get; set; }
    }
}

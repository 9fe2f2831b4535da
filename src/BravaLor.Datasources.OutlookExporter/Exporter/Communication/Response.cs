/*
 * Message shapes that pair a request Id with an event type; each subclass adds one payload, which
 * is an address book list, a failure reason, an export file path, or an index and total for
 * progress.
 */
using BravaLor.Datasources.OutlookExporter.Exporter.Communication;

namespace BravaLor.Datasources.OutlookExporter.Exporter.Communication
{
    class OutlookExporterResponse
    {
        public string Id { get; set; }
        public OutlookExporterEventType Event { get; set; }
    }

    class OutlookExporterAddressBooksCompletedResponse : OutlookExporterResponse
    {
        public AddressBook[] AddressBooks { get; set; }
    }

    class OutlookExporterExportFailedEvent : OutlookExporterResponse
    {
        public string FailReason { get; set; }
    }

    class OutlookExporterExportCompletedEvent : OutlookExporterResponse
    {
        public string ExportFile { get; set; }
    }

    class OutlookExporterExportProgressEvent : OutlookExporterResponse
    {
        public int Index { get; set; }
        public int Total { get; set; }
    }
}

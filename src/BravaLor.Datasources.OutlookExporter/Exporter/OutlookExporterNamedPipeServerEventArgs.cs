/*
 * Argument types for the events the pipe server raises to the service. Each one carries the
 * Reference of the request it answers, plus one payload: address books, an export file path, a
 * failure reason, or a progress index and total. The service copies most of them into its own
 * nested types before raising them again.
 */
using BravaLor.Datasources.OutlookExporter.Exporter.Communication;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.OutlookExporter.Exporter
{
    public class OutlookExporterEventArgs
    {
        public string Reference { get; set; }
    }

    public class OutlookExporterAddressBooksCompletedEventArgs : OutlookExporterEventArgs
    {
        public IEnumerable<AddressBook> AddressBooks { get; set; }
    }

    public class OutlookExporterExportCompletedEventArgs : OutlookExporterEventArgs
    {
        public string ExportFile { get; set; }
    }

    public class OutlookExporterExportFailedEventArgs : OutlookExporterEventArgs
    {
        public string FailReason { get; set; }
    }

    public class OutlookExporterExportProgressEventArgs : OutlookExporterEventArgs
    {
        public int Index { get; set; }
        public int Total { get; set; }
    }
}

/*
 * Sends commands over a named pipe. Each method builds a request stamped with the caller's
 * reference as its Id, serializes it with Json.NET and passes the text to the base client's
 * SendMessage. Nothing is read back here; results come through the service's separate event
 * server.
 */
using BravaLor.Datasources.OutlookExporter.Exporter.Communication;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Client;
using Newtonsoft.Json;

namespace BravaLor.Datasources.OutlookExporter.Exporter
{
    class OutlookExporterNamedPipeClient : NamedPipeClient
    {
        private string id;

        public OutlookExporterNamedPipeClient() : base("OutlookExporter20161208")
        {
        }

        public void GetAddressBooks(string Reference)
        {
            var request = new OutlookExporterRequest { Id = Reference, Command = OutlookExporterCommandType.RequestAddressBooks };
            base.SendMessage(JsonConvert.SerializeObject(request));
        }

        public void ExportData(string Reference, string[] AddressBookEntryIds, int ReturnSize)
        {
            var request = new OutlookExporterExportDataRequest { Id = Reference, Command = OutlookExporterCommandType.ExportData, AddressBooks = AddressBookEntryIds, ReturnSize = ReturnSize };
            base.SendMessage(JsonConvert.SerializeObject(request));
        }
    }
}

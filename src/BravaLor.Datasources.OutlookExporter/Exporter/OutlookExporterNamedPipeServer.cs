/*
 * Receives text messages from the base named pipe server, parses each as JSON and raises one of
 * four typed events chosen by the message's Event field. The constructor hooks the base
 * OnMessageReceived, which is the only path into the typed events. Each fire helper copies the
 * message Id into the event args' Reference and does nothing when no handler is attached.
 * Subscriber handlers run inside the receive handler's try block, so an exception thrown by a
 * subscriber is discarded as well.
 */
using BravaLor.Datasources.OutlookExporter.Exporter.Communication;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Interface;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Server;
using BravaLor.Datasources.RUS2015.Support;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace BravaLor.Datasources.OutlookExporter.Exporter
{
    /// <summary>
    /// Listens on a separate pipe for events from the exporter and raises one typed event per
    /// message kind.
    /// </summary>
    class OutlookExporterNamedPipeServer : NamedPipeServer
    {
        public event EventHandler<OutlookExporterAddressBooksCompletedEventArgs> OnAddressBooksCompleted;
        public event EventHandler<OutlookExporterExportProgressEventArgs> OnExportProgress;
        public event EventHandler<OutlookExporterExportCompletedEventArgs> OnExportCompleted;
        public event EventHandler<OutlookExporterExportFailedEventArgs> OnExportFailed;

        /// <summary>
        /// The pipe name is handed to the base server unchanged; a sender must open a pipe under
        /// exactly this name for its messages to reach this instance.
        /// </summary>
        public OutlookExporterNamedPipeServer() : base("OutlookExporterEvents20161208")
        {
            // Without this subscription no typed event is ever raised, because every message
            // enters through this handler.
            base.OnMessageReceived += OutlookExporterNamedPipeServer_OnMessageReceived;
        }

        /// <summary>
        /// Every exception raised here is swallowed, so a bad message or an unknown event is
        /// dropped silently.
        /// </summary>
        private void OutlookExporterNamedPipeServer_OnMessageReceived(object sender, MessageReceivedEventArgs e)
        {
            try
            {
                // The raw message is logged before any check, so empty messages still produce a
                // log line.
                base.fireLog(DatasourceLogLevel.Verbose, $"Message received. message={e.Message}");

                // A null or empty message ends the handler without raising any event.
                if (string.IsNullOrEmpty(e.Message))
                    return;

                // Each message is parsed twice: first the common fields to read Event, then again
                // as the specific response type.
                var evt = JsonConvert.DeserializeObject<OutlookExporterResponse>(e.Message);

                // If the JSON text is "null", evt is null and reading Event throws; the catch
                // below absorbs that like any other parse failure.
                switch (evt.Event)
                {
                    case OutlookExporterEventType.AddressBooksCompleted:
                        var addressBooksCompleted = JsonConvert.DeserializeObject<OutlookExporterAddressBooksCompletedResponse>(e.Message);
                        // AddressBooks is passed on as deserialized, so a message without that
                        // property yields a null collection in the event args.
                        fireAddressBooksCompleted(addressBooksCompleted.Id, addressBooksCompleted.AddressBooks);
                        break;

                    case OutlookExporterEventType.ExportProgress:
                        var exportProgress = JsonConvert.DeserializeObject<OutlookExporterExportProgressEvent>(e.Message);
                        // Index and Total are forwarded exactly as sent; for example Index 3 and
                        // Total 10 reach subscribers as 3 and 10.
                        fireExportProgress(exportProgress.Id, exportProgress.Index, exportProgress.Total);
                        break;
                    
                    case OutlookExporterEventType.ExportCompleted:
                        var exportCompleted = JsonConvert.DeserializeObject<OutlookExporterExportCompletedEvent>(e.Message);
                        fireExportCompleted(exportCompleted.Id, exportCompleted.ExportFile);
                        break;

                    case OutlookExporterEventType.ExportFailed:
                        var exportFailed = JsonConvert.DeserializeObject<OutlookExporterExportFailedEvent>(e.Message);
                        fireExportFailed(exportFailed.Id, exportFailed.FailReason);
                        break;

                    default:
                        // This throw is caught by the handler's own catch below, so it never
                        // leaves the method.
                        throw new InvalidOperationException($"Received unknown communication from Outlook Exporter");
                }
            }
            catch (Exception)
            {
            }
        }

        private void fireAddressBooksCompleted(string id, IEnumerable<AddressBook> addressBooks)
        {
            // With no subscriber the event is dropped, and no args object is built.
            if (OnAddressBooksCompleted != null)
                OnAddressBooksCompleted(this, new OutlookExporterAddressBooksCompletedEventArgs { Reference = id, AddressBooks = addressBooks });
        }

        private void fireExportProgress(string id, int index, int total)
        {
            if (OnExportProgress != null)
                OnExportProgress(this, new OutlookExporterExportProgressEventArgs { Reference = id, Index = index, Total = total });
        }

        private void fireExportCompleted(string id, string exportFile)
        {
            if (OnExportCompleted != null)
                OnExportCompleted(this, new OutlookExporterExportCompletedEventArgs { Reference = id, ExportFile = exportFile });

        }

        private void fireExportFailed(string id, string failReason)
        {
            if (OnExportFailed != null)
                OnExportFailed(this, new OutlookExporterExportFailedEventArgs { Reference = id, FailReason = failReason });
        }
    }
}

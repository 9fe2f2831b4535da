/*
 * Turns the exporter's asynchronous pipe conversation into blocking calls. Each public method
 * starts a task that opens a fresh client and event server, sends one request, then polls shared
 * fields every 100 ms until an event handler fills them or a deadline passes. The handlers write
 * into addressBooks, exportFile or exportFailReason and forward address book, progress and
 * completion data to this class's own events. The deadline is ten seconds after sending and moves
 * forward with every progress event. On success the task tears the channel down itself; on failure
 * the public method does it before rethrowing.
 */
using BravaLor.Datasources.OutlookExporter.Exporter.Communication;
using BravaLor.Datasources.OutlookExporter.NamedPipes.Interface;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Exceptions;
using BravaLor.Datasources.RUS2015.Support;
using Microsoft.Win32.SafeHandles;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BravaLor.Datasources.OutlookExporter.Exporter
{
    class OutlookExporterService : LogBase, IDisposable
    {
        /// <summary>
        /// Nested argument types given to this class's subscribers; they copy the fields of the
        /// pipe server's argument types.
        /// </summary>
        public class OutlookEventArgs
        {
            public string Reference { get; set; }
        }
        public class OutlookAddressBooksEventArgs : OutlookEventArgs
        {
            public IEnumerable<AddressBook> AddressBooks { get; set; }
        }
        public class OutlookExportProgressEventArgs : OutlookEventArgs
        {
            public int Index { get; set; }
            public int Total { get; set; }
        }
        public class OutlookExportCompletedEventArgs : OutlookEventArgs
        {
            public string ExportFile { get; set; }
        }

        public event EventHandler<OutlookAddressBooksEventArgs> OnAddressBooks;
        public event EventHandler<OutlookExportProgressEventArgs> OnExportProgress;
        public event EventHandler<OutlookExportCompletedEventArgs> OnExportCompleted;

        private SafeHandle handle = new SafeFileHandle(IntPtr.Zero, true);
        private OutlookExporterNamedPipeClient client;
        private OutlookExporterNamedPipeServer events;
        /// <summary>
        /// Shared between the polling task and the event handlers. Null means the caller is still
        /// waiting, so each lookup or export clears them before sending.
        /// </summary>
        private IEnumerable<AddressBook> addressBooks;
        private string exportFile;
        private string exportFailReason;
        /// <summary>
        /// Deadline read by both polling loops; setTimeOut moves it, and every progress event calls
        /// setTimeOut again.
        /// </summary>
        private DateTime timeOut;

        private bool disposed;

        /// <summary>
        /// Blocks the caller; a failure or timeout is rethrown as InvalidOperationException
        /// carrying the worker's message and exception.
        /// </summary>
        public IEnumerable<AddressBook> GetAddressBooks(string Reference)
        {
            try
            {
                return getAddressBooksAsync(Reference).Result;
            }
            catch(AggregateException ex)
            {
                // The task threw before reaching its own teardown, so the channel is stopped and
                // the handlers are detached here.
                finalizeOutlookExporterCommunication();
                // Only the first inner exception is kept, for example the DatasourceException
                // raised on timeout.
                throw new InvalidOperationException(ex.InnerException.Message, ex.InnerException);
            }
        }

        public string ExportToFile(string Reference, string[] AddressBookEntryIds, int ReturnSize)
        {
            // The ids are logged as a JSON array, so a null array shows as null.
            this.fireLog(DatasourceLogLevel.Verbose, $@"ExportData  Reference=""{Reference}"", AddressBookEntryIds=""{JsonConvert.SerializeObject(AddressBookEntryIds)}"", ReturnSize={ReturnSize}");
            try
            {
                return exportToFileAsync(Reference, AddressBookEntryIds, ReturnSize).Result;
            }
            catch (AggregateException ex)
            {
                finalizeOutlookExporterCommunication();
                throw new InvalidOperationException(ex.InnerException.Message, ex.InnerException);
            }
        }

        /// <summary>
        /// Starts the command client before the event server and subscribes the handlers that fill
        /// the shared fields. This must run before any request is sent. Each call builds new
        /// objects that replace the previous references.
        /// </summary>
        private void initializeOutlookExporterCommunication()
        {
            client = new OutlookExporterNamedPipeClient();
            client.LogLevel = this.LogLevel;
            client.OnLog += client_OnLog;
            client.Start();

            events = new OutlookExporterNamedPipeServer();
            events.LogLevel = this.LogLevel;
            events.OnLog += events_OnLog;
            events.OnAddressBooksCompleted += events_OnAddressBooksCompleted;
            events.OnExportProgress += events_OnExportProgress;
            events.OnExportCompleted += events_OnExportCompleted;
            events.OnExportFailed += events_OnExportFailed;
            events.Start();
        }

        /// <summary>
        /// Reverses initialize by stopping both ends and detaching every handler it attached. It
        /// expects initialize to have run, because client and events are used without null checks.
        /// </summary>
        private void finalizeOutlookExporterCommunication()
        {
            client.Stop();
            client.OnLog -= client_OnLog;

            events.Stop();
            events.OnLog -= events_OnLog;
            events.OnAddressBooksCompleted -= events_OnAddressBooksCompleted;
            events.OnExportProgress -= events_OnExportProgress;
            events.OnExportCompleted -= events_OnExportCompleted;
            events.OnExportFailed -= events_OnExportFailed;
        }

        private Task<IEnumerable<AddressBook>> getAddressBooksAsync(string Reference)
        {
            // Runs inside a task so the public method can wait on Result. The loop ends only when
            // events_OnAddressBooksCompleted sets addressBooks.
            return Task.Factory.StartNew(() =>
            {
                // Cleared first so a list left by an earlier call does not end the loop at once.
                addressBooks = null;
                initializeOutlookExporterCommunication();
                client.GetAddressBooks(Reference);
                setTimeOut();
                
                // A reply that carries a null list keeps this loop running until the timeout.
                while (addressBooks == null)
                {
                    if (DateTime.Now > timeOut)
                        throw new DatasourceException($"Outlook Exporter timed out. Failed to retreive Outlook AddressBooks.");

                    Thread.Sleep(100);
                }

                finalizeOutlookExporterCommunication();
                return addressBooks;
            });
        }

        private Task<string> exportToFileAsync(string Reference, string[] AddressBookEntryIds, int ReturnSize)
        {
            return Task.Factory.StartNew(() =>
            {
                // Both results are reset so that neither an earlier file path nor an earlier
                // failure decides this export.
                exportFile = null;
                exportFailReason = null;
                initializeOutlookExporterCommunication();
                client.ExportData(Reference, AddressBookEntryIds, ReturnSize);
                setTimeOut();

                // A completion ends the loop even if a failure reason was also set.
                while (exportFile == null)
                {
                    // Failure is checked before the deadline, so when both hold in the same pass,
                    // the failure reason is the one thrown.
                    if (exportFailReason != null)
                        throw new DatasourceException($"Outlook Exporter failed to create export. {exportFailReason}");

                    // Example: a progress event at 8 s moves the deadline to 18 s; if no further
                    // event arrives, the loop throws shortly after 18 s.
                    if (DateTime.Now > timeOut)
                        throw new DatasourceException($"Outlook Exporter timed out. Failed to create export");

                    Thread.Sleep(100);
                }

                finalizeOutlookExporterCommunication();
                return exportFile;
            });
        }

        private void setTimeOut()
        {
            timeOut = DateTime.Now.AddSeconds(10);
        }

        private void client_OnLog(object sender, DatasourceLogEventArgs e)
        {
            this.fireLog(DatasourceLogLevel.Debug, $@"OutlookExporterNamedPipeClient Log:""{e.Message}""");
        }

        private void events_OnLog(object sender, DatasourceLogEventArgs e)
        {
            this.fireLog(DatasourceLogLevel.Debug, $@"OutlookExporterNamedPipeServer Log:""{e.Message}""");
        }

        /// <summary>
        /// Setting the field releases the polling loop in getAddressBooksAsync; subscribers then
        /// receive the same list.
        /// </summary>
        private void events_OnAddressBooksCompleted(object sender, OutlookExporterAddressBooksCompletedEventArgs e)
        {
            addressBooks = e.AddressBooks;
            fireAddressBooks(e.Reference, e.AddressBooks);
        }

        private void events_OnExportProgress(object sender, OutlookExporterExportProgressEventArgs e)
        {
            setTimeOut();
            fireExportProgress(e.Reference, e.Index, e.Total);
        }

        private void events_OnExportCompleted(object sender, OutlookExporterExportCompletedEventArgs e)
        {
            // Releases the polling loop in exportToFileAsync; the file path is also passed on to
            // subscribers.
            exportFile = e.ExportFile;
            fireExportCompleted(e.Reference, e.ExportFile);
        }

        private void events_OnExportFailed(object sender, OutlookExporterExportFailedEventArgs e)
        {
            // Assigning this field ends the polling loop in exportToFileAsync with the reason.
            exportFailReason = e.FailReason;
        }

        /// <summary>
        /// The null checks skip raising the event when nobody has subscribed.
        /// </summary>
        private void fireAddressBooks(string reference, IEnumerable<AddressBook> addressBooks)
        {
            if (OnAddressBooks != null)
                OnAddressBooks(this, new OutlookAddressBooksEventArgs { Reference = reference, AddressBooks = addressBooks });

        }

        private void fireExportProgress(string reference, int index, int total)
        {
            if (OnExportProgress != null)
                OnExportProgress(this, new OutlookExportProgressEventArgs { Reference = reference, Index = index, Total = total });

        }
        private void fireExportCompleted(string reference, string exportFile)
        {
            if (OnExportCompleted != null)
                OnExportCompleted(this, new OutlookExportCompletedEventArgs { Reference = reference, ExportFile = exportFile });

        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated calls do nothing. Only the explicit path touches
        /// managed members, and client and events are stopped before disposal if a call ever
        /// created them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
                return;

            if (disposing)
            {
                handle.Dispose();
                if (client != null)
                {
                    client.Stop();
                    client.Dispose();
                }
                if (events != null)
                {
                    events.Stop();
                    events.Dispose();
                }
            }

            disposed = true;
        }
        #endregion
    }
}

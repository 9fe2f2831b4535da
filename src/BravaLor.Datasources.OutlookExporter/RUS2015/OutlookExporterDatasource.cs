/*
 * Exposes the exporter's address books as a tab-delimited text datasource by handing work to the
 * exporter service and then to the text file base class. Initialization reads the settings and
 * creates a service with a new GUID reference. Preview and read preparation ask the service for an
 * export file, and read preparation then points the base reader at it. Finalize deletes that file.
 * GetInfo separately returns the address book list.
 */
using BravaLor.Datasources.OutlookExporter.Exporter;
using BravaLor.Datasources.OutlookExporter.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Events;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.TextFile.RUS2015;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BravaLor.Datasources.OutlookExporter.RUS2015
{
    public class OutlookExporterDatasource : TextFileDatasource
    {
        /// <summary>
        /// State shared across the lifecycle calls. The reference is a new GUID on each Initialize
        /// or GetInfo and is sent as the request Id. The exportfile field holds the current export
        /// path until Finalize deletes it.
        /// </summary>
        private OutlookExporterService exporter;
        private OutlookExporterSettings settings;
        private string exportfile;
        private string reference;

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // Only the Resource property is read. Any other resource returns a message string
            // instead of throwing.
            switch (JsonConvert.DeserializeObject<OutlookExporterGetInfoBase>(JsonDatasourceGetInfoRequest).Resource)
            {
                case OutlookExporterGetInfoResource.AddressBooks:
                    // Wired the same way as in DatasourceInitialize. The call blocks until the
                    // list arrives, and a timeout surfaces as InvalidOperationException.
                    exporter = new OutlookExporterService();
                    exporter.OnExportProgress += Exporter_OnExportProgress;
                    exporter.LogLevel = LogLevel;
                    exporter.OnLog += Exporter_OnLog;
                    reference = Guid.NewGuid().ToString();
                    return exporter.GetAddressBooks(reference);

                default:
                    return "Unknown GetInfo request.";
            }
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            // Example: AddressBookEntryIdsDelimited "A\tB" with no array becomes ["A", "B"]
            // through the split below; an array that is already supplied takes precedence.
            settings = JsonConvert.DeserializeObject<OutlookExporterSettings>(JsonDatasourceSettings);

            // Provide support for removed property format
            if (settings.AddressBookEntryIds == null && !string.IsNullOrEmpty(settings.AddressBookEntryIdsDelimited))
                settings.AddressBookEntryIds = settings.AddressBookEntryIdsDelimited.Split('\t');

            // Service progress reaches the host through fireProgressInfo; the settings string is
            // returned unchanged.
            exporter = new OutlookExporterService();
            exporter.OnExportProgress += Exporter_OnExportProgress;
            exporter.LogLevel = LogLevel;
            exporter.OnLog += Exporter_OnLog;
            reference = Guid.NewGuid().ToString();
            return JsonDatasourceSettings;
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return predefinedOutlookExportFields();
        }

        /// <summary>
        /// Returns -1 instead of a count; no export is started just to count rows.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            // The preview export passes PreviewSize as ReturnSize, and the resulting path is kept
            // for DatasourcePrepareForRead.
            exportfile = exporter.ExportToFile(reference, settings.AddressBookEntryIds, PreviewSize);
        }

        protected override void DatasourcePrepareForRead()
        {
            // A file left by the preview is reused as long as it still exists; otherwise a full
            // export runs with ReturnSize -1.
            if (string.IsNullOrEmpty(exportfile) || !File.Exists(exportfile))
                exportfile = exporter.ExportToFile(reference, settings.AddressBookEntryIds, -1);

            // This override's DatasourceInitialize never calls the base, so the base reader first
            // learns the file name and delimiter here, and its initialization has to come before
            // its PrepareForRead.
            var textFileSettings = new TextFileSettings
            {
                FirstLineContainsHeaders = true,
                FileName = exportfile,
                Delimiter = '\t',
                BracketPairDetectionDisabled = true
            };
            base.DatasourceInitialize(JsonConvert.SerializeObject(textFileSettings), true);
            base.DatasourcePrepareForRead();
        }

        protected override void DatasourceFinalize()
        {
            // The path is cleared only after a successful delete. If deletion throws, a warning is
            // logged and the path stays, so a later PrepareForRead can reuse the file.
            if (!string.IsNullOrEmpty(exportfile) && File.Exists(exportfile))
            {
                try
                {
                    File.Delete(exportfile);
                    exportfile = null;
                }
                catch
                {
                    fireLog(DatasourceLogLevel.Warning, $"Unable to remove temporary file {exportfile}");
                }
            }
        }

        private void Exporter_OnLog(object sender, DatasourceLogEventArgs e)
        {
            // Service log entries pass through at their own level.
            fireLog(e.Level, e.Message);
        }

        private void Exporter_OnExportProgress(object sender, OutlookExporterService.OutlookExportProgressEventArgs e)
        {
            // The progress index and total are passed straight through.
            fireProgressInfo("Exporting from Outlook", e.Index, e.Total);
        }

        /// <summary>
        /// Fixed column list used for auto-creation. The identifiers are the positions "0" to "16";
        /// telephone columns are typed Number, while names, email, and ids are String.
        /// </summary>
        private IEnumerable<DatasourceField> predefinedOutlookExportFields()
        {
            return new List<DatasourceField>()
            {
                new DatasourceField() { Identifier = "0", FieldLabel= "Business2TelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "1", FieldLabel= "BusinessTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "2", FieldLabel= "CompanyMainTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "3", FieldLabel= "CompanyName", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "4", FieldLabel= "Email1Address", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "5", FieldLabel= "FirstName", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "6", FieldLabel= "FullName", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "7", FieldLabel= "Home2TelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "8", FieldLabel= "HomeTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "9", FieldLabel= "LastName", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "10", FieldLabel= "PrimaryTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "11", FieldLabel= "CallbackTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "12", FieldLabel= "CarTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "13", FieldLabel= "MobileTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "14", FieldLabel= "OtherTelephoneNumber", FieldType=DatasourceFieldType.Number },
                new DatasourceField() { Identifier = "15", FieldLabel= "StoreId", FieldType=DatasourceFieldType.String },
                new DatasourceField() { Identifier = "16", FieldLabel= "EntryId", FieldType=DatasourceFieldType.String },
            };
        }
    }

    /// <summary>
    /// Settings accept either an id array or one tab-separated string; the array wins when both are
    /// given.
    /// </summary>
    class OutlookExporterSettings
    {
        public string[] AddressBookEntryIds { get; set; }

        public string AddressBookEntryIdsDelimited { get; set; }
    }
}

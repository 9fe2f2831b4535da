/*
 * Turns downloaded telephone-book entries into one flat record per phone number and serves those
 * records in portions. Each record carries the relation id, display name, relation type, number
 * label and a pop-up link. DatasourceInitialize deserializes the JSON settings and connects
 * through the base class. DatasourcePrepareForRead resets this class's record buffer and the base
 * paging state, and DatasourceReadNextData is then called until FinishedReading is set. Records
 * pile up in _data because one entry can yield several numbers, so one read may pull several base
 * portions. Info requests and previews throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.RUS2015.Interface;
using BravaLor.Datasources.PerfectViewOnline.nl.perfectview.api;

namespace BravaLor.Datasources.PerfectViewOnline.RUS2015
{
    public class PerfectViewOnlineSimpleDatasource : PerfectViewOnlineDatasourceBase, IDatasource
    {
        const string constIdentifier = @"Identifier";
        const string constDisplayName = @"DisplayName";
        const string constPhoneNumber = @"PhoneNumber";
        const string constPhoneLabel = @"PhoneLabel";
        const string constPopUpUri = @"PopUpUri";
        const string constType = @"Type";

        /// <summary>
        /// Same object that was passed to InitializePerfectViewOnline, so its ApplicationUrl
        /// already holds the default if it was left empty.
        /// </summary>
        PerfectViewOnlineSimpleSettings _settings;
        List<PerfectViewOnlineSimplePhoneRecord> _data;
        /// <summary>
        /// Set once the base reports its endpoint finished; only after that can FinishedReading be
        /// raised.
        /// </summary>
        bool _endpointsDone;

        protected override object DatasourceGetInfo(string JsonDatasourceGetInfoRequest)
        {
            // no API. No Info to offer.
            throw new NotSupportedException();
        }

        protected override string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport)
        {
            _settings = Newtonsoft.Json.JsonConvert.DeserializeObject<PerfectViewOnlineSimpleSettings>(JsonDatasourceSettings);
            return InitializePerfectViewOnline(_settings);
        }

        protected override IEnumerable<DatasourceField> DatasourceAutoCreateFields()
        {
            return createDatasourceFields();
        }


        /// <summary>
        /// Returns -1 rather than a count; no total is requested from the API.
        /// </summary>
        protected override int DatasourceGetTotalRecords()
        {
            return -1;
        }

        protected override void DatasourcePrepareForPreview(int PreviewSize)
        {
            throw new NotSupportedException();
        }

        protected override void DatasourcePrepareForRead()
        {
            _data = new List<PerfectViewOnlineSimplePhoneRecord>();
            _endpointsDone = false;
            InitializeEndpoint();
        }

        /// <summary>
        /// Keeps pulling base portions until Portion records are buffered or the endpoint is
        /// finished, then returns up to Portion records from the front. Each entry also costs one
        /// API call in GetRelationType. Example with Portion 10: an entry with a mobile, a landline
        /// and a fax adds 2 records, so several entries, possibly from several base reads, fill the
        /// buffer. If 12 records are buffered, 10 are returned and 2 are kept.
        /// </summary>
        protected override IEnumerable<object> DatasourceReadNextData(int Portion)
        {
            while (_data.Count < Portion & !_endpointsDone)
            {
                IEnumerable<nl.perfectview.api.TelephoneBookEntry> TelephonebookData = ReadNextDataFromPerfectViewOnline(Portion);
                foreach (nl.perfectview.api.TelephoneBookEntry telephoneBookRecord in TelephonebookData)
                {
                    // translate data
                    // it seems, from a drivers point of view, the relation id and relation name are constant
                    // so the only changeable data are the numbers.
                    // we have to add a label for that
                    String id = telephoneBookRecord.relation.Id.ToString();
                    String name = telephoneBookRecord.relation.DisplayName;
                    String type = GetRelationType(telephoneBookRecord.relation);
                    // check if name overloading occurs, and add the (Name) parameter when necessary
                    foreach (PvTelephoneNumberData phoneNumberBookRecord in telephoneBookRecord.TelephoneNumbers)
                    {
                        // Only the first number of type Relationship renames the entry: display
                        // name Foo with number name Sales becomes "Foo (Sales)". Every record of
                        // that entry carries the suffixed name.
                        if (phoneNumberBookRecord.Type == @"Relationship")
                        {
                            name = name + @" (" + phoneNumberBookRecord.Name + @")"; break;
                        }
                    }
                    // create a list of records, with each phone number added individually, neglect faxes
                    foreach (PvTelephoneNumberData telephoneNumberRecord in telephoneBookRecord.TelephoneNumbers)
                    {
                        // Numbers in the CON_fax and COM_fax fields are skipped; every other
                        // number, including the Relationship one, becomes its own record.
                        if (!String.Equals(telephoneNumberRecord.Field, "CON_fax") && !String.Equals(telephoneNumberRecord.Field, "COM_fax"))
                        {
                            PerfectViewOnlineSimplePhoneRecord detailedTelephoneBookRecord = new PerfectViewOnlineSimplePhoneRecord(telephoneNumberRecord, id, name, type, _settings.ApplicationUrl);
                            _data.Add(detailedTelephoneBookRecord);
                        }
                    }
                }
                if (base.FinishedReadingEndpoint)
                {
                    _endpointsDone = true;
                }
            }
            // data is collected, pass it on
            int max = _data.Count;
            int datacount = Portion;
            // As in the base class, an exact fill ends reading only if the endpoint is already
            // done.
            if (max <= Portion)
            {
                datacount = max;
                // since there is not enough data left to fill Portion - no more data available.
                if (_endpointsDone) base.FinishedReading = true;
            }
            List<PerfectViewOnlineSimplePhoneRecord> returnValue = _data.GetRange(0, datacount);
            _data.RemoveRange(0, datacount);
            return returnValue;
        }

        /// <summary>
        /// After this _data is null, so reading again needs DatasourcePrepareForRead first.
        /// </summary>
        protected override void DatasourceFinalize()
        {
            _data = null;
            _settings = null;
        }

        /// <summary>
        /// The field identifiers match the property names of PerfectViewOnlineSimplePhoneRecord.
        /// </summary>
        private IEnumerable<DatasourceField> createDatasourceFields()
        {
            List<DatasourceField> datasourceFields = new List<DatasourceField>();

            //Unique identifier field (required). Change the label to help the end user identify this field if desired
            datasourceFields.Add(new DatasourceField { Identifier = constIdentifier, FieldLabel = constIdentifier, FieldType = DatasourceFieldType.String });
            datasourceFields.Add(new DatasourceField { Identifier = constDisplayName, FieldLabel = constDisplayName, FieldType = DatasourceFieldType.Key });
            datasourceFields.Add(new DatasourceField { Identifier = constType, FieldLabel = constType, FieldType = DatasourceFieldType.String });
            datasourceFields.Add(new DatasourceField { Identifier = constPhoneNumber, FieldLabel = constPhoneNumber, FieldType = DatasourceFieldType.Number });
            datasourceFields.Add(new DatasourceField { Identifier = constPhoneLabel, FieldLabel = constPhoneLabel, FieldType = DatasourceFieldType.String });
            datasourceFields.Add(new DatasourceField { Identifier = constPopUpUri, FieldLabel = constPopUpUri, FieldType = DatasourceFieldType.HyperLink });

            return datasourceFields;
        }



    }

}

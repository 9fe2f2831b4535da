/*
 * Downloads telephone-book entries page by page from a remote web-service API and hands them to
 * subclasses in caller-sized portions. InitializePerfectViewOnline checks the settings and builds
 * the client and credentials, InitializeEndpoint resets the paging state, and
 * ReadNextDataFromPerfectViewOnline is then called until FinishedReadingEndpoint turns true. A
 * shared buffer lets one portion span several pages and one page span several portions.
 * GetRelationType and GetVersion make single lookups with the same client, and every API method
 * throws if it is called before initialization.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravaLor.Datasources.RUS2015;
using BravaLor.Datasources.RUS2015.Support;
using BravaLor.Datasources.PerfectViewOnline.nl.perfectview.api;

namespace BravaLor.Datasources.PerfectViewOnline.RUS2015
{
    public abstract class PerfectViewOnlineDatasourceBase : DatasourceBase
    {
        const string constDefaultApiUrl = @"https://api.perfectview.nl/";
        const string constDefaultApplicationUrl = @"https://online.perfectview.nl/";
        /// <summary>
        /// Page size sent with each request; a page shorter than this is taken as the last one.
        /// </summary>
        const int constApiLimit = 50;

        /// <summary>
        /// Entries that were downloaded but not yet returned, filled by whole pages and drained
        /// from the front.
        /// </summary>
        List<TelephoneBookEntry> _unprocessedData;
        /// <summary>
        /// Set once no more pages will be requested.
        /// </summary>
        bool _finishedDownloading;
        /// <summary>
        /// True only after downloading has ended and a read has emptied the buffer.
        /// </summary>
        bool _finishedReadingEndpoint;
        /// <summary>
        /// Pages are numbered from 1 and only advance after a non-empty page, so the next read
        /// of a pass continues where the last stopped.
        /// </summary>
        short _pagingPage = 1;
        int _progress;

        PerfectView _pvApi;
        ApiCredentials _pvApiCredentials;
        PerfectViewOnlineSettingsBase _settings;


        protected override abstract object DatasourceGetInfo(string JsonDatasourceGetInfoRequest);
        protected override abstract string DatasourceInitialize(string JsonDatasourceSettings, bool FullImport);
        protected override abstract IEnumerable<DatasourceField> DatasourceAutoCreateFields();
        protected override abstract int DatasourceGetTotalRecords();
        protected override abstract void DatasourcePrepareForRead();
        protected override abstract IEnumerable<object> DatasourceReadNextData(int Portion);
        protected override abstract void DatasourceFinalize();

        protected bool FinishedReadingEndpoint { get { return _finishedReadingEndpoint; } }

        /// <summary>
        /// Must run before any API call, since the other methods throw while _pvApi is null.
        /// Defaults are written into the passed settings object itself, and the returned JSON
        /// includes them. Malformed id strings make the Guid constructor throw FormatException.
        /// </summary>
        protected string InitializePerfectViewOnline(PerfectViewOnlineSettingsBase Settings)
        {
            fireLog(DatasourceLogLevel.Info, "Connecting to PerfectView Production API");
            _settings = Settings;
            if (_settings == null) throw new ArgumentException("Invalid settings");
            if (String.IsNullOrEmpty(_settings.ApiKey)) throw new ArgumentException("Invalid ApiKey");
            if (String.IsNullOrEmpty(_settings.DatabaseId)) throw new ArgumentException("Invalid DatabaseId");
            if (String.IsNullOrEmpty(_settings.UserId)) throw new ArgumentException("Invalid UserId");
            if (String.IsNullOrEmpty(_settings.ApiUrl))
            {
                fireLog(DatasourceLogLevel.Info, "Use default ApiUrl");
                _settings.ApiUrl = constDefaultApiUrl;
            }
            if (String.IsNullOrEmpty(_settings.ApplicationUrl))
            {
                fireLog(DatasourceLogLevel.Info, "Use default ApplicationUrl");
                _settings.ApplicationUrl = constDefaultApplicationUrl;
            }

            _pvApi = new PerfectView();
            _pvApi.Url = _settings.ApiUrl;
            _pvApiCredentials = new ApiCredentials();
            _pvApiCredentials.ApiKey = new Guid(_settings.ApiKey);
            _pvApiCredentials.DatabaseId = new Guid(_settings.DatabaseId);
            _pvApiCredentials.UserId = new Guid(_settings.UserId);
            return Newtonsoft.Json.JsonConvert.SerializeObject(_settings);

        }

        /// <summary>
        /// Must run before each read pass: the read uses _unprocessedData without a null check and
        /// resumes from _pagingPage.
        /// </summary>
        protected void InitializeEndpoint()
        {
            _unprocessedData = new List<TelephoneBookEntry>();
            _progress = 0;
            _pagingPage = 1;
            _finishedReadingEndpoint = false;
            _finishedDownloading = false;

        }

        /// <summary>
        /// Downloads pages until the buffer holds Portion entries or the API runs out, then returns
        /// up to Portion entries from the front. Example with Portion 120: pages of 50, 50 and 20
        /// fill the buffer with 120, and the short page ends downloading. All 120 are returned and
        /// the endpoint is marked finished. Had page 3 been full, 30 entries would stay buffered.
        /// </summary>
        protected IEnumerable<TelephoneBookEntry> ReadNextDataFromPerfectViewOnline(int Portion)
        {
            if (_pvApi != null)
            {
                while (_unprocessedData.Count < Portion && !_finishedDownloading)
                {
                    fireLog(DatasourceLogLevel.Info, String.Format("API RelationGetTelephoneBook_V2() page={0}, set={1}", this._pagingPage, constApiLimit));

                    nl.perfectview.api.RelationGetTelephoneBookResult result = _pvApi.RelationGetTelephoneBook_V2(_pvApiCredentials, _pagingPage, constApiLimit);
                    if (result.Result.Succeeded)
                    {
                        TelephoneBookEntry[] data = result.TelephoneBookEntries;
                        fireLog(DatasourceLogLevel.Info, String.Format("TelephoneBookEntries count={0}", data == null ? 0 : data.Count()));
                        if (data != null && data.Count() > 0)
                        {
                            // A full last page needs one more request, which comes back empty and
                            // ends downloading.
                            if (data.Count() < constApiLimit) _finishedDownloading = true;
                            _progress += data.Count();
                            _unprocessedData.AddRange(data);
                            _pagingPage++;
                        }
                        else
                        {
                            // Not records returns, so we are done as well
                            _finishedDownloading = true;
                        }
                    }
                    else
                    {
                        // API Failure. exit the loop
                        throw new InvalidOperationException("Failed to succesfully retreive data from PerfectView API: RelationGetTelephoneBook_V2()");
                    }
                    fireProgressInfo("Downloading Phonebook entries", _progress, null);
                }
                int max = _unprocessedData.Count;
                int datacount = Portion;

                // With exactly Portion entries buffered and more pages possible, all of them are
                // returned but the end is not marked, so the next call downloads again.
                if (max <= Portion)
                {
                    datacount = max;
                    // since there is not enough data left to fill Portion - no more data available.
                    if (_finishedDownloading) _finishedReadingEndpoint = true;
                }
                // GetRange copies the entries, so removing the range afterwards leaves the
                // returned list intact.
                List<TelephoneBookEntry> returnValue = _unprocessedData.GetRange(0, datacount);
                _unprocessedData.RemoveRange(0, datacount);
                return returnValue;
            }
            else throw new InvalidOperationException("Not initialized");
        }

        /// <summary>
        /// Makes one API call per invocation; an unsuccessful result yields an empty string rather
        /// than an exception.
        /// </summary>
        protected string GetRelationType(PvRelationData RelationData)
        {
            fireLog(DatasourceLogLevel.Debug, String.Format("GetRelationType() from relation {0} {1}", RelationData.Id, RelationData.DisplayName));
            if (_pvApi != null)
            {
                EntityTypeGetResult result = _pvApi.EntityTypeGet(_pvApiCredentials, RelationData.EntityTypeId);
                if (result.Result.Succeeded)
                {
                    return result.EntityType.DescriptionSingular;
                }
                else return String.Empty;
            }
            else throw new InvalidOperationException("Not initialized");
        }

        /// <summary>
        /// Returns "???" instead of throwing when the call does not succeed.
        /// </summary>
        protected string GetVersion()
        {
            fireLog(DatasourceLogLevel.Debug, String.Format("GetVersion()"));
            if (_pvApi != null)
            {
                nl.perfectview.api.ApiGetVersionResult result = _pvApi.ApiGetVersion(_pvApiCredentials);
                if (result.Result.Succeeded) return result.Version;
                else return "???";
            }
            else throw new InvalidOperationException("Not initialized");
        }
    }
}

/*
 * Imports accounts, contacts and leads from a remote JSON API as rows of six strings, one row per
 * usable phone number. InitializeDatasource must run first because it loads mSettings. GetTotal
 * then asks each enabled category for its record count and stores it. Repeated AddDatasourceRows
 * calls fetch pages by offset and limit until each category index reaches its total. Each page
 * goes through Fuse5ApiRequestData, which posts the request and retries some HTTP errors, and then
 * GetFuse5ApiResponseData, which checks the reply and returns its data token. A failed page sets
 * Failed, while a single bad record is logged as a warning and skipped.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using System.Collections.Specialized;

namespace ElreFen
{
    public enum TImportState
    {
        Skip,
        Queued,
        Busy,
        Completed,
        Failed
    }

    /// <summary>
    /// Deserialized from the settings JSON in InitializeDatasource; the three category flags
    /// default to false, so settings that omit them import nothing.
    /// </summary>
    public class TFuse5DatasourceSettings
    {
        public string ApiKey { get; set; }
        /// <summary>
        /// Base address for both the API endpoint and the pop-up links; the endpoint replaces its
        /// path, while pop-up links append to it and keep its query.
        /// </summary>
        public string Url { get; set; }

        public bool IncludeAccounts { get; set; } = false;
        public bool IncludeContacts { get; set; } = false;
        public bool IncludeLeads { get; set; } = false;
    }

    public class TDatasourceFuse5 : TDatasourceBase
    {
        /// <summary>
        /// Categories are handled in the order accounts, contacts, leads, and each unfinished
        /// category fetches one page of up to aRequestSize records per call, so a single call can
        /// add rows from all three categories.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<String[]> aList)
        {

            if (mSettings.IncludeAccounts && (mAccountsTotal > mAccountsIndex))
            {
                AddDatasourceRowsAccounts(aRequestSize, aTotal, aList);
            }
            if (mSettings.IncludeContacts && (mContactsTotal > mContactsIndex))
            {
                AddDatasourceRowsContacts(aRequestSize, aTotal, aList);
            }
            if (mSettings.IncludeLeads && (mLeadsTotal > mLeadsIndex))
            {
                AddDatasourceRowsLeads(aRequestSize, aTotal, aList);
            }
            // Reports records consumed rather than rows added, because a record can yield zero,
            // one or several rows; for example, accounts 100 of 100, contacts 40 of 250 and leads
            // disabled give 140.
            aIndex = mAccountsIndex + mContactsIndex + mLeadsIndex;
            // Totals of disabled categories stay 0, so they never keep this true; a failed page
            // leaves its index unchanged, so that category still reports work left.
            return ((mAccountsTotal > mAccountsIndex) || (mContactsTotal > mContactsIndex) || (mLeadsTotal > mLeadsIndex));
        }

        protected void AddDatasourceRowsAccounts(int aRequestSize, int? aTotal, List<String[]> aList)
        {
            try
            {
                // Trims the last page to what remains; for example, index 90, size 25 and total
                // 100 become size 10, which requests offset 90 with limit 10.
                if (mAccountsIndex + aRequestSize > mAccountsTotal)
                {
                    aRequestSize = mAccountsTotal - mAccountsIndex;
                }
                // A null response makes GetFuse5ApiResponseData throw when it reads it, and the
                // outer catch turns that and every other failed check into Failed.
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("account/all", mAccountsIndex, aRequestSize); // fuse 5 api can return a list of accounts with their (multiple) phone numbers
                JToken lData = GetFuse5ApiResponseData(lResponse);
                if (lData["rows"] != null)
                {
                    // add data to list for import - a record for each separate phone number
                    var lWork = new List<String>();
                    // Holds the formatted form of each number already emitted for the current
                    // account; it is cleared per account, so the same number on two accounts still
                    // gives two rows.
                    var lCheckList = new List<String>(); // number wizard number will be in here to ensure no duplicates
                    foreach (JToken lRecord in lData["rows"])
                    {
                        JToken lPhoneNumbers = lRecord["phone_numbers"];
                        // A record without a phone_numbers array adds no row and logs nothing.
                        if (lPhoneNumbers != null && lPhoneNumbers.Type == JTokenType.Array)
                        {
                            lWork.Clear();
                            try
                            {
                                // A missing account_id makes ToString throw a
                                // NullReferenceException, which the catch below logs before the
                                // record is skipped.
                                lWork.Add(lRecord["account_id"].ToString()); // identifier
                                if (lRecord["account_name"] != null) // display name
                                {
                                    lWork.Add(lRecord["account_name"].ToString());
                                }
                                else
                                {
                                    lWork.Add("");
                                }
                                // Slot order is identifier, display name, number, label, type and
                                // pop-up URL, matching the field order in CreateDatasourceFields.
                                lWork.Add(""); // phone number - set later in the loop
                                lWork.Add("phone_numbers"); // phone label
                                lWork.Add("Account"); // type
                                lWork.Add(MakePopupUrlAccount(mSettings.Url, lRecord["account_id"].ToString())); // pop-up url
                                lCheckList.Clear();
                                // lWork is reused, but each added row is a new trimmed array, so
                                // overwriting slot 2 for the next number leaves rows already added
                                // unchanged.
                                foreach (JToken lPhoneNo in lPhoneNumbers)
                                {
                                    string lOriginalPhNo = lPhoneNo.ToString();
                                    string lNumberWizardPhNo = NumberwizardInternationalFormat(lOriginalPhNo);
                                    // An empty formatted result counts as unusable; the row stores
                                    // the original text and uses the formatted form only for the
                                    // duplicate check, so entries that format alike give one row
                                    // and the first one wins.
                                    if (lNumberWizardPhNo != "" && !lCheckList.Contains(lNumberWizardPhNo)) // if this number is valid and not in the list
                                    {
                                        lWork[2] = lOriginalPhNo; // phone number
                                        aList.Add(lWork.Select(d => d.Trim()).ToArray());
                                        lCheckList.Add(lNumberWizardPhNo);
                                    }
                                }
                            }
                            catch (Exception E)
                            {
                                // An exception part way through keeps any rows already added for
                                // this account.
                                FireLogEvent(TDatasourceLogLevelEnum.tdlWarning, "Bad account record: " + E.Message);
                            }
                        }
                    }

                    // Advances by the number of records requested, not by the rows added or the
                    // records actually returned.
                    mAccountsIndex += aRequestSize;
                }
                else
                {
                    // A data token without "rows" counts as a failed page and leaves the index
                    // where it was.
                    Failed = true;
                }
            }
            catch
            {
                Failed = true;
            }
        }

        /// <summary>
        /// Works like the account import, but reads one phone_number and one mobile_number per
        /// contact instead of an array, and builds a DetailView pop-up link for module Contacts.
        /// </summary>
        protected void AddDatasourceRowsContacts(int aRequestSize, int? aTotal, List<String[]> aList)
        {
            try
            {
                if (mContactsIndex + aRequestSize > mContactsTotal)
                {
                    aRequestSize = mContactsTotal - mContactsIndex;
                }
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("contact/all", mContactsIndex, aRequestSize);
                JToken lData = GetFuse5ApiResponseData(lResponse);
                if (lData["rows"] != null)
                {
                    var lWork = new List<String>();
                    var lCheckList = new List<String>();
                    foreach (JToken lRecord in lData["rows"])
                    {
                        // A contact gives at most two rows, one for the phone number and one for
                        // the mobile number. They share identifier, name, type and the pop-up URL
                        // of the contact, but each has its own label.
                        lWork.Clear();
                        try
                        {
                            lWork.Add(lRecord["contact_id"].ToString()); // identifier
                            // The JObject indexer returns null only for a missing key, so a key
                            // present with JSON null passes and adds an empty part; for example,
                            // first name "Ann" with a null last name gives "Ann ", which the trim
                            // later turns into "Ann".
                            if (lRecord["firstname"] != null && lRecord["lastname"] != null) // display name
                            {
                                lWork.Add(lRecord["firstname"].ToString() + " " + lRecord["lastname"].ToString());
                            }
                            else if (lRecord["firstname"] != null)
                            {
                                lWork.Add(lRecord["firstname"].ToString());
                            }
                            else if (lRecord["lastname"] != null)
                            {
                                lWork.Add(lRecord["lastname"].ToString());
                            }
                            else
                            {
                                lWork.Add("");
                            }
                            lWork.Add(""); // phone number - set later in this function
                            lWork.Add(""); // phone label - set later in this function
                            lWork.Add("Contact"); // type
                            lWork.Add(""); // pop-up url - set later in this function

                            string lUnchangedPhNo = "";
                            // Stays empty when phone_number is missing or unusable; because the
                            // mobile check below also needs a non-empty formatted number, an empty
                            // value here never blocks the mobile row.
                            string lWizardPhNo = "";
                            if (lRecord["phone_number"] != null)
                            {
                                lUnchangedPhNo = lRecord["phone_number"].ToString();
                                lWizardPhNo = NumberwizardInternationalFormat(lUnchangedPhNo);
                                if (lWizardPhNo != "") // if this number is valid
                                {
                                    lWork[2] = lUnchangedPhNo;
                                    lWork[3] = "phone_number";
                                    lWork[5] = MakePopupUrl(mSettings.Url, "Contacts", lRecord["contact_id"].ToString());
                                    aList.Add(lWork.Select(d => d.Trim()).ToArray());
                                }
                            }
                            if (lRecord["mobile_number"] != null)
                            {
                                string lUnchangedMoNo = lRecord["mobile_number"].ToString();
                                string lWizardMoNo = NumberwizardInternationalFormat(lUnchangedMoNo);
                                // The mobile row is dropped only when both numbers format to the
                                // same value, even if their original texts differ.
                                if (lWizardMoNo != "" && lWizardMoNo != lWizardPhNo) // if the mobile number is a valid number it won't be the same as the phone number
                                {
                                    lWork[2] = lUnchangedMoNo;
                                    lWork[3] = "mobile_number";
                                    lWork[5] = MakePopupUrl(mSettings.Url, "Contacts", lRecord["contact_id"].ToString());
                                    aList.Add(lWork.Select(d => d.Trim()).ToArray());
                                }
                            }
                        }
                        catch (Exception E)
                        {
                            // The record is skipped, but a phone row added before the exception
                            // stays in aList.
                            FireLogEvent(TDatasourceLogLevelEnum.tdlWarning, "Bad account record: " + E.Message);
                        }
                    }

                    // As with accounts, the index moves by the requested page size.
                    mContactsIndex += aRequestSize;
                }
                else
                {
                    Failed = true;
                }
            }
            catch
            {
                Failed = true;
            }
        }

        /// <summary>
        /// Mirrors AddDatasourceRowsContacts with lead_id, type "Lead" and module Leads; lead rows
        /// use the same six slots and the same rule that drops a mobile number matching the phone
        /// number.
        /// </summary>
        protected void AddDatasourceRowsLeads(int aRequestSize, int? aTotal, List<String[]> aList)
        {
            try
            {
                if (mLeadsIndex + aRequestSize > mLeadsTotal)
                {
                    aRequestSize = mLeadsTotal - mLeadsIndex;
                }
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("lead/all", mLeadsIndex, aRequestSize);
                JToken lData = GetFuse5ApiResponseData(lResponse);
                if (lData["rows"] != null)
                {
                    var lWork = new List<String>();
                    var lCheckList = new List<String>();
                    foreach (JToken lRecord in lData["rows"])
                    {
                        lWork.Clear();
                        try
                        {
                            lWork.Add(lRecord["lead_id"].ToString()); // identifier
                            if (lRecord["firstname"] != null && lRecord["lastname"] != null) // display name
                            {
                                lWork.Add(lRecord["firstname"].ToString() + " " + lRecord["lastname"].ToString());
                            }
                            else if (lRecord["firstname"] != null)
                            {
                                lWork.Add(lRecord["firstname"].ToString());
                            }
                            else if (lRecord["lastname"] != null)
                            {
                                lWork.Add(lRecord["lastname"].ToString());
                            }
                            else
                            {
                                lWork.Add("");
                            }
                            lWork.Add(""); // phone number - set later in this function
                            lWork.Add(""); // phone label - set later in this function
                            lWork.Add("Lead"); // type
                            lWork.Add(""); // pop-up url - set later in this function

                            string lUnchangedPhNo = "";
                            string lWizardPhNo = "";
                            if (lRecord["phone_number"] != null)
                            {
                                lUnchangedPhNo = lRecord["phone_number"].ToString();
                                lWizardPhNo = NumberwizardInternationalFormat(lUnchangedPhNo);
                                if (lWizardPhNo != "") // if this number is valid
                                {
                                    lWork[2] = lUnchangedPhNo;
                                    lWork[3] = "phone_number";
                                    lWork[5] = MakePopupUrl(mSettings.Url, "Leads", lRecord["lead_id"].ToString());
                                    aList.Add(lWork.Select(d => d.Trim()).ToArray());
                                }
                            }
                            if (lRecord["mobile_number"] != null)
                            {
                                string lUnchangedMoNo = lRecord["mobile_number"].ToString();
                                string lWizardMoNo = NumberwizardInternationalFormat(lUnchangedMoNo);
                                if (lWizardMoNo != "" && lWizardMoNo != lWizardPhNo) // if the mobile number is a valid number it won't be the same as the phone number
                                {
                                    lWork[2] = lUnchangedMoNo;
                                    lWork[3] = "mobile_number";
                                    lWork[5] = MakePopupUrl(mSettings.Url, "Leads", lRecord["lead_id"].ToString());
                                    aList.Add(lWork.Select(d => d.Trim()).ToArray());
                                }
                            }
                        }
                        catch (Exception E)
                        {
                            FireLogEvent(TDatasourceLogLevelEnum.tdlWarning, "Bad account record: " + E.Message);
                        }
                    }

                    mLeadsIndex += aRequestSize;
                }
                else
                {
                    Failed = true;
                }
            }
            catch
            {
                Failed = true;
            }
        }

        /// <summary>
        /// Requests a single record at offset 0 and reads only the "total" count in the reply; any
        /// failure, including a missing total, gives 0, so the category then requests no pages,
        /// although Fuse5ApiRequestData may already have set Failed.
        /// </summary>
        protected int DatasourceRowsAccountsTotal()
        {
            try
            {
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("account/all", 0, 1);
                JToken lData = GetFuse5ApiResponseData(lResponse);
                return lData["total"].ToObject<int>();
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Same one-record probe as for accounts, for the contact/all call.
        /// </summary>
        protected int DatasourceRowsContactsTotal()
        {
            try
            {
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("contact/all", 0, 1);
                JToken lData = GetFuse5ApiResponseData(lResponse);
                return lData["total"].ToObject<int>();
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Same one-record probe as for accounts, for the lead/all call.
        /// </summary>
        protected int DatasourceRowsLeadsTotal()
        {
            try
            {
                Fuse5ApiResponse lResponse = Fuse5ApiRequestData("lead/all", 0, 1);
                JToken lData = GetFuse5ApiResponseData(lResponse);
                return lData["total"].ToObject<int>();
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Rows are positional string arrays, so the order of these fields must stay in step with
        /// the slot order built in the three row methods.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.tdfttString,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.tdfttDisplayName,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneNumber",
                FieldLabel = "PhoneNumber",
                FieldType = TDatasourceFieldTypeEnum.tdfttPhoneNumber,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PhoneLabel",
                FieldLabel = "PhoneLabel",
                FieldType = TDatasourceFieldTypeEnum.tdfttString,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.tdfttString,
                Disabled = false
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.tdfttPopUri,
                Disabled = false
            });
        }

        protected Fuse5ApiResponse Fuse5ApiRequestData(string aApiCall, int aIndex, int aRequestSize, int aRetries = 0)
        {
            try
            {
                // Only the scheme, port and path are overridden, so any path given in Url is
                // dropped in favour of the API path.
                UriBuilder lUri = new UriBuilder(mSettings.Url);
                lUri.Scheme = "https";
                lUri.Port = 443;
                lUri.Path = "f5api/";
                HttpWebRequest lRequest = WebRequest.Create(lUri.Uri) as HttpWebRequest;
                lRequest.Accept = "application/json";
                lRequest.ContentType = "application/x-www-form-urlencoded; charset=UTF-8";
                lRequest.Method = "POST";
                lRequest.Timeout = 600000; // 10 minutes
                Fuse5ApiRequest lApiRequest = new Fuse5ApiRequest
                {
                    authenticate = new Fuse5ApiAuthenticate
                    {
                        apikey = mSettings.ApiKey
                    },
                    services = new[] {
                        new Fuse5ApiService
                        {
                            call = aApiCall,
                            identifier = new Fuse5ApiAllIdentifier
                            {
                                offset = aIndex.ToString(),
                                limit = aRequestSize.ToString()
                            }
                        }
                    }
                };
                // The body is a single form field named data whose value is the URL-encoded JSON
                // of lApiRequest, with one service call carrying offset and limit.
                byte[] lRequestData = Encoding.UTF8.GetBytes(string.Format("data={0}", HttpUtility.UrlEncode(JsonConvert.SerializeObject(lApiRequest))));
                Stream lRequestStream = lRequest.GetRequestStream();
                lRequestStream.Write(lRequestData, 0, lRequestData.Length);
                lRequestStream.Close();
                // GetResponse throws WebException for error status codes, and the first catch
                // below handles it.
                HttpWebResponse lResponse = lRequest.GetResponse() as HttpWebResponse;
                using (StreamReader sr = new StreamReader(lResponse.GetResponseStream()))
                {
                    string lContent = sr.ReadToEnd();
                    // An empty body returns null without logging or setting Failed; the caller
                    // then fails when GetFuse5ApiResponseData reads the null.
                    if (lContent != "")
                    {
                        JToken lData = JToken.Parse(lContent);
                        if (lData != null)
                        {
                            return lData.ToObject<Fuse5ApiResponse>();
                        }
                    }
                }
            }
            catch (WebException exc)
            {
                // The log line names the call, offset and size, and then adds the status code and
                // body text when the server sent a response.
                string lText = string.Format("Fuse5 Api Request {0} index={1} requestsize={2} throws WebException with status={3}, message=\"{4}\"", aApiCall, aIndex.ToString(), aRequestSize.ToString(), exc.Status, exc.Message);
                HttpWebResponse lResponse = exc.Response as HttpWebResponse;
                if (lResponse != null)
                {
                    int lStatusCode = (int)lResponse.StatusCode;
                    lText += string.Format(", response status code={0}", lStatusCode);
                    using (StreamReader sr = new StreamReader(lResponse.GetResponseStream()))
                    {
                        string lContent = sr.ReadToEnd();
                        lText += string.Format(", content=\"{0}\"", lContent);
                    }
                    FireLogEvent(TDatasourceLogLevelEnum.tdlError, lText);
                    // Retries only on 408, 500, 502 and 504; aRetries counts the retries already
                    // made, so at most three retries follow the first attempt.
                    if (((lStatusCode == (int)HttpStatusCode.RequestTimeout)
                      || (lStatusCode == (int)HttpStatusCode.InternalServerError)
                      || (lStatusCode == (int)HttpStatusCode.BadGateway)
                      || (lStatusCode == (int)HttpStatusCode.GatewayTimeout))
                      && (aRetries < 3))
                    {
                        if (aRetries == 0)
                        {
                            // first retry after one second
                            Thread.Sleep(1000);
                        }
                        else if (aRetries == 1)
                        {
                            // second retry after 10 seconds
                            Thread.Sleep(10000);
                        }
                        else if (aRetries == 2)
                        {
                            // last retry after 60 seconds (one minute)
                            Thread.Sleep(60000);
                        }
                        // Recursive retry after waits of 1, 10 and 60 seconds, for up to four
                        // attempts and about 71 seconds of waiting in total; a retryable error on
                        // the last attempt falls through to Failed.
                        return Fuse5ApiRequestData(aApiCall, aIndex, aRequestSize, aRetries + 1);
                    }
                    // Reached for status codes that are not retried and after retries run out; the
                    // method then returns null.
                    Failed = true;
                }
                else
                {

                    // Failures with no HTTP response, such as connection errors or timeouts, are
                    // logged with exc.Status and are not retried.
                    FireLogEvent(TDatasourceLogLevelEnum.tdlError, lText);
                    Failed = true;
                }
            }
            catch (Exception exc)
            {
                // Covers other errors, such as JSON that cannot be parsed or a Url that UriBuilder
                // rejects.
                string lText = string.Format("Fuse5 Api Request {0} index={1} requestsize={2} throws Exception with message=\"{3}\"", aApiCall, aIndex.ToString(), aRequestSize.ToString(), exc.Message);
                FireLogEvent(TDatasourceLogLevelEnum.tdlError, lText);
                Failed = true;
            }
            return null;
        }

        /// <summary>
        /// Walks the reply from authenticate, to a status of "success", to exactly one service, to
        /// its response and then to its data. It throws InvalidOperationException naming the first
        /// missing piece, and callers catch it and set Failed or return 0. A null argument throws
        /// NullReferenceException in the first check.
        /// </summary>
        private JToken GetFuse5ApiResponseData(Fuse5ApiResponse aApiResponse)
        {
            if (aApiResponse.authenticate != null)
            {
                if (aApiResponse.authenticate.status == "success")
                {
                    if ((aApiResponse.services != null) && (aApiResponse.services.Count() == 1))
                    {
                        Fuse5ApiResponse.Service lService = aApiResponse.services.First();
                        if (lService.response != null)
                        {
                            if (lService.response.data != null)
                            {
                                // Callers index the returned token by "rows" for pages or "total"
                                // for counts.
                                return JToken.FromObject(lService.response.data);
                            }
                            else
                            {
                                throw new InvalidOperationException("Fuse 5 API service response doesn't contain data.");
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException("Fuse 5 API response doesn't contain a service response.");
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Fuse 5 API response contains invalid service data.");
                    }
                }
                else if (aApiResponse.authenticate.error != null)
                {
                    // Passes on the server's error code and message when the reply includes them.
                    throw new InvalidOperationException(string.Format("Fuse 5 API responds with authentication unsuccessfull. Error code={0}, message=\"{1}\"", aApiResponse.authenticate.error.code, aApiResponse.authenticate.error.message));
                }
                else
                {
                    throw new InvalidOperationException("Fuse 5 API responds with authentication unsuccessfull, without error description");
                }
            }
            else
            {
                throw new InvalidOperationException("Fuse 5 API responds without authenticate response.");
            }
        }

        /// <summary>
        /// Each enabled category costs one request, and its count is stored for AddDatasourceRows;
        /// for example, accounts 100, contacts 250 and leads disabled return 350 and leave
        /// mLeadsTotal at 0. Indexes are not reset here.
        /// </summary>
        protected override int? GetTotal()
        {
            int lResult = 0;
            if (mSettings.IncludeAccounts)
            {
                mAccountsTotal = DatasourceRowsAccountsTotal();
                lResult += mAccountsTotal;
            }
            if (mSettings.IncludeContacts)
            {
                mContactsTotal = DatasourceRowsContactsTotal();
                lResult += mContactsTotal;
            }
            if (mSettings.IncludeLeads)
            {
                mLeadsTotal = DatasourceRowsLeadsTotal();
                lResult += mLeadsTotal;
            }
            return lResult;
        }

        protected string MakePopupUrl(string aBaseUrl, string aModule, string aRecord)
        {
            UriBuilder lBuilder = new UriBuilder(aBaseUrl);
            lBuilder.Scheme = "https";
            lBuilder.Port = 443;
            // Appends to the existing path, so a base path needs a trailing slash for index.php to
            // form its own segment; a host-only Url has path "/" and gives "/index.php".
            lBuilder.Path += "index.php";
            // Existing query parameters of the base URL are kept, and the three keys set below
            // overwrite any that have the same name; ToString on the parsed collection encodes it
            // back into a query string.
            NameValueCollection lCollection = HttpUtility.ParseQueryString(lBuilder.Query);
            lCollection["module"] = aModule;
            lCollection["action"] = "DetailView";
            lCollection["record"] = aRecord;
            lBuilder.Query = lCollection.ToString();
            return lBuilder.Uri.ToString();
        }

        /// <summary>
        /// Built like MakePopupUrl, but it targets the account module with AccountsAjax,
        /// quickAccountVoip and the account id in accid.
        /// </summary>
        protected string MakePopupUrlAccount(string aBaseUrl, string aAccountId)
        {
            UriBuilder lBuilder = new UriBuilder(aBaseUrl);
            lBuilder.Scheme = "https";
            lBuilder.Port = 443;
            lBuilder.Path += "index.php";
            NameValueCollection lCollection = HttpUtility.ParseQueryString(lBuilder.Query);
            lCollection["module"] = "Accounts";
            lCollection["action"] = "AccountsAjax";
            lCollection["file"] = "quickAccountVoip";
            lCollection["accid"] = aAccountId;
            lBuilder.Query = lCollection.ToString();
            return lBuilder.Uri.ToString();
        }

        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base runs first, and mSettings stays null until the next line runs; every
            // request and pop-up URL reads it.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            mSettings = JsonConvert.DeserializeObject<TFuse5DatasourceSettings>(aJsonDatasourceSettings);
        }

        private TFuse5DatasourceSettings mSettings;
        /// <summary>
        /// Each index counts the records requested so far in its category, and each total is set by
        /// GetTotal; all start at 0, so nothing is fetched before GetTotal runs.
        /// </summary>
        private int mAccountsIndex = 0;
        private int mAccountsTotal = 0;
        private int mContactsIndex = 0;
        private int mContactsTotal = 0;
        private int mLeadsIndex = 0;
        private int mLeadsTotal = 0;
    }
}

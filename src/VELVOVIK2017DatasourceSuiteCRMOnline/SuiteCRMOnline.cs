/*
 * Imports SuiteCRM contacts through its V8 REST API into the datasource framework of the base
 * class. InitializeDatasource parses the JSON settings, normalizes the URL and fetches a bearer
 * token with a client-credentials Login before any rows are requested. CreateDatasourceFields
 * declares thirteen columns, and ContactRecords fills a string array in that same order.
 * AddDatasourceRows pages through Contacts 500 at a time, and the page counter and end flag
 * persist between calls, so each call resumes where the last one stopped. GetWebResponse attaches
 * the token to each request and logs in again after a 401, up to a retry limit.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using System.Web.Script.Serialization;
using BravaLor;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VELVOVIK2017DatasourceSuiteCRMOnline
{
    /// <summary>
    /// Receives the JSON settings string through Json.NET, so its keys must match these property
    /// names.
    /// </summary>
    public class TSuiteCRMOnlineDatasourceSettings
    {
        public string ClientID { get; set; }

        public string ClientSecret { get; set; }

        /// <summary>
        /// InitializeDatasource rewrites this value to carry a scheme and a trailing slash, and
        /// every endpoint path is appended straight onto it.
        /// </summary>
        public string URL { get; set; }
    }
    // Definition
    class TDatasourceSuiteCRMOnline :TDatasourceBase
    {
        /// <summary>
        /// Set only by InitializeDatasource; ContactRecords and every request read it, so
        /// initialization must run first.
        /// </summary>
        private TSuiteCRMOnlineDatasourceSettings mSettings;


        // Cache
        private string _accessToken = "";
        /// <summary>
        /// One-based page index for the Contacts endpoint. It advances after each non-empty page
        /// and survives across AddDatasourceRows calls.
        /// </summary>
        private int _pageNumber = 1;
        /// <summary>
        /// Once true, through an empty page or a null response, every later AddDatasourceRows call
        /// returns false at once.
        /// </summary>
        private bool finished = false;

        /// <summary>
        /// Initializes the Suite CRM Online Datasource.
        /// </summary>
        /// <param name="aJsonDatasourceSettings">String that contains the client secret and clientid and url of your Suite CRM installation in Json Format.</param>
        /// <param name="aFullImport">True if a full import should be done.</param>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)

        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            mSettings = JsonConvert.DeserializeObject<TSuiteCRMOnlineDatasourceSettings>(aJsonDatasourceSettings);
            // Deserialization yields null for input such as the JSON literal null, and that is
            // reported as invalid settings.
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }
            if (!mSettings.URL.StartsWith("http"))
            {
                mSettings.URL = "https://" + mSettings.URL;
            }
            if (!mSettings.URL.EndsWith("/"))
            {
                mSettings.URL = mSettings.URL + "/";
            }
            // The token is fetched here so the first page request already carries it; a failed
            // login throws and aborts initialization.
            Login();
        }
        protected override void CreateDatasourceFields()
        {
            // The order of these fields must match the record indexes 0 to 12 that ContactRecords
            // fills.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.StringType
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.StringType
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "WorkPhone",
                FieldLabel = "WorkPhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "MobilePhone",
                FieldLabel = "MobilePhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "HomePhone",
                FieldLabel = "HomePhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "OtherPhone",
                FieldLabel = "OtherPhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.Uri
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.StringType
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.EmailAddress
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Address",
                FieldLabel = "Address",
                FieldType = TDatasourceFieldTypeEnum.Address
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "City",
                FieldLabel = "City",
                FieldType = TDatasourceFieldTypeEnum.City
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Country",
                FieldLabel = "Country",
                FieldType = TDatasourceFieldTypeEnum.Country
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Organization",
                FieldLabel = "Organization",
                FieldType = TDatasourceFieldTypeEnum.Organization
            });

        }

        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            return AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);
        }

        /// <summary>
        /// Fetches whole pages until the batch holds aRequestSize rows or paging ends. It returns
        /// true after a normal batch, even one that reached the end, and false when aIndex reached
        /// aTotal, paging had already finished, or an error set Failed.
        /// </summary>
        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // With aTotal null this comparison is false, so no total limit applies.
                if (aIndex >= aTotal)
                {
                    return false;
                }

                if (finished)
                {
                    return false;
                }
                try
                {
                    do
                    {
                        using (WebResponse listResponse =
                               GetWebResponse(mSettings.URL + "Api/V8/module/Contacts?page[number]=" + _pageNumber +
                                              "&page[size]=500"))
                        {
                            // A null response, after failed sign-ins or a non-401 error, ends
                            // paging and marks the import as failed.
                            if (listResponse != null)
                            {
                                using (StreamReader listStream = new StreamReader(listResponse.GetResponseStream()))
                                {
                                    // A response without a "data" member leaves items null, and
                                    // the resulting exception lands in the inner catch, which
                                    // marks the import as failed.
                                    JToken items = JObject.Parse(listStream.ReadToEnd())["data"];
                                    // An empty data array means the requested page lies past the
                                    // last contact.
                                    if (!items.HasValues)
                                    {
                                        finished = true;
                                    }
                                    else
                                    {
                                        foreach (JToken jToken in items)
                                        {

                                            // Explicit string casts turn absent attribute values
                                            // into null, and ContactRecords later maps null to an
                                            // empty string.
                                            string type = (string) jToken["type"];

                                            string id = (string) jToken["id"];
                                            string name = (string) jToken["attributes"]["name"];
                                            string workPhone = (string) jToken["attributes"]["phone_work"];
                                            string mobilePhone = (string) jToken["attributes"]["phone_mobile"];
                                            string homePhone = (string) jToken["attributes"]["phone_home"];
                                            string otherPhone = (string) jToken["attributes"]["phone_other"];
                                            string email = (string) jToken["attributes"]["email"];
                                            string address = (string) jToken["attributes"]["primary_address_street"];
                                            string city = (string) jToken["attributes"]["primary_address_city"];
                                            string country = (string) jToken["attributes"]["primary_address_country"];
                                            string organization = (string) jToken["attributes"]["account_name"];
                                            // A contact with no id, or with all four phone numbers
                                            // empty, is dropped without a row and without
                                            // advancing aIndex.
                                            if (!String.IsNullOrEmpty(id))
                                            {
                                                if (!String.IsNullOrEmpty(workPhone) ||
                                                    !String.IsNullOrEmpty(mobilePhone) ||
                                                    !String.IsNullOrEmpty(homePhone) ||
                                                    !String.IsNullOrEmpty(otherPhone))
                                                {

                                                    aList.Add(ContactRecords(id, name, workPhone, mobilePhone,
                                                        homePhone, otherPhone, email, address, city,
                                                        country, organization, type));
                                                    // aIndex counts only the rows actually added, so the
                                                    // aTotal check compares against kept contacts, not
                                                    // fetched ones.
                                                    aIndex++;
                                                }
                                            }
                                        }

                                        // The page advances even when every contact on it was
                                        // filtered out, so the next loop pass or call never
                                        // refetches it.
                                        this._pageNumber++;
                                        // The page is consumed whole; a full batch ends the call
                                        // between pages, so it may hold more than aRequestSize rows.
                                        if (aList.Count >= aRequestSize)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            else
                            {
                                finished = true;
                                Failed = true;
                            }
                        }

                    } while (!finished);
                }
                catch (Exception ex)
                {
                    // Catches network, parsing and login failures that arise while paging,
                    // including the ArgumentException that a failed re-login in GetWebResponse
                    // throws.
                    FireLogEvent(TDatasourceLogLevelEnum.llError, "Exception while getting records: " + ex.Message);
                    FireLogEvent(TDatasourceLogLevelEnum.llError, "Stacktrace: " + ex.StackTrace);
                    Failed = true;
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Outer guard for anything outside the paging block; it logs at info level only
                // and marks the import as failed.
                FireLogEvent(TDatasourceLogLevelEnum.llInfo, "Exception in AddDatasourceRowsContacts: e=" + ex.Message);
                Failed = true;
                return false;
            }
        }


        /// <summary>
        /// Builds one row for the framework and turns every null or empty input into an empty
        /// string, so no cell is null. The id is stored unchanged and also forms the end of the
        /// detail-view link.
        /// </summary>
        protected string[] ContactRecords(string aId, string aName, string aWorkPhone, string aMobilePhone,
            string aHomePhone,
            string aOtherPhone, string aEmail, string aAddress, string aCity, string aCountry,
            string aOrganization, string aType)

        {
            // Thirteen slots, one per field declared in CreateDatasourceFields.
            string[] record = new string[13];
            record[0] = aId;
            
            String Name;

            if (String.IsNullOrEmpty(aName))
            {
                Name = "";
            }
            else
            {
                Name = aName;
            }
            
            string WorkPhone;

            if (String.IsNullOrEmpty(aWorkPhone))
            {
                WorkPhone = "";
            }
            else
            {
                WorkPhone = aWorkPhone;
            }

            string MobilePhone;
            if (String.IsNullOrEmpty(aMobilePhone))
            {
                MobilePhone = "";
            }
            else
            {
                MobilePhone = aMobilePhone;
            }
               
            string HomePhone;
            if (String.IsNullOrEmpty(aHomePhone))
            {
                HomePhone = "";
            }
            else
            {
                HomePhone = aHomePhone;
            }
            
            string OtherPhone;

            if (String.IsNullOrEmpty(aOtherPhone))
            {
                OtherPhone = "";
            }
            else
            {
                OtherPhone = aOtherPhone;
            }

            String PopUpUri = mSettings.URL + "index.php?action=DetailView&module=Contacts&record="+aId;
            
            string Type;

            if (String.IsNullOrEmpty(aType))
            {
                Type = "";
            }
            else
            {
                Type = aType;
            }
            
            string Email;

            if (String.IsNullOrEmpty(aEmail))
            {
                Email = "";
            }
            else
            {
                Email = aEmail;
            }
            
            
            string Address;

            if (String.IsNullOrEmpty(aAddress))
            {
                Address = "";
            }
            else
            {
                Address = aAddress;
            }
            
            string City;

            if (String.IsNullOrEmpty(aCity))
            {
                City = "";
            }
            else
            {
                City = aCity;
            }
            
            string Country;

            if (String.IsNullOrEmpty(aCountry))
            {
                Country = "";
            }
            else
            {
                Country = aCountry;
            }
            
            string Organization;

            if (String.IsNullOrEmpty(aOrganization))
            {
                Organization = "";
            }
            else
            {
                Organization = aOrganization;
            }

        

            // Indexes 1 to 12 follow the field declaration order after Identifier at index 0.
            record[1] = Name;
            record[2] = WorkPhone;
            record[3] = MobilePhone;
            record[4] = HomePhone;
            record[5] = OtherPhone;
            record[6] = PopUpUri;
            record[7] = Type;
            record[8] = Email;
            record[9] = Address;
            record[10] = City;
            record[11] = Country;
            record[12] = Organization;
            
            return record;
            
        }

        /// <summary>
        /// Posts client-credentials JSON to the access_token endpoint and stores the returned token
        /// in _accessToken for GetWebResponse. It is called from InitializeDatasource and again
        /// after each retried 401.
        /// </summary>
        private void Login()

        {
            HttpWebRequest httpWebRequest =
                (HttpWebRequest) WebRequest.Create(mSettings.URL + "Api/access_token"); // for v8 API

            // Set type to POST
            httpWebRequest.ContentType = "application/json";
            httpWebRequest.Method = "POST";
            // The anonymous type's property names become the JSON keys grant_type, client_id and
            // client_secret.
            string JsonData = new JavaScriptSerializer().Serialize(new
            {
                grant_type = "client_credentials",
                client_id = mSettings.ClientID,
                client_secret = mSettings.ClientSecret
            });

            // Write the JSON document into the POST request payload
            using (StreamWriter sw = new StreamWriter(httpWebRequest.GetRequestStream()))
                sw.Write(JsonData);
            // Only reading the response is guarded, so a WebException raised while writing the
            // request body propagates without this logging.
            try
            {
                using (StreamReader srr = new StreamReader(httpWebRequest.GetResponse().GetResponseStream()))
                {
                    // The whole token value replaces any earlier one, so later requests pick up
                    // the new token.
                    JToken token = JObject.Parse(srr.ReadToEnd())["access_token"];
                    _accessToken = token.ToString();
                }
            }
            catch (WebException ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.llInfo, String.Format("WebException: {0}", ex.Message));

                // ex.Response is null when no HTTP response arrived, so the status code is logged
                // only when one exists.
                HttpWebResponse httpResponse = ex.Response as HttpWebResponse; // HTTPWebException type.
                if (httpResponse != null)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.llError,
                        String.Format("Http Status Code: {0}", httpResponse.StatusCode));
                }
                // Every WebException here becomes an ArgumentException, which aborts
                // InitializeDatasource or escapes GetWebResponse.
                throw new ArgumentException("Unable to get accesstoken.");
            }
        }

        /// <summary>
        /// Sends an authorized GET and returns the response, which the caller must dispose. It
        /// returns null when attempts stop without a response.
        /// </summary>
        protected WebResponse GetWebResponse(string aUrl, int aRetries = 3)
        {

            // Counts 401 replies. With aRetries 3, the first two 401s each trigger Login and
            // another request, and the third ends the loop, so there are at most three requests
            // and two re-logins.
            int amountRetries = 0;
            bool retry = true;
            WebResponse webResponse = null;
            do
            {
                // Each attempt builds a fresh request because an HttpWebRequest cannot be resent,
                // and so the header picks up a token that Login just refreshed.
                HttpWebRequest request = (HttpWebRequest) WebRequest.Create(aUrl);
                request.Headers.Add("Authorization", "Bearer " + this._accessToken);
                request.Accept = "application/json";
                try
                {
                    webResponse = request.GetResponse();
                    retry = false;
                }
                catch (WebException ex)
                {

                    FireLogEvent(TDatasourceLogLevelEnum.llInfo, String.Format("WebException: {0}", ex.Message));

                    HttpWebResponse httpResponse = ex.Response as HttpWebResponse; // HTTPWebException type.
                    FireLogEvent(TDatasourceLogLevelEnum.llError,
                        String.Format("Http Status Code: {0}", httpResponse.StatusCode));

                    // Only a 401 means an expired or rejected token, and that is the only case
                    // where a new login can help.
                    if (httpResponse.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        amountRetries++;
                        if (amountRetries < aRetries)
                        {
                            retry = true;
                            // If this Login throws, the exception leaves this method and reaches
                            // the caller's catch instead of the retry loop.
                            Login();
                        }
                        else
                        {
                            retry = false;
                            FireLogEvent(TDatasourceLogLevelEnum.llInfo,
                                String.Format("Maximum amount of authorization attempts reached."));
                        }
                    }
                    else
                    {
                        // Any status other than 401 is not retried. The method returns null, and
                        // the caller marks the import as failed.
                        retry = false;
                    }
                    // The error response holds the connection, so it is closed before the next
                    // attempt or the return.
                    httpResponse.Close();
                }
            } while (retry);
            // Still null when the loop ended on an error, because webResponse is assigned only by
            // a successful GetResponse.
            return webResponse;
        }
    }


}

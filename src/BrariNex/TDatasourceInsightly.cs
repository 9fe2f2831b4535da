/*
 * Imports contacts, organisations and leads from the Insightly v3.0 REST API as flat rows of
 * phone-directory fields. InitializeDatasource reads the settings, builds the Basic authorization
 * value and checks it with one test request before any paging starts. The base class then calls
 * AddDatasourceRows again and again. Each call pages through contacts, then organisations, then
 * leads via GetWebResponse, and ContactRecords turns each usable record into a row whose slot
 * order follows the fields declared in CreateDatasourceFields. Per-kind skip counters and finished
 * flags carry the paging position from one call to the next.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using BravaLor.Datasource2;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrariNex
{
    /// <summary>
    /// Paging state lives in private fields that no member resets, so it carries over between
    /// AddDatasourceRows calls on the same instance.
    /// </summary>
    public class TDatasourceInsightly : TDatasourceBase
    {
        private TInsightlyDatasourceSettings mSettings;
        /// <summary>
        /// Set in InitializeDatasource and read by Login and GetWebResponse, so both need
        /// initialization to have run first.
        /// </summary>
        private string encodedApiKey;
        /// <summary>
        /// The skip counters count every record received, including ones the phone filter drops, so
        /// they stay equal to the API's record offsets.
        /// </summary>
        private int _contactsToSkip = 0;
        private int _organisationsToSkip = 0;
        private int _leadsToSkip = 0;
        /// <summary>
        /// A finished flag is set on an empty page or on any exception, and nothing clears it
        /// again.
        /// </summary>
        private bool _finishedContacts = false;
        private bool _finishedOrganisations = false;
        private bool _finishedLeads = false;
        /// <summary>
        /// Page size sent as the top parameter of every list request.
        /// </summary>
        private int _responseSize = 500;

        /// <summary>
        /// The list can grow past aRequestSize because a whole page is added at once: with
        /// aRequestSize 100 and an empty list, one contacts page of 500 records may add up to 500
        /// rows, and then every loop stops. A later kind is only queried in a call where the
        /// earlier kinds finish before the list fills. aTotal is only passed on to progress events.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {

            try
            {
                while ((aList.Count < aRequestSize) && !_finishedContacts)
                {
                    AddDatasourceRowsContacts(aList);
                    // The progress figure is records fetched across all three kinds, not rows
                    // kept.
                    FireProgressInfoEvent(TDatasourceStatusEnum.InProgress, _contactsToSkip + _organisationsToSkip + _leadsToSkip, aTotal);
                }

            }
            catch (Exception ex)
            {
                // Any failure ends this kind for the rest of the import, and the loop moves on to
                // the next kind instead of retrying; a failed request also fails the import.
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Contacts: " + ex.Message);
                _finishedContacts = true;
            }

            try
            {
                while ((aList.Count < aRequestSize) && !_finishedOrganisations)
                {
                    AddDatasourceRowsOrganizations(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.InProgress, _contactsToSkip + _organisationsToSkip + _leadsToSkip, aTotal);
                }

            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Organisations: " + ex.Message);
                _finishedOrganisations = true;
            }

            try
            {
                while ((aList.Count < aRequestSize) && !_finishedLeads)
                {
                    AddDatasourceRowsLeads(aList);
                    FireProgressInfoEvent(TDatasourceStatusEnum.InProgress, _contactsToSkip + _organisationsToSkip + _leadsToSkip, aTotal);
                }

            }
            catch (Exception ex)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, "Error querying Leads: " + ex.Message);
                _finishedLeads = true;
            }

            // aIndex reports records fetched, not rows added: 500 contacts fetched with 320 kept
            // gives aIndex 500.
            aIndex = _contactsToSkip + _organisationsToSkip + _leadsToSkip;
            // Stays true while any kind may still have pages, and becomes false once all three are
            // finished, even in a call that still added rows.
            return !_finishedContacts || !_finishedOrganisations || !_finishedLeads;
        }

        protected void AddDatasourceRowsContacts(List<string[]> aList)
        {
            // The offset grows by page: after two full pages the third request asks for
            // skip=1000&top=500.
            string page_url = "https://api.insightly.com/v3.0/Contacts?skip=" + _contactsToSkip + "&top=" + _responseSize;
            // GetWebResponse fails the import and returns null when the request fails, and the next
            // line then throws; AddDatasourceRows catches that and finishes contacts.
            WebResponse page_response = GetWebResponse(page_url);

            using (Stream page_stream = page_response.GetResponseStream())
            using (StreamReader reader = new StreamReader(page_stream))
            {
                // JArray.Parse throws when the body is not a JSON array; AddDatasourceRows catches
                // that and ends contacts.
                JArray all_records = JArray.Parse(reader.ReadToEnd());
                // Only an empty array ends paging, so a short last page still costs one more
                // request that comes back empty.
                if (all_records.HasValues)
                {
                    foreach (var record in all_records)
                    {
                        string type = "Contact";
                        // A missing property casts to null, which the checks below treat like an
                        // empty string.
                        string id = (string)record["CONTACT_ID"];
                        // Null parts join as empty text, so a record with neither name gives " ",
                        // which is not empty and is kept as the display name.
                        string name = (string)record["FIRST_NAME"] + " " + (string)record["LAST_NAME"];
                        string workPhone = (string)record["PHONE"];
                        string mobilePhone = (string)record["PHONE_MOBILE"];
                        string homePhone = (string)record["PHONE_HOME"];
                        string otherPhone = (string)record["PHONE_OTHER"];
                        string assistantPhone = (string)record["PHONE_ASSISTANT"];
                        string email = (string)record["EMAIL_ADDRESS"];
                        string address = (string)record["ADDRESS_MAIL_STREET"];
                        string city = (string)record["ADDRESS_MAIL_CITY"];
                        string country = (string)record["ADDRESS_MAIL_COUNTRY"];
                        string organisation = "";

                        // A record is kept only with an id and at least one phone number; dropped
                        // records still count toward the skip offset below.
                        if (!String.IsNullOrEmpty(id) && (
                            !String.IsNullOrEmpty(workPhone) || !String.IsNullOrEmpty(mobilePhone) ||
                            !String.IsNullOrEmpty(homePhone) || !String.IsNullOrEmpty(otherPhone) ||
                            !String.IsNullOrEmpty(assistantPhone)
                            ))
                        {
                            aList.Add(
                                ContactRecords
                                (id, name, workPhone, mobilePhone, homePhone, otherPhone, assistantPhone, email, address, city, country, organisation, type));
                        }
                    }
                    // Advancing by the number received rather than by _responseSize keeps the
                    // offset right after a short page.
                    _contactsToSkip += all_records.Count;
                }
                else
                {
                    _finishedContacts = true;
                }
            }
        }

        /// <summary>
        /// Organisations map only PHONE and fill the other phone slots with empty text, so the
        /// filter reduces to an id plus PHONE. The address comes from the billing fields.
        /// </summary>
        protected void AddDatasourceRowsOrganizations(List<string[]> aList)
        {
            string page_url = "https://api.insightly.com/v3.0/Organisations?skip=" + _organisationsToSkip + "&top=" + _responseSize;
            WebResponse page_response = GetWebResponse(page_url);

            using (Stream page_stream = page_response.GetResponseStream())
            using (StreamReader reader = new StreamReader(page_stream))
            {
                JArray all_records = JArray.Parse(reader.ReadToEnd());
                if (all_records.HasValues)
                {
                    foreach (var record in all_records)
                    {
                        string type = "Organisation";
                        string id = (string)record["ORGANISATION_ID"];
                        string name = (string)record["ORGANISATION_NAME"];
                        string workPhone = (string)record["PHONE"];
                        string mobilePhone = "";
                        string homePhone = "";
                        string otherPhone = "";
                        string assistantPhone = "";
                        string email = "";
                        string address = (string)record["ADDRESS_BILLING_STREET"];
                        string city = (string)record["ADDRESS_BILLING_CITY"];
                        string country = (string)record["ADDRESS_BILLING_COUNTRY"];
                        string organisation = "";

                        if (!String.IsNullOrEmpty(id) && (
                            !String.IsNullOrEmpty(workPhone) || !String.IsNullOrEmpty(mobilePhone) ||
                            !String.IsNullOrEmpty(homePhone) || !String.IsNullOrEmpty(otherPhone) ||
                            !String.IsNullOrEmpty(assistantPhone)
                            ))
                        {
                            aList.Add(
                                ContactRecords
                                (id, name, workPhone, mobilePhone, homePhone, otherPhone, assistantPhone, email, address, city, country, organisation, type));
                        }
                    }
                    // Counts every organisation received, kept or dropped, so the next request
                    // starts after this page.
                    _organisationsToSkip += all_records.Count;
                }
                else
                {
                    _finishedOrganisations = true;
                }
            }
        }

        /// <summary>
        /// Leads can pass the filter with either PHONE or MOBILE, and unlike the other kinds they
        /// carry an organisation name.
        /// </summary>
        protected void AddDatasourceRowsLeads(List<string[]> aList)
        {
            string page_url = "https://api.insightly.com/v3.0/Leads?skip=" + _leadsToSkip + "&top=" + _responseSize;
            WebResponse page_response = GetWebResponse(page_url);

            using (Stream page_stream = page_response.GetResponseStream())
            using (StreamReader reader = new StreamReader(page_stream))
            {
                JArray all_records = JArray.Parse(reader.ReadToEnd());
                if (all_records.HasValues)
                {
                    foreach (var record in all_records)
                    {
                        string type = "Lead";
                        string id = (string)record["LEAD_ID"];
                        string name = (string)record["FIRST_NAME"] + " " + (string)record["LAST_NAME"];
                        string workPhone = (string)record["PHONE"];
                        string mobilePhone = (string)record["MOBILE"];
                        string homePhone = "";
                        string otherPhone = "";
                        string assistantPhone = "";
                        string email = (string)record["EMAIL"];
                        string address = (string)record["ADDRESS_STREET"];
                        string city = (string)record["ADDRESS_CITY"];
                        string country = (string)record["ADDRESS_COUNTRY"];
                        // The only kind that fills the Organization slot; contacts and
                        // organisations send empty text there.
                        string organisation = (string)record["ORGANISATION_NAME"];

                        if (!String.IsNullOrEmpty(id) && (
                            !String.IsNullOrEmpty(workPhone) || !String.IsNullOrEmpty(mobilePhone) ||
                            !String.IsNullOrEmpty(homePhone) || !String.IsNullOrEmpty(otherPhone) ||
                            !String.IsNullOrEmpty(assistantPhone)
                            ))
                        {
                            aList.Add(
                                ContactRecords
                                (id, name, workPhone, mobilePhone, homePhone, otherPhone, assistantPhone, email, address, city, country, organisation, type));
                        }
                    }
                    // Counts every lead received, kept or dropped, so the next request starts
                    // after this page.
                    _leadsToSkip += all_records.Count;
                }
                else
                {
                    _finishedLeads = true;
                }
            }
        }

        /// <summary>
        /// Declares the 14 columns in the same order as the indices 0 to 13 that ContactRecords
        /// fills, so adding, removing or moving a field means changing both methods together.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Identifier",
                FieldLabel = "Identifier",
                FieldType = TDatasourceFieldTypeEnum.String,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "DisplayName",
                FieldLabel = "DisplayName",
                FieldType = TDatasourceFieldTypeEnum.DisplayName,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "WorkPhone",
                FieldLabel = "WorkPhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
            });

            AddDatasourceField(new TDatasourceField
            {
                Identifier = "MobilePhone",
                FieldLabel = "MobilePhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "HomePhone",
                FieldLabel = "HomePhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "OtherPhone",
                FieldLabel = "OtherPhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "AssistantPhone",
                FieldLabel = "AssistantPhone",
                FieldType = TDatasourceFieldTypeEnum.PhoneNumber,
            });
            // Filled with the detail-page link that ContactRecords builds in slot 7.
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "PopUpUri",
                FieldLabel = "PopUpUri",
                FieldType = TDatasourceFieldTypeEnum.URL,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Type",
                FieldLabel = "Type",
                FieldType = TDatasourceFieldTypeEnum.String,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Email",
                FieldLabel = "Email",
                FieldType = TDatasourceFieldTypeEnum.EmailAddress,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Address",
                FieldLabel = "Address",
                FieldType = TDatasourceFieldTypeEnum.AddressLine,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "City",
                FieldLabel = "City",
                FieldType = TDatasourceFieldTypeEnum.AddressCity,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Country",
                FieldLabel = "Country",
                FieldType = TDatasourceFieldTypeEnum.AddressCountry,
            });
            AddDatasourceField(new TDatasourceField
            {
                Identifier = "Organization",
                FieldLabel = "Organization",
                FieldType = TDatasourceFieldTypeEnum.Organization,
            });
        }

        /// <summary>
        /// Every text argument except the id becomes "" when null or empty, so rows hold no nulls
        /// there. The id is stored as passed, and each caller checks it is non-empty before
        /// calling.
        /// </summary>
        protected string[] ContactRecords(
            string aId, string aName, string aWorkPhone, string aMobilePhone,
            string aHomePhone, string aOtherPhone, string aAssistantPhone,
            string aEmail, string aAddress, string aCity, string aCountry,
            string aOrganisation, string aType
            )
        {
            // Fourteen slots, one for each field declared in CreateDatasourceFields.
            string[] stringRecord = new string[14];
            stringRecord[0] = aId;
            if (String.IsNullOrEmpty(aName))
            {
                stringRecord[1] = "";
            }
            else
            {
                stringRecord[1] = aName;
            }
            if (String.IsNullOrEmpty(aWorkPhone))
            {
                stringRecord[2] = "";
            }
            else
            {
                stringRecord[2] = aWorkPhone;
            }
            if (String.IsNullOrEmpty(aMobilePhone))
            {
                stringRecord[3] = "";
            }
            else
            {
                stringRecord[3] = aMobilePhone;
            }
            if (String.IsNullOrEmpty(aHomePhone))
            {
                stringRecord[4] = "";
            }
            else
            {
                stringRecord[4] = aHomePhone;
            }
            if (String.IsNullOrEmpty(aOtherPhone))
            {
                stringRecord[5] = "";
            }
            else {
                stringRecord[5] = aOtherPhone;
            }
            if (String.IsNullOrEmpty(aAssistantPhone))
            {
                stringRecord[6] = "";
            }
            else
            {
                stringRecord[6] = aAssistantPhone;
            }
            // Built from the type and id without checking either: type "Lead" with id "42" gives a
            // path ending in Lead/?blade=/details/Lead/42.
            stringRecord[7] = "https://crm.na1.insightly.com/list/" + aType + "/?blade=/details/" + aType + "/" + aId;
            if (String.IsNullOrEmpty(aType))
            {
                stringRecord[8] = "";
            }
            else
            {
                stringRecord[8] = aType;
            }
            if (String.IsNullOrEmpty(aEmail))
            {
                stringRecord[9] = "";
            }
            else
            {
                stringRecord[9] = aEmail;
            }
            if (String.IsNullOrEmpty(aAddress))
            {
                stringRecord[10] = "";
            }
            else
            {
                stringRecord[10] = aAddress;
            }
            if (String.IsNullOrEmpty(aCity))
            {
                stringRecord[11] = "";
            }
            else
            {
                stringRecord[11] = aCity;
            }
            if (String.IsNullOrEmpty(aCountry))
            {
                stringRecord[12] = "";
            }
            else
            {
                stringRecord[12] = aCountry;
            }
            if (String.IsNullOrEmpty(aOrganisation))
            {
                stringRecord[13] = "";
            }
            else
            {
                stringRecord[13] = aOrganisation;
            }

            return stringRecord;
        }

        /// <summary>
        /// The steps run in order: base setup, settings, encoded key, then Login, which needs the
        /// key and throws to stop initialization when the key is rejected.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);
            mSettings = JsonConvert.DeserializeObject<TInsightlyDatasourceSettings>(aJsonDatasourceSettings);
            // Deserialization returns null for JSON text such as "null"; malformed JSON makes
            // DeserializeObject throw instead.
            if (mSettings == null)
            {
                throw new ArgumentException("Invalid settings.");
            }

            // A settings object without apiKey leaves it null, and GetBytes then throws
            // ArgumentNullException.
            byte[] plainTextBytes = Encoding.UTF8.GetBytes(mSettings.apiKey);
            // The header value is the Base64 of the key alone, with no separator or password: key
            // "abc" becomes "YWJj".
            encodedApiKey = Convert.ToBase64String(plainTextBytes);

            Login();
        }

        /// <summary>
        /// Asks for one contact as a cheap check that the key is accepted, before any paging
        /// begins.
        /// </summary>
        private void Login()
        {
            var request = (HttpWebRequest)WebRequest.Create("https://api.insightly.com/v3.0/Contacts?top=1");
            request.ContentType = "application/json";
            request.Method = "GET";
            request.Headers.Add("Authorization", "Basic " + encodedApiKey);

            try
            {
                // Only success or failure matters; the response is closed at once so that its
                // connection is free for the requests that follow.
                request.GetResponse().Close();
            }
            catch (WebException we)
            {
                // Only WebException is mapped here; other exception types pass up from
                // InitializeDatasource unchanged.
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("WebException: {0}", we.Message));
                var errorResponse = we.Response as HttpWebResponse;
                // When there is no HTTP response at all, errorResponse is null and the status code
                // is logged as blank.
                FireLogEvent(TDatasourceLogLevelEnum.Debug, string.Format("Http Status Code: {0}", errorResponse?.StatusCode));
                // Turns any rejected request into an ArgumentException, so a bad key stops
                // initialization.
                throw new ArgumentException("Unable to validate apikey.");
            }
        }

        /// <summary>
        /// Failures are logged, fail the import and return null instead of throwing. aRetries is
        /// not used, so each request is tried only once.
        /// </summary>
        protected WebResponse GetWebResponse(string aUrl, int aRetries = 3)
        {
            var request = (HttpWebRequest)WebRequest.Create(aUrl);
            request.Headers.Add("Authorization", "Basic " + encodedApiKey);
            // Asks for JSON because the callers parse each response body as a JSON array.
            request.Accept = "application/json";

            WebResponse response = null;

            try
            {
                response = request.GetResponse();
            }
            catch (WebException we)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("WebException: {0}", we.Message));
                var errorResponse = we.Response as HttpWebResponse;
                FireLogEvent(TDatasourceLogLevelEnum.Debug, string.Format("Http Status Code: {0}", errorResponse?.StatusCode));
                // Marks the whole import as failed through the base class, while paging of the
                // current kind stops through the exception that follows.
                Failed = true;
            }

            return response;
        }
    }
}

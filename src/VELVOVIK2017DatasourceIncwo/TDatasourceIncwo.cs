/*
 * Imports contacts from an Incwo server's XML REST interface into the datasource framework as rows
 * of eleven text columns. InitializeDatasource must run first: it reads the JSON settings, builds
 * the Basic authorization value and splits the server address into a base URL and an application
 * number. On the first batch call, getContactIDs pages through the contact list and stores every
 * ID. Each batch call then fetches contacts one at a time by ID through incwoWebRequest and turns
 * every non-empty phone number into one row via ContactRecords. The ID list, a position counter
 * and a page counter stay on the instance between calls, so each batch resumes where the last one
 * stopped.
 */
using BravaLor.Datasource2;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace VELVOVIK2017DatasourceIncwo
{
    /// <summary>
    /// Filled by JsonConvert from the datasource's JSON settings in InitializeDatasource, which
    /// also rewrites ServerAddress into its normalized form.
    /// </summary>
    public class TIncwoDatasourceSettings
    {
        // User Name used to access Incwo.
        public string UserName { get; set; }
        // Password used to access Incwo.
        public string PassWord { get; set; }
        // Server address at Incwo.
        public string ServerAddress { get; set; }
    }
    public class TDatasourceIncwo : TDatasourceBase
    {
        private TIncwoDatasourceSettings mSettings; // Credentials and server address of the datasource.
        /// <summary>
        /// Base64 of the UTF-8 bytes of "user:password", built once in InitializeDatasource and
        /// sent by incwoWebRequest on every request.
        /// </summary>
        private string _basicAuthHeader;
        /// <summary>
        /// Last path segment of the normalized ServerAddress; only used to build the pop-up link in
        /// ContactRecords.
        /// </summary>
        private string _applicationNumber;
        /// <summary>
        /// Normalized ServerAddress with its last path segment removed.
        /// </summary>
        private string _baseUrl;
        /// <summary>
        /// Index in contactIDs of the next contact to fetch; it is never reset, so each batch call
        /// continues from the previous one.
        /// </summary>
        private int _contactCounter;
        /// <summary>
        /// Next contact-list page to request; it starts at 1 and is only advanced by getContactIDs.
        /// </summary>
        private int _pageCounter = 1;
        /// <summary>
        /// Stays null until the first batch call fills it; the null check is what makes the ID
        /// fetch happen only once.
        /// </summary>
        private List<string> contactIDs;
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList) => AddDatasourceRowsContacts(ref aIndex, aRequestSize, aTotal, aList);

        protected bool AddDatasourceRowsContacts(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            // Catches whatever the inner handlers let through, logs it at the Exceptions level
            // rather than Error and abandons the import.
            try
            {
                // We're already done.
                if (aTotal.HasValue && aIndex >= aTotal.Value)
                    return false;
                // If getContactIDs throws, for example on a failed page request, the import is
                // abandoned instead of working from a partial ID list.
                try
                {
                    // Fetched once, on the first batch; _contactCounter then walks through the
                    // list across batches.
                    if (contactIDs == null)
                        getContactIDs();
                }
                catch (Exception e)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Exception while getting contactIDs: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Stacktrace: {0}", e.StackTrace));
                    Failed = true; // Abandon import.
                    return false;
                }
                // We ran out of records, or there are none.
                if (_contactCounter >= contactIDs.Count)
                    return false;
                // Rows are produced per phone number, not per contact, so aIndex and the aList
                // count grow by a contact's number of non-empty phones, which may be zero.
                try
                {
                    // Get batches of records.
                    do
                    {
                        // Get the record.
                        string id = contactIDs[_contactCounter];

                        WebResponse response = incwoWebRequest(mSettings.ServerAddress + "/contacts/" + id + ".xml");
                        // A null response means the request failed and was already logged; the
                        // contact then yields no rows, but the counter still advances, so it is
                        // skipped for good.
                        if (response != null)
                        {
                            using (Stream stream = response.GetResponseStream())
                            {
                                // A missing "contact" root makes this null, and the next line's
                                // access then throws into the outer catch, which abandons the
                                // import.
                                XElement contact = XDocument.Load(stream).Element("contact");
                                // Get the data we want.
                                string fullname = (string)contact.Element("first_last_name");
                                string type = (string)contact.Element("contact_type");
                                string organization = (string)contact.Element("firm_name");
                                string email;
                                try
                                {
                                    // The item with type_id 27 is tried first. Single throws when
                                    // there are none or several, and so does the int cast when an
                                    // item has no type_id; any of these falls through to type_id
                                    // 28 and finally to an empty email.
                                    email = contact.Descendants("contact_items").Descendants("contact_item")
                                        .Where(item => ((int)item.Element("type_id")) == 27).Single().Element("value").Value;
                                }
                                catch
                                {
                                    try
                                    {
                                        email = contact.Descendants("contact_items").Descendants("contact_item")
                                        .Where(item => ((int)item.Element("type_id")) == 28).Single().Element("value").Value;
                                    }
                                    catch
                                    {
                                        email = "";
                                    }
                                }
                                string address1, address2, city, country;
                                try
                                {
                                    // Address type 21 is preferred. If it is missing or
                                    // duplicated, or lacks any of the four elements (Value on a
                                    // null element throws), the code falls back to exactly one
                                    // address of type 20 or 22.
                                    XElement address = contact.Descendants("contact_addresses").Descendants("contact_address")
                                        .Where(item => ((int)item.Element("address_type")) == 21).Single();
                                    address1 = address.Element("street_address").Value;
                                    address2 = address.Element("street_address2").Value;
                                    city = address.Element("city").Value;
                                    country = address.Element("country").Value;
                                }
                                catch
                                {
                                    try
                                    {
                                        XElement address = contact.Descendants("contact_addresses").Descendants("contact_address")
                                        .Where(item => ((int)item.Element("address_type")) == 20 || ((int)item.Element("address_type")) == 22).Single();
                                        address1 = address.Element("street_address").Value;
                                        address2 = address.Element("street_address2").Value;
                                        city = address.Element("city").Value;
                                        country = address.Element("country").Value;
                                    }
                                    catch
                                    {
                                        address1 = "";
                                        address2 = "";
                                        city = "";
                                        // With no usable address, only the contact-level country
                                        // is kept; a missing element casts to null, which
                                        // ContactRecords turns into "".
                                        country = (string)contact.Element("country");
                                    }
                                }
                                //Phone numbers
                                try
                                {
                                    // One try covers the whole enumeration, so if a later item
                                    // throws, for example one without type_id, the rows already
                                    // added for earlier phones stay and the remaining phones are
                                    // dropped.
                                    foreach(string phonenumber in contact.Descendants("contact_items").Descendants("contact_item")
                                        .Where(item => ((int)item.Element("type_id")) == 24 || ((int)item.Element("type_id")) == 88 || ((int)item.Element("type_id")) == 554 || ((int)item.Element("type_id")) == 23)
                                        .Select(item => item.Element("value").Value))
                                    {
                                        if (!string.IsNullOrEmpty(phonenumber))
                                        {
                                            // Each phone row repeats the contact's name, type,
                                            // email, address and organization.
                                            aList.Add(ContactRecords(id, fullname, phonenumber, type, email, address1, address2, city, country, organization));
                                            aIndex++;
                                        }
                                    }
                                }
                                catch {
                                    //No Phones
                                }
                            }
                        }
                        _contactCounter++; // For next batch.
                        // A batch ends only between contacts, so it may hold more than
                        // aRequestSize rows.
                        if (aList.Count >= aRequestSize)
                            return true;
                    } while (_contactCounter < contactIDs.Count);
                }
                catch (Exception e)
                {
                    FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Exception while getting records: {0}", e.Message));
                    FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format("Stacktrace: {0}", e.StackTrace));
                    Failed = true; // Abandon import.
                    return false;
                }
                // Reached when the last contact is processed before the batch fills; the next call
                // then returns false at the counter check above.
                return true;
            }
            catch (Exception e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Exceptions, "Exception in AddDatasourceRowsContacts: e=" + e.Message);
                Failed = true; // Abandon import.
                return false;
            }
        }

        /// <summary>
        /// Builds one row whose indices match the field order declared in CreateDatasourceFields;
        /// every optional value that is null or empty becomes "".
        /// </summary>
        protected string[] ContactRecords(string aId, string aName, string aPhone, string aType, string aEmail, string aAddress1, string aAddress2, string aCity, string aCountry, string aOrganization)
        {
            // Eleven slots, one per field declared in CreateDatasourceFields.
            string[] row = new string[11];
            row[0] = aId;
            if (string.IsNullOrEmpty(aName))
                row[1] = "";
            else
                row[1] = aName;
            row[2] = aPhone;
            row[3] = _baseUrl + "/contacts/show/" + _applicationNumber + "/" + aId;
            if (string.IsNullOrEmpty(aType))
                row[4] = "";
            else
                row[4] = aType;
            if (string.IsNullOrEmpty(aEmail))
                row[5] = "";
            else
                row[5] = aEmail;
            if (string.IsNullOrEmpty(aAddress1))
                row[6] = "";
            else
                row[6] = aAddress1;
            if (string.IsNullOrEmpty(aAddress2))
                row[7] = "";
            else
                row[7] = aAddress2;
            if (string.IsNullOrEmpty(aCity))
                row[8] = "";
            else
                row[8] = aCity;
            if (string.IsNullOrEmpty(aCountry))
                row[9] = "";
            else
                row[9] = aCountry;
            if (string.IsNullOrEmpty(aOrganization))
                row[10] = "";
            else
                row[10] = aOrganization;
            return row;
        }

        /// <summary>
        /// The order of these calls must match the row indices in ContactRecords, from Identifier
        /// at 0 to Organisation at 10; a field added or moved here needs the same change there.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            // Define the fields that has to be available in the datasource.
            // Basically this identifies the columns of the datasource. 
            AddDatasourceField(new TDatasourceField() { Identifier = "Identifier", FieldLabel = "Identifier", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "DisplayName", FieldLabel = "DisplayName", FieldType = TDatasourceFieldTypeEnum.String });
            AddDatasourceField(new TDatasourceField() { Identifier = "Phone", FieldLabel = "Phone", FieldType = TDatasourceFieldTypeEnum.Phone });
            AddDatasourceField(new TDatasourceField() { Identifier = "PopUpUri", FieldLabel = "PopUpUri", FieldType = TDatasourceFieldTypeEnum.Url });
            AddDatasourceField(new TDatasourceField() { Identifier = "Type", FieldLabel = "Type", FieldType = TDatasourceFieldTypeEnum.Text });
            AddDatasourceField(new TDatasourceField() { Identifier = "Email", FieldLabel = "Email", FieldType = TDatasourceFieldTypeEnum.Email });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address1", FieldLabel = "Address1", FieldType = TDatasourceFieldTypeEnum.Memo });
            AddDatasourceField(new TDatasourceField() { Identifier = "Address2", FieldLabel = "Address2", FieldType = TDatasourceFieldTypeEnum.Memo });
            AddDatasourceField(new TDatasourceField() { Identifier = "City", FieldLabel = "City", FieldType = TDatasourceFieldTypeEnum.City });
            AddDatasourceField(new TDatasourceField() { Identifier = "Country", FieldLabel = "Country", FieldType = TDatasourceFieldTypeEnum.Country });
            AddDatasourceField(new TDatasourceField() { Identifier = "Organisation", FieldLabel = "Organisation", FieldType = TDatasourceFieldTypeEnum.Organization });
        }

        /// <summary>
        /// Must run before any batch call, since every request and link depends on the values set
        /// here.
        /// </summary>
        protected override void InitializeDatasource(string aJsonDatasourceSettings, bool aFullImport)
        {
            // The base initialization runs first, before the settings are parsed here.
            base.InitializeDatasource(aJsonDatasourceSettings, aFullImport);

            // Invalid JSON throws from JsonConvert, while the literal "null" yields null and is
            // rejected below.
            mSettings = JsonConvert.DeserializeObject<TIncwoDatasourceSettings>(aJsonDatasourceSettings);

            if (mSettings == null)
                throw new ArgumentException("Invalid settings.");

            // Incwo uses basic authentication.
            var userNamePassword = Encoding.UTF8.GetBytes(mSettings.UserName + ":" + mSettings.PassWord);
            // Sent later as "Basic " plus this value in the Authorization header.
            _basicAuthHeader = Convert.ToBase64String(userNamePassword);
            if (mSettings.ServerAddress.EndsWith("/"))
            {
                mSettings.ServerAddress = mSettings.ServerAddress.Remove(mSettings.ServerAddress.Length - 1);
            }
            if (!mSettings.ServerAddress.StartsWith("http"))
            {
                mSettings.ServerAddress = "https://" + mSettings.ServerAddress;
            }
            _applicationNumber = mSettings.ServerAddress.Substring(mSettings.ServerAddress.LastIndexOf('/') + 1);
            _baseUrl = mSettings.ServerAddress.Substring(0, mSettings.ServerAddress.LastIndexOf('/'));
        }

        /// <summary>
        /// Requests pages starting at _pageCounter and stops after the total page count read from
        /// page 1. With total_pages 3 it fetches pages 1, 2 and 3 and appends the IDs of each in
        /// page order.
        /// </summary>
        protected void getContactIDs()
        {
            contactIDs = new List<string>();
            // Starts at 1 so the loop runs at least once; the real total replaces it after the
            // first page.
            int pages = 1;
            do {
                // Runs once per import, so _pageCounter starts at page 1.
                WebResponse response = incwoWebRequest(mSettings.ServerAddress + "/contacts.xml?page=" + _pageCounter);
                if (response != null)
                {
                    using (Stream stream = response.GetResponseStream())
                    {
                        XDocument xdoc = XDocument.Load(stream);
                        var pageContactIDs = xdoc.Element("contacts").Elements("contact").Select(x => x.Element("id").Value);
                        // The IDs of every page are collected.
                        contactIDs.AddRange(pageContactIDs);
                        // Single throws unless page 1 holds exactly one pagination element, and
                        // that exception reaches the caller's handler.
                        if(_pageCounter == 1)
                        {
                            // The total page count is read from the first page.
                            pages = (int)xdoc.Element("contacts").Elements("pagination").Single().Element("total_pages");
                        }
                    }
                    _pageCounter++; // For next batch.
                }
                else
                {
                    // The caller catches this, logs it and marks the import as failed.
                    throw new System.ArgumentException("Unable to get contact IDs.");
                }
            } while (_pageCounter <= pages);
        }

        /// <summary>
        /// Sends an authenticated GET and returns the response. On a WebException it logs the
        /// message and the HTTP status code, closes any error response and returns null; other
        /// exceptions propagate to the caller.
        /// </summary>
        protected WebResponse incwoWebRequest(string aUrl, int aRetries = 3)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(aUrl);
            request.Headers.Add("Authorization", "Basic " + _basicAuthHeader);
            request.Method = "GET";
            WebResponse response = null;
            try
            {
                response = request.GetResponse();
            }
            catch (WebException e)
            {
                FireLogEvent(TDatasourceLogLevelEnum.Exceptions, string.Format(
                        "WebException: {0}", e.Message));
                HttpWebResponse webResponse = e.Response as HttpWebResponse;
                // The status code is logged empty when the failure produced no HTTP response, such
                // as a connection or name-resolution error.
                FireLogEvent(TDatasourceLogLevelEnum.Error, string.Format(
                        "Http Status Code: {0}", webResponse?.StatusCode));
                webResponse?.Close();
            }
            return response;
        }
    }
}

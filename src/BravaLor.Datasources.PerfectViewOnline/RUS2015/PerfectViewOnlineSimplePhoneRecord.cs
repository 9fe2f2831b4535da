/*
 * Holds one flattened phone record: relation id, display name, relation type, number label and
 * value, and a link into the web application for that relation.
 */
using System;
using BravaLor.Datasources.PerfectViewOnline.nl.perfectview.api;

namespace BravaLor.Datasources.PerfectViewOnline.RUS2015
{
    public class PerfectViewOnlineSimplePhoneRecord
    {
        readonly String identifier;
        readonly String phoneLabel;
        readonly string phoneNumber;
        readonly string displayName;
        readonly string type;
        readonly string popupUri;

        public PerfectViewOnlineSimplePhoneRecord(PvTelephoneNumberData TelephoneNumberData, String Id, String DisplayName, string Type, string ApplicationUrl)
        {
            this.identifier = Id;
            this.displayName = DisplayName;
            this.type = Type;
            this.phoneLabel = TelephoneNumberData.Description;
            this.phoneNumber = TelephoneNumberData.Value;
            // The link keeps the scheme, host, port and query of ApplicationUrl but replaces its
            // path with Post.Core.wgx and sets relationid to the record's id, so id 42 adds
            // relationid=42 to the query.
            UriBuilder builder = new UriBuilder(ApplicationUrl);
            builder.Path = String.Format("Post.Core.wgx");
            System.Collections.Specialized.NameValueCollection param = System.Web.HttpUtility.ParseQueryString(builder.Query);
            param["relationid"] = this.identifier;
            builder.Query = param.ToString();
            this.popupUri = builder.Uri.ToString();

        }

        /// <summary>
        /// Values are fixed at construction; the names match the field identifiers of the simple
        /// datasource.
        /// </summary>
        public String Identifier { get { return this.identifier; } }
        public String PhoneLabel { get { return this.phoneLabel; } }
        public String PhoneNumber { get { return this.phoneNumber; } }
        public String DisplayName { get { return this.displayName; } }
        public String Type { get { return this.type; } }
        public string PopUpUri { get { return this.popupUri; } }
    }
}

// Stand-in for the PerfectView Online SOAP API (SOAP 1.1, document/literal):
// RelationGetTelephoneBook_V2 pages the relations of stubs/data/perfectview.json, EntityTypeGet
// and ApiGetVersion answer from it; wrong credentials answer Result.Succeeded false.
using System;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class PerfectView
    {
        static readonly XNamespace sSoap = "http://schemas.xmlsoap.org/soap/envelope/";
        static readonly XNamespace sApi = "http://api.perfectview.nl/";

        public static void Handle(HttpListenerContext aContext)
        {
            var lData = Program.Data("perfectview");
            var lCall = XDocument.Parse(Program.ReadBody(aContext)).Root.Element(sSoap + "Body").Elements().First();
            var lCredentials = lCall.Element(sApi + "credentials");
            var lSucceeded = new[] { "ApiKey", "DatabaseId", "UserId" }.All(n => Guid.Parse((string)lCredentials.Element(sApi + n)) == Guid.Parse((string)lData[n]));
            var lResult = new XElement(sApi + (lCall.Name.LocalName + "Result"));
            if (lSucceeded)
            {
                switch (lCall.Name.LocalName)
                {
                    case "RelationGetTelephoneBook_V2":
                        var lPage = (int)lCall.Element(sApi + "page");
                        var lLimit = (int)lCall.Element(sApi + "limit");
                        lResult.Add(new XElement(sApi + "TelephoneBookEntries", lData["Relations"].Skip((lPage - 1) * lLimit).Take(lLimit).Select(r =>
                            new XElement(sApi + "TelephoneBookEntry",
                                new XElement(sApi + "relation", Elements(r, "Id", "DisplayName", "EntityTypeId")),
                                new XElement(sApi + "TelephoneNumbers", r["TelephoneNumbers"].Select(n =>
                                    new XElement(sApi + "PvTelephoneNumberData", Elements(n, "Type", "Name", "Field", "Description", "Value"))))))));
                        break;
                    case "EntityTypeGet":
                        var lDescription = lData["EntityTypes"][(string)lCall.Element(sApi + "entityTypeId")];
                        lSucceeded = lDescription != null;
                        lResult.Add(new XElement(sApi + "EntityType", new XElement(sApi + "DescriptionSingular", (string)lDescription)));
                        break;
                    case "ApiGetVersion":
                        lResult.Add(new XElement(sApi + "Version", (string)lData["Version"]));
                        break;
                    default:
                        Program.Reply(aContext, 500, "text/xml", new XElement(sSoap + "Envelope", new XElement(sSoap + "Body", new XElement(sSoap + "Fault",
                            new XElement("faultcode", "soap:Client"), new XElement("faultstring", "Unknown operation " + lCall.Name.LocalName)))).ToString());
                        return;
                }
            }
            lResult.AddFirst(new XElement(sApi + "Result", new XElement(sApi + "Succeeded", lSucceeded)));
            var lEnvelope = new XElement(sSoap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", sSoap),
                new XElement(sSoap + "Body", new XElement(sApi + (lCall.Name.LocalName + "Response"), lResult)));
            Program.Reply(aContext, 200, "text/xml", lEnvelope.ToString(SaveOptions.DisableFormatting));
        }

        static XElement[] Elements(JToken aObject, params string[] aNames)
        {
            return aNames.Select(n => new XElement(sApi + n, (string)aObject[n])).ToArray();
        }
    }
}

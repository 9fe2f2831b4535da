// Stand-in for the Incwo API: Basic auth (user:password), /<application number>/contacts.xml?page=N
// lists the contact ids of stubs/data/incwo.json in pages of PageSize, and
// /<application number>/contacts/<id>.xml gives one contact.
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Servers
{
    static class Incwo
    {
        public static void Handle(HttpListenerContext aContext, string aCall)
        {
            var lData = Program.Data("incwo");
            if (aContext.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes((string)lData["UserName"] + ":" + (string)lData["PassWord"])))
            {
                Program.Reply(aContext, 401, "text/plain", "Unauthorized");
                return;
            }
            var lParts = aCall.Split('/');
            var lContacts = (JArray)lData["Contacts"];
            if (lParts.Length == 2 && lParts[0] == (string)lData["ApplicationNumber"] && lParts[1] == "contacts.xml")
            {
                var lPageSize = (int)lData["PageSize"];
                var lPage = Int32.Parse(aContext.Request.QueryString["page"] ?? "1");
                var lList = new XElement("contacts",
                    lContacts.Skip((lPage - 1) * lPageSize).Take(lPageSize).Select(c => new XElement("contact", new XElement("id", (string)c["id"]))),
                    new XElement("pagination",
                        new XElement("current_page", lPage),
                        new XElement("total_pages", (lContacts.Count + lPageSize - 1) / lPageSize)));
                Program.Reply(aContext, 200, "application/xml", lList.ToString());
                return;
            }
            var lContact = lParts.Length == 3 && lParts[0] == (string)lData["ApplicationNumber"] && lParts[1] == "contacts"
                ? lContacts.FirstOrDefault(c => (string)c["id"] + ".xml" == lParts[2]) as JObject
                : null;
            if (lContact == null)
            {
                Program.Reply(aContext, 404, "text/plain", "Not found");
                return;
            }
            Program.Reply(aContext, 200, "application/xml", ToXml("contact", lContact).ToString());
        }

        /// <summary>
        /// Properties become elements; an array "xs" becomes an element with one element "x" per item.
        /// </summary>
        static XElement ToXml(string aName, JObject aObject)
        {
            return new XElement(aName, aObject.Properties().Select(p => p.Value is JArray
                ? new XElement(p.Name, p.Value.Select(i => ToXml(p.Name.EndsWith("sses") ? p.Name.Substring(0, p.Name.Length - 2) : p.Name.TrimEnd('s'), (JObject)i)))
                : new XElement(p.Name, (string)p.Value)));
        }
    }
}

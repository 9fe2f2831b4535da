/*
 * Plain data holder for one address book: entry id, name and count.
 */
namespace BravaLor.Datasources.OutlookExporter.Exporter.Communication
{
    public class AddressBook
    {
        public string EntryId { get; set; }
        public string Name { get; set; }
        public int Count { get; set; }
    }
}

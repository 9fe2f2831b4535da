/*
 * Minimal request shape: only the requested resource is read from the GetInfo JSON.
 */
using BravaLor.Datasources.RUS2015.Support;

namespace BravaLor.Datasources.OutlookExporter.RUS2015.Support
{
    public class OutlookExporterGetInfoBase
    {
        public OutlookExporterGetInfoResource Resource { get; set; }
    }
}

/*
 * Lists the commands that can be sent to the exporter; Newtonsoft serializes each member as its
 * EnumMember string, which here matches the member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.OutlookExporter.Exporter.Communication
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OutlookExporterCommandType
    {
        [EnumMember(Value = "RequestAddressBooks")]
        RequestAddressBooks,

        [EnumMember(Value = "ExportData")]
        ExportData,
    }
}

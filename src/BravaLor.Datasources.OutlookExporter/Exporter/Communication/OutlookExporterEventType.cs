/*
 * Lists the events the exporter reports back: address books done, export progress, and export
 * success or failure. JSON carries each as its EnumMember string, which matches the member name.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Runtime.Serialization;

namespace BravaLor.Datasources.OutlookExporter.Exporter.Communication
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OutlookExporterEventType
    {
        [EnumMember(Value = "AddressBooksCompleted")]
        AddressBooksCompleted,

        [EnumMember(Value = "ExportProgress")]
        ExportProgress,

        [EnumMember(Value = "ExportCompleted")]
        ExportCompleted,

        [EnumMember(Value = "ExportFailed")]
        ExportFailed
    }
}

/*
 * Names the info resources the exporter can supply; JSON carries AddressBooks as the lowercase
 * string "addressbooks".
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System.Runtime.Serialization;
using Newtonsoft.Json.Converters;


namespace BravaLor.Datasources.OutlookExporter.RUS2015.Support
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum OutlookExporterGetInfoResource
    {
        [EnumMember(Value = "addressbooks")]
        AddressBooks
    }
}

/*
 * Holds the Insightly API key read from the datasource settings JSON.
 */
namespace BrariNex
{
    public class TInsightlyDatasourceSettings
    {
        public string apiKey { get; set; }
    }
}

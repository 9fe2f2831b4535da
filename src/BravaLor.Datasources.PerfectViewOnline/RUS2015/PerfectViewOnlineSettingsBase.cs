/*
 * Holds the connection settings read from JSON; empty ApiUrl and ApplicationUrl get defaults
 * during initialization.
 */
namespace BravaLor.Datasources.PerfectViewOnline.RUS2015
{
    public class PerfectViewOnlineSettingsBase
    {
        public string ApiKey { get; set; }

        public string DatabaseId { get; set; }

        public string UserId { get; set; }

        public string ApiUrl { get; set; }

        public string ApplicationUrl { get; set; }
    }
}

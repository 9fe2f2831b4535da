/*
 * Adds no members; the simple datasource deserializes its settings into it.
 */
namespace BravaLor.Datasources.PerfectViewOnline.RUS2015
{
    public class PerfectViewOnlineSimpleSettings : PerfectViewOnlineSettingsBase
    {
    }
}

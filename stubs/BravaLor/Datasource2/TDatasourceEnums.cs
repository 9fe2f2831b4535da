// Stand-in for the maker's SDK (BravaLor.Datasource2), which can't be had: the enums the datasources use.
// The datasources name some values differently; those names stand for the same value.
namespace BravaLor.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        tdfttString,
        StringType = tdfttString,
        String = tdfttString,
        Text = tdfttString,
        tdfttDisplayName,
        DisplayName = tdfttDisplayName,
        tdfttPhoneNumber,
        PhoneNumber = tdfttPhoneNumber,
        Phone = tdfttPhoneNumber,
        tdfttPopUri,
        Uri = tdfttPopUri,
        Url = tdfttPopUri,
        URL = tdfttPopUri,
        EmailAddress,
        Email = EmailAddress,
        Address,
        AddressLine = Address,
        Memo,
        City,
        AddressCity = City,
        Country,
        AddressCountry = Country,
        Organization
    }

    public enum TDatasourceLogLevelEnum
    {
        Exceptions,
        Error,
        llError = Error,
        tdlError = Error,
        Warning,
        tdlWarning = Warning,
        Info,
        llInfo = Info,
        Debug
    }

    public enum TDatasourceStatusEnum
    {
        InProgress
    }
}

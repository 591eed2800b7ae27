/*
 * Stand-in for the host program's datasource SDK (the real one can't be had): the field, request
 * and enum types that the plug-ins name. Field types are labels only; nothing converts or checks a
 * value by its type. Each plug-in names the same meaning in its own words, so every name used by a
 * plug-in is a member here, and the host prints the name the plug-in used.
 */
using System.Collections;
using System.Collections.Generic;

namespace CloudCTI.Datasource2
{
    public enum TDatasourceFieldTypeEnum
    {
        String, Integer, Email, Uri, Number, Phone, Country, Address, City, URL, Text,
        dftTelephoneClean, dftString, dftContactName, dftCompanyName, dftAddress, dftLocation, dftCountry, dftEmail, dftPopUpUrl,
        dsftTelephone, dsftIdentifier, dsftDisplayName, dsftOrganisation, dsftStreetAddress, dsftCity, dsftCountry, dsftEMailAddress, dsftURIAddress,
        PhoneNumber, Organization, Name, Mobile, Url,
        dsftPhone, dsftText, dsftTitle, dsftOrganization, dsftEmail, dsftURI,
        dftText, dftPhone, dftOrganization, dftLongString, dftStreet, dftLink,
        BigInt, VarChar, NVarChar, Memo,
        dsftString, dsftHyperlink, dsftInteger,
        DATASOURCE_FIELDTYPE_PHONE, DATASOURCE_FIELDTYPE_ID, DATASOURCE_FIELDTYPE_DISPLAYNAME, DATASOURCE_FIELDTYPE_CITY, DATASOURCE_FIELDTYPE_COUNTRY,
        DATASOURCE_FIELDTYPE_EMAIL, DATASOURCE_FIELDTYPE_ADDRESS, DATASOURCE_FIELDTYPE_POPUPURI, DATASOURCE_FIELDTYPE_ORGANIZATION, DATASOURCE_FIELDTYPE_STRING,
        Company, PopUpUri,
        Alphanumeric, Title,
        dftSingleChoice, dftShortText, dftLongText, dftCity, dftUrl,
        string50Normalized, string50, screenPopUri,
        PHONE, INT, STRING, ADDRESS, COUNTRY, EMAIL, LONGSTRING, URI,
        ftString, ftCallerName, ftPhoneNumber, ftPopupURL, ftCity, ftStreet, ftCountry, ftEmail,
        dsftAddress, dsftPopupUri,
        DisplayName, DisplayEmail, PopUpUrl,
        Key, Telephone1, EmailAddress
    }

    public enum TDatasourceLogLevelEnum
    {
        Error, Warning, Info, Information, Trace, DEBUG, WARN, LOG_LEVEL_DEBUG,
        llError, llWarning, llVerbose, llDebug, dllError, dllDetailed, rdllCritical, rdllError,
        dslError, dslNormal, dslDebug, dslTrace
    }

    public enum TDatasourceStatusEnum
    {
        Processing, pisProcessing, Loading, dssImportData, dsReadingData, Importing, Downloading, dssQuerying,
        pdsLoadingFields, Querying, DATASOURCE_STATUS_OPEN, Scanning, ImportAll, sFetchingData, dssProgressUpdate,
        REPORT_DATASOURCE_REQUESTING, sfRetrievingInfo, dssPhase2
    }

    /// <summary>
    /// One column of the rows a datasource hands the host; rows hold their values in the order the
    /// fields were added.
    /// </summary>
    public class TDatasourceField
    {
        public string Identifier { get; set; }
        public string FieldLabel { get; set; }
        public TDatasourceFieldTypeEnum FieldType { get; set; }
        public bool Disabled { get; set; }
    }

    /// <summary>The host's request for data, handed to ValidateGetDataRequest.</summary>
    public class TDatasourceDataRequest
    {
    }

    /// <summary>Identifiers of the fields the host relies on.</summary>
    public static class TDatasourceRequiredFields
    {
        public const string cPhone = "Phone";
        public const string cID = "ID";
        public const string cDisplayName = "DisplayName";
        public const string cCity = "City";
        public const string cCountry = "Country";
        public const string cPostalCode = "PostalCode";
        public const string cEmail = "Email";
        public const string cAddress = "Address";
        public const string cPopUpUri = "PopUpUri";
        public const string cOrganization = "Organization";
    }

    /// <summary>
    /// The phone numbers of one record in the order first added; null, blank and repeated numbers
    /// are dropped.
    /// </summary>
    public class HashSetPhones : IEnumerable<string>
    {
        private readonly List<string> mPhones = new List<string>();

        public int Count => mPhones.Count;

        public bool Add(string aPhone)
        {
            if (string.IsNullOrWhiteSpace(aPhone) || mPhones.Contains(aPhone))
            {
                return false;
            }
            mPhones.Add(aPhone);
            return true;
        }

        public IEnumerator<string> GetEnumerator() => mPhones.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/*
 * Pulls phone book data out of Datev and hands it to the CloudCTI datasource base as flat string
 * rows, one row per phone number. AddDatasourceRows opens the Datev proxy, reads the contact
 * collection and turns its XML into contact objects through DatevParse. It writes a row for every
 * non-blank phone slot, then does the same for the institution collection. CreateDatasourceFields
 * declares the columns those rows fill, and GetAlwaysEnabledFields names three of them. When
 * IntegrationGuid is empty, the walk stops once aList reaches aRequestSize, so institutions are
 * only reached if the contacts did not fill the page.
 */
using System;
using System.Collections.Generic;

using Datev.Sdd.Data.ClientInterfaces;
using Datev.Sdd.Data.ClientPlugIn;
using CloudCTI.Datasource2;
using System.Linq;
using System.Xml.Linq;

namespace JalsaRia
{
    /// <summary>
    /// The field list built in CreateDatasourceFields and the two row builders in AddDatasourceRows
    /// each hold 51 columns in the same order, Id first and NormalizedTaxNumber last; adding,
    /// removing or moving a column means changing all three in step.
    /// </summary>
    public class TDatasourceDatev : TDatasourceBase
    {
        #region TDatasourceBase overrides

        /// <summary>
        /// Appends one trimmed string[] per phone number to aList and returns false on every path,
        /// whether it stopped early at aRequestSize or ran through both collections. The page limit
        /// compares against aList.Count, so rows the caller already put in aList count toward it.
        /// Any exception, including one from XML parsing, ends the walk and leaves the rows added
        /// so far in aList.
        /// </summary>
        protected override bool AddDatasourceRows(ref int aIndex, int aRequestSize, int? aTotal, List<string[]> aList)
        {
            try
            {
                // The proxy is disposed when this block exits, which includes the early returns
                // once the page is full and exceptions on their way to the catch below.
                using (Proxy proxy = Proxy.Instance)
                {
                    // Kontakte
                    Datev.Sdd.Data.ClientInterfaces.Request kontaktDetailReq = proxy.RequestHelper.CreateDataObjectCollectionAccessReadRequest("KontaktDetail",
                                                                                                                                        "Datev.Sdd.Contract.Browse.1.2",
                                                                                                                                        "Datev.DataEnvironment.Default",
                                                                                                                                        "");

                    // The response is disposed once its XML is read; a null response or one
                    // without data skips the contacts and the code moves on to institutions.
                    using (Datev.Sdd.Data.ClientInterfaces.Response kontaktDetailResponse = proxy.RequestHandler.Execute(kontaktDetailReq))
                    {
                        if (kontaktDetailResponse != null && kontaktDetailResponse.HasData)
                        {
                            // Loads the whole response into memory before parsing, so the full
                            // collection is held at once.
                            System.Xml.Linq.XDocument kontaktDetailDocument = System.Xml.Linq.XDocument.Load(kontaktDetailResponse.CreateReader());
                            IReadOnlyCollection<DatevContactBase> contacts = DatevParse.RetrieveContacts(kontaktDetailDocument);

                            foreach (DatevContactBase contact in contacts)
                            {
                                // Contacts without an Id are dropped, since the Id fills the Key
                                // column that identifies each row.
                                if (contact == null || contact.Id == null)
                                {
                                    continue;
                                }

                                // Gathers the ten numbered phone slots into one list so the row
                                // code below is written once. Slots whose number is null, empty or
                                // whitespace are left out, while a missing label or normalized
                                // number is kept as null. With only PhoneNumber1 and PhoneNumber3
                                // set, the contact yields two rows in that order; a contact with
                                // no phones yields none.
                                List<DatevContactPhone> phones = new List<DatevContactPhone>();
                                
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber1))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber1, contact.PhoneNormalizedNumber1, contact.PhoneLabel1));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber2))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber2, contact.PhoneNormalizedNumber2, contact.PhoneLabel2));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber3))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber3, contact.PhoneNormalizedNumber3, contact.PhoneLabel3));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber4))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber4, contact.PhoneNormalizedNumber4, contact.PhoneLabel4));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber5))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber5, contact.PhoneNormalizedNumber5, contact.PhoneLabel5));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber6))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber6, contact.PhoneNormalizedNumber6, contact.PhoneLabel6));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber7))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber7, contact.PhoneNormalizedNumber7, contact.PhoneLabel7));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber8))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber8, contact.PhoneNormalizedNumber8, contact.PhoneLabel8));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber9))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber9, contact.PhoneNormalizedNumber9, contact.PhoneLabel9));
                                }
                                if (!string.IsNullOrWhiteSpace(contact.PhoneNumber10))
                                {
                                    phones.Add(new DatevContactPhone(contact.PhoneNumber10, contact.PhoneNormalizedNumber10, contact.PhoneLabel10));
                                }

                                foreach (DatevContactPhone phone in phones)
                                {
                                    // Prefers LongName and falls back to ShortName when LongName
                                    // is null, empty or whitespace; with both missing the name is
                                    // the empty string. For example, LongName "  " and ShortName
                                    // "Beta" give "Beta".
                                    string contactName = string.IsNullOrWhiteSpace(contact.LongName) ? contact.ShortName ?? "" : contact.LongName;

                                    List<string> newLine = new List<string>();

                                    // Columns are appended in exactly the order of
                                    // CreateDatasourceFields; this first one is the Key column Id.
                                    newLine.Add(contact.Id.ToString());
                                    // With a label the caption is the label followed by the name
                                    // in brackets, otherwise the name followed by the number:
                                    // label "Office" and name "Alpha" give "Office (Alpha)", while
                                    // no label and number "123" give "Alpha (123)".
                                    newLine.Add(!string.IsNullOrEmpty(phone.Label) ? phone.Label + " (" + contactName + ")" : contactName + " (" + phone.Number + ")"); //caption
                                    // Fixed value for the DatevDatasource column that marks the
                                    // row as coming from the contact collection rather than the
                                    // institution one.
                                    newLine.Add("DATEV_Adressaten");
                                    newLine.Add(phone.Number);
                                    // Normalized number and label fall back to empty when the
                                    // source slot had none.
                                    newLine.Add(phone.NormalizedNumber ?? "");
                                    newLine.Add(phone.Label ?? "");
                                    newLine.Add(contactName);
                                    newLine.Add(contact.ShortName ?? "");
                                    newLine.Add(contact.LongName ?? "");
                                    newLine.Add(contact.AliasName ?? "");

                                    // ContactType is written with ToString, and IsBusinessLocation
                                    // as "1" or "0".
                                    newLine.Add(contact.ContactType.ToString());
                                    newLine.Add(contact.TypeLabel);
                                    newLine.Add(contact.IsBusinessLocation ? "1" : "0");

                                    // Each of the three addresses fills four columns: street or PO
                                    // box, postal code, city and country code. A missing address
                                    // leaves all four empty.
                                    newLine.Add(contact.StreetAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(contact.StreetAddress?.PostalCode ?? "");
                                    newLine.Add(contact.StreetAddress?.City ?? "");
                                    newLine.Add(contact.StreetAddress?.CountryCode ?? "");

                                    newLine.Add(contact.POBoxAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(contact.POBoxAddress?.PostalCode ?? "");
                                    newLine.Add(contact.POBoxAddress?.City ?? "");
                                    newLine.Add(contact.POBoxAddress?.CountryCode ?? "");
                                    
                                    newLine.Add(contact.LargeCustomerAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(contact.LargeCustomerAddress?.PostalCode ?? "");
                                    newLine.Add(contact.LargeCustomerAddress?.City ?? "");
                                    newLine.Add(contact.LargeCustomerAddress?.CountryCode ?? "");

                                    // Contacts carry exactly five numbered e-mail slots, two fax
                                    // entries, two websites and two other entries, matching the
                                    // fixed column counts.
                                    newLine.Add(contact.EmailAddress1 ?? "");
                                    newLine.Add(contact.EmailLabel1 ?? "");
                                    newLine.Add(contact.EmailAddress2 ?? "");
                                    newLine.Add(contact.EmailLabel2 ?? "");
                                    newLine.Add(contact.EmailAddress3 ?? "");
                                    newLine.Add(contact.EmailLabel3 ?? "");
                                    newLine.Add(contact.EmailAddress4 ?? "");
                                    newLine.Add(contact.EmailLabel4 ?? "");
                                    newLine.Add(contact.EmailAddress5 ?? "");
                                    newLine.Add(contact.EmailLabel5 ?? "");

                                    newLine.Add(contact.Fax1?.Number ?? "");
                                    newLine.Add(contact.Fax1?.NormalizedNumber ?? "");
                                    newLine.Add(contact.Fax1?.Label ?? "");
                                    newLine.Add(contact.Fax2?.Number ?? "");
                                    newLine.Add(contact.Fax2?.NormalizedNumber ?? "");
                                    newLine.Add(contact.Fax2?.Label ?? "");

                                    newLine.Add(contact.Website1?.Url ?? "");
                                    newLine.Add(contact.Website1?.Label ?? "");
                                    newLine.Add(contact.Website2?.Url ?? "");
                                    newLine.Add(contact.Website2?.Label ?? "");

                                    newLine.Add(contact.Other1?.Label ?? "");
                                    newLine.Add(contact.Other1?.Value ?? "");
                                    newLine.Add(contact.Other2?.Label ?? "");
                                    newLine.Add(contact.Other2?.Value ?? "");

                                    newLine.Add(contact.TaxNumber ?? "");
                                    newLine.Add(contact.NormalizedTaxNumber ?? "");

                                    // Trims every value before storing the row; the ?? ""
                                    // fallbacks above keep null properties away from the Trim
                                    // call.
                                    aList.Add(newLine
                                                .Select(d => d.Trim())
                                                .ToArray());

                                    // Es wird alles aus dem System geladen, bis eine Anfrage GUID gegeben ist.
                                    if (string.IsNullOrEmpty(IntegrationGuid) && aList.Count >= aRequestSize)
                                    {
                                        return false; // return false bedeutet now end of table
                                    }
                                }
                            }
                        }
                    }

                    // Institutionen
                    Datev.Sdd.Data.ClientInterfaces.Request institutionsReq = proxy.RequestHelper.CreateDataObjectCollectionAccessReadRequest("TELEFONIE",
                                                                                                                                        "Datev.Inst.Contract.1.0",
                                                                                                                                        "Datev.DataEnvironment.Default",
                                                                                                                                        "");

                    // Institutions are read with a second request on the same proxy and are only
                    // reached if the contact pass did not fill the page.
                    using (Datev.Sdd.Data.ClientInterfaces.Response institutionsResponse = proxy.RequestHandler.Execute(institutionsReq))
                    {
                        if (institutionsResponse != null && institutionsResponse.HasData)
                        {
                            // The same full in-memory load as for contacts, here parsed by
                            // DatevParse.RetrieveInstitutions.
                            System.Xml.Linq.XDocument institutionsDocument = System.Xml.Linq.XDocument.Load(institutionsResponse.CreateReader());
                            IReadOnlyCollection<DatevInstitution> institutions = DatevParse.RetrieveInstitutions(institutionsDocument);

                            foreach (DatevInstitution institution in institutions)
                            {
                                // The null-conditional covers both a null institution and a
                                // missing Id.
                                if (institution?.Id == null)
                                {
                                    continue;
                                }

                                // Unlike contacts, institutions already carry a phone list;
                                // entries with a null or empty number produce no row.
                                foreach (DatevInstitutionPhone phone in institution.Phones)
                                {
                                    if (string.IsNullOrEmpty(phone.Number))
                                    {
                                        continue;
                                    }

                                    List<string> newLine = new List<string>();

                                    // The row layout mirrors the contact row column for column, so
                                    // both kinds share the same field list.
                                    newLine.Add(institution.Id.ToString());
                                    newLine.Add(!string.IsNullOrEmpty(phone.Label) ? phone.Label + " (" + institution.Name + ")" : institution.Name + " (" + phone.Number + ")"); //caption
                                    // Fixed value for the DatevDatasource column that marks
                                    // institution rows.
                                    newLine.Add("DATEV_Institutionen");
                                    newLine.Add(phone.Number);
                                    newLine.Add(phone.NormalizedNumber ?? "");
                                    newLine.Add(phone.Label ?? "");
                                    newLine.Add(institution.Name ?? ""); //Name (alle Felder werden bis auf die Institution möglichst befüllt)
                                    // ShortName, LongName, AliasName, ContactType and TypeLabel
                                    // have no institution counterpart and stay empty, and
                                    // IsBusinessLocation is always "0".
                                    newLine.Add("");
                                    newLine.Add("");
                                    newLine.Add("");
                                    newLine.Add("");
                                    newLine.Add("");
                                    newLine.Add("0");

                                    newLine.Add(institution.StreetAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(institution.StreetAddress?.PostalCode ?? "");
                                    newLine.Add(institution.StreetAddress?.City ?? "");
                                    newLine.Add(institution.StreetAddress?.CountryCode ?? "");

                                    newLine.Add(institution.POBoxAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(institution.POBoxAddress?.PostalCode ?? "");
                                    newLine.Add(institution.POBoxAddress?.City ?? "");
                                    newLine.Add(institution.POBoxAddress?.CountryCode ?? "");

                                    newLine.Add(institution.LargeCustomerAddress?.StreetOrPOBox ?? "");
                                    newLine.Add(institution.LargeCustomerAddress?.PostalCode ?? "");
                                    newLine.Add(institution.LargeCustomerAddress?.City ?? "");
                                    newLine.Add(institution.LargeCustomerAddress?.CountryCode ?? "");

                                    // The lists are mapped onto the fixed slots by index, with the
                                    // Count checks guarding each position. An institution with two
                                    // e-mails fills slots 1 and 2 and leaves 3 to 5 empty; entries
                                    // beyond the fifth e-mail, second fax, second website or
                                    // second other entry are not exported.
                                    newLine.Add(institution.Emails.Count > 0 ? institution.Emails[0].Address ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 0 ? institution.Emails[0].Label ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 1 ? institution.Emails[1].Address ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 1 ? institution.Emails[1].Label ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 2 ? institution.Emails[2].Address ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 2 ? institution.Emails[2].Label ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 3 ? institution.Emails[3].Address ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 3 ? institution.Emails[3].Label ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 4 ? institution.Emails[4].Address ?? "" : "");
                                    newLine.Add(institution.Emails.Count > 4 ? institution.Emails[4].Label ?? "" : "");

                                    newLine.Add(institution.Faxes.Count > 0 ? institution.Faxes[0].Number ?? "" : "");
                                    newLine.Add(institution.Faxes.Count > 0 ? institution.Faxes[0].NormalizedNumber ?? "" : "");
                                    newLine.Add(institution.Faxes.Count > 0 ? institution.Faxes[0].Label ?? "" : "");
                                    newLine.Add(institution.Faxes.Count > 1 ? institution.Faxes[1].Number ?? "" : "");
                                    newLine.Add(institution.Faxes.Count > 1 ? institution.Faxes[1].NormalizedNumber ?? "" : "");
                                    newLine.Add(institution.Faxes.Count > 1 ? institution.Faxes[1].Label ?? "" : "");

                                    newLine.Add(institution.Websites.Count > 0 ? institution.Websites[0].Url ?? "" : "");
                                    newLine.Add(institution.Websites.Count > 0 ? institution.Websites[0].Label ?? "" : "");
                                    newLine.Add(institution.Websites.Count > 1 ? institution.Websites[1].Url ?? "" : "");
                                    newLine.Add(institution.Websites.Count > 1 ? institution.Websites[1].Label ?? "" : "");

                                    newLine.Add(institution.Others.Count > 0 ? institution.Others[0].Label ?? "" : "");
                                    newLine.Add(institution.Others.Count > 0 ? institution.Others[0].Value ?? "" : "");
                                    newLine.Add(institution.Others.Count > 1 ? institution.Others[1].Label ?? "" : "");
                                    newLine.Add(institution.Others.Count > 1 ? institution.Others[1].Value ?? "" : "");

                                    // The tax number and normalized tax number columns are written
                                    // empty for institutions to keep the 51-column shape.
                                    newLine.Add("");
                                    newLine.Add("");

                                    aList.Add(newLine
                                                .Select(d => d.Trim())
                                                .ToArray());

                                    // Es wird alles aus dem System geladen, bis eine Anfrage GUID gegeben ist.
                                    if (string.IsNullOrEmpty(IntegrationGuid) && aList.Count >= aRequestSize)
                                    {
                                        return false; // return false bedeutet now end of table
                                    }
                                    
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message text is passed on, prefixed with a fixed note; the exception
                // object itself is not handed to LogErrorAndThrow.
                LogErrorAndThrow("Failed to export Datev data: " + ex.Message);
            }

            // Reached once both collections are fully walked; with IntegrationGuid set, this is
            // the only exit apart from an exception.
            return false; // return false bedeutet now end of table
        }

        /// <summary>
        /// Names three columns by their Identifier; the strings must match the identifiers added in
        /// CreateDatasourceFields exactly.
        /// </summary>
        protected override List<string> GetAlwaysEnabledFields()
        {
            return new List<string> { "Id", "DatevDatasource", "ContactType" };
        }

        /// <summary>
        /// Declares the 51 columns in row order. FieldType gives each column its role: Caption is
        /// DisplayName, PhoneNumber is Telephone1, address parts use Address, City and Country, and
        /// e-mail addresses use EmailAddress. The remaining columns, Id and DatevDatasource among
        /// them, are Key.
        /// </summary>
        protected override void CreateDatasourceFields()
        {
            AddDatasourceField(new TDatasourceField() { Identifier = "Id", FieldLabel = "Id", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "Caption", FieldLabel = "Caption", FieldType = TDatasourceFieldTypeEnum.DisplayName, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "DatevDatasource", FieldLabel = "DatevDatasource", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            // This is the only Telephone1 column, so a row carries a single number here, and
            // AddDatasourceRows writes one row per phone to fit it.
            AddDatasourceField(new TDatasourceField() { Identifier = "PhoneNumber", FieldLabel = "PhoneNumber", FieldType = TDatasourceFieldTypeEnum.Telephone1, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PhoneNormalizedNumber", FieldLabel = "PhoneNormalizedNumber", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "PhoneLabel", FieldLabel = "PhoneLabel", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            // Name receives the resolved contact name or the institution name; ShortName, LongName
            // and AliasName are filled only for contacts.
            AddDatasourceField(new TDatasourceField() { Identifier = "Name", FieldLabel = "Name", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "ShortName", FieldLabel = "ShortName", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LongName", FieldLabel = "LongName", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "AliasName", FieldLabel = "AliasName", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            AddDatasourceField(new TDatasourceField() { Identifier = "ContactType", FieldLabel = "ContactType", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "TypeLabel", FieldLabel = "TypeLabel", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "IsBusinessLocation", FieldLabel = "IsBusinessLocation", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            // Each address is a group of four columns; the Address-typed one carries the street or
            // PO box line.
            AddDatasourceField(new TDatasourceField() { Identifier = "StreetAddress", FieldLabel = "StreetAddress", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "StreetAddressPostalCode", FieldLabel = "StreetAddressPostalCode", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "StreetAddressCity", FieldLabel = "StreetAddressCity", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "StreetAddressCountryCode", FieldLabel = "StreetAddressCountryCode", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });

            AddDatasourceField(new TDatasourceField() { Identifier = "POBoxAddress", FieldLabel = "POBoxAddress", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "POBoxAddressPostalCode", FieldLabel = "POBoxAddressPostalCode", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "POBoxAddressCity", FieldLabel = "POBoxAddressCity", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "POBoxAddressCountryCode", FieldLabel = "POBoxAddressCountryCode", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });
            
            AddDatasourceField(new TDatasourceField() { Identifier = "LargeCustomerAddress", FieldLabel = "LargeCustomerAddress", FieldType = TDatasourceFieldTypeEnum.Address, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LargeCustomerAddressPostalCode", FieldLabel = "LargeCustomerAddressPostalCode", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LargeCustomerAddressCity", FieldLabel = "LargeCustomerAddressCity", FieldType = TDatasourceFieldTypeEnum.City, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "LargeCustomerAddressCountryCode", FieldLabel = "LargeCustomerAddressCountryCode", FieldType = TDatasourceFieldTypeEnum.Country, Disabled = false });

            // The e-mail, fax, website and other columns are fixed numbered slots rather than
            // lists, so their counts here cap how many entries any row can carry.
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailAddress1 ", FieldLabel = "EmailAddress1 ", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailLabel1", FieldLabel = "EmailLabel1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailAddress2 ", FieldLabel = "EmailAddress2 ", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailLabel2", FieldLabel = "EmailLabel2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailAddress3 ", FieldLabel = "EmailAddress3 ", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailLabel3", FieldLabel = "EmailLabel3", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailAddress4 ", FieldLabel = "EmailAddress4 ", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailLabel4", FieldLabel = "EmailLabel4", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailAddress5 ", FieldLabel = "EmailAddress5 ", FieldType = TDatasourceFieldTypeEnum.EmailAddress, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "EmailLabel5", FieldLabel = "EmailLabel5", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            AddDatasourceField(new TDatasourceField() { Identifier = "FaxNumber1", FieldLabel = "FaxNumber1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "FaxNormalizedNumber1", FieldLabel = "FaxNormalizedNumber1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "FaxLabel1", FieldLabel = "FaxLabel1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "FaxNumber2", FieldLabel = "FaxNumber2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "FaxNormalizedNumber2", FieldLabel = "FaxNormalizedNumber2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "FaxLabel2", FieldLabel = "FaxLabel2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            AddDatasourceField(new TDatasourceField() { Identifier = "WebsiteUrl1", FieldLabel = "WebsiteUrl1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "WebsiteLabel1", FieldLabel = "WebsiteLabel1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "WebsiteUrl2", FieldLabel = "WebsiteUrl2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "WebsiteLabel2", FieldLabel = "WebsiteLabel2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            
            AddDatasourceField(new TDatasourceField() { Identifier = "OtherLabel1", FieldLabel = "OtherLabel1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "OtherValue1", FieldLabel = "OtherValue1", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "OtherLabel2", FieldLabel = "OtherLabel2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "OtherValue2", FieldLabel = "OtherValue2", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });

            // Filled from the contact's tax numbers; institution rows leave both empty.
            AddDatasourceField(new TDatasourceField() { Identifier = "TaxNumber", FieldLabel = "TaxNumber", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
            AddDatasourceField(new TDatasourceField() { Identifier = "NormalizedTaxNumber", FieldLabel = "NormalizedTaxNumber", FieldType = TDatasourceFieldTypeEnum.Key, Disabled = false });
        }
        #endregion

        /// <summary>
        /// Holds one numbered phone slot of a contact so the row loop can treat all ten slots
        /// alike.
        /// </summary>
        private class DatevContactPhone
        {
            public string Number { get; set; }
            public string NormalizedNumber { get; set; }
            public string Label { get; set; }

            /// <summary>
            /// Copies the values as given, nulls included; the caller has already left out blank
            /// numbers.
            /// </summary>
            public DatevContactPhone(string aNumber, string aNormalizedNumber, string aLabel)
            {
                this.Number = aNumber;
                this.NormalizedNumber = aNormalizedNumber;
                this.Label = aLabel;
            }
        }
    }
}

// 003_Datev: DATEV contacts and institutions through the example host and the DATEV data service stand-in.
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class DatevTests
    {
        /// <summary>
        /// Namespace of the KontaktDetail.xml contact file.
        /// </summary>
        private static readonly XNamespace cContacts = "http://xml.datev.de/SDD/Browse/v01_2";
        /// <summary>
        /// Namespace of the TELEFONIE.xml institution file.
        /// </summary>
        private static readonly XNamespace cInstitutions = "http://xml.datev.de/inst/v01";

        /// <summary>A folder of data service XML with DATEV_SDD_DATA pointing at it, restored on Dispose.</summary>
        private sealed class SddData : IDisposable
        {
            private readonly string mFolder = Path.Combine(Path.GetTempPath(), "sdd-" + Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Taken when the object is built, so Dispose can restore whatever value was set
            /// before.
            /// </summary>
            private readonly string mPrevious = Environment.GetEnvironmentVariable("DATEV_SDD_DATA");

            /// <summary>
            /// A string for aContacts is written as it is, which lets a test write malformed XML.
            /// Anything else is wrapped in Browse/KontaktDetails. The institution file is written
            /// only when institutions are given.
            /// </summary>
            public SddData(object aContacts, object aInstitutions = null)
            {
                Directory.CreateDirectory(mFolder);
                File.WriteAllText(Path.Combine(mFolder, "KontaktDetail.xml"), aContacts as string ?? new XElement(cContacts + "Browse", new XElement(cContacts + "KontaktDetails", aContacts)).ToString());
                if (aInstitutions != null) File.WriteAllText(Path.Combine(mFolder, "TELEFONIE.xml"), new XElement(cInstitutions + "Institutionen", aInstitutions).ToString());
                Environment.SetEnvironmentVariable("DATEV_SDD_DATA", mFolder);
            }

            public void Dispose()
            {
                Environment.SetEnvironmentVariable("DATEV_SDD_DATA", mPrevious);
                Directory.Delete(mFolder, true);
            }
        }

        /// <summary>
        /// Null arguments yield null content, which XElement skips, so NormierteNummer and Notiz
        /// appear only when given.
        /// </summary>
        private static XElement Comm(XNamespace aNs, int aMedium, string aNumber, string aNote = null, string aNormalized = null) =>
            new XElement(aNs + "Kommunikation", new XElement(aNs + "Medium", aMedium), new XElement(aNs + "Nummer", aNumber),
                aNormalized == null ? null : new XElement(aNs + "NormierteNummer", aNormalized), aNote == null ? null : new XElement(aNs + "Notiz", aNote));

        /// <summary>
        /// PLZ and Ort are derived from aKind ("90STR", "Ort PF"), so the expected values show
        /// which address filled which field.
        /// </summary>
        private static XElement Address(XNamespace aNs, string aKind, string aStreet) =>
            new XElement(aNs + "Anschrift", new XElement(aNs + "Adressart", aKind), new XElement(aNs + "PLZ", "90" + aKind), new XElement(aNs + "Ort", "Ort " + aKind), new XElement(aNs + "StrassePostfach", aStreet), new XElement(aNs + "Nation", "DE"));

        /// <summary>
        /// Kommunikation elements in aContent go into Kommunikationen. All other elements become
        /// direct children of Kontakt, after it.
        /// </summary>
        private static XElement Contact(int aId, int aType, string aShort, string aLong, string aStatus, params object[] aContent) =>
            new XElement(cContacts + "KontaktDetail", new XAttribute("ID", Id(aId)), new XAttribute("Status", aStatus),
                new XElement(cContacts + "Kontakt", new XElement(cContacts + "Typ", aType), new XElement(cContacts + "Kurzname", aShort),
                    aLong == null ? null : new XElement(cContacts + "Langname", aLong), new XElement(cContacts + "Kommunikationen", aContent.OfType<XElement>().Where(e => e.Name.LocalName == "Kommunikation")),
                    aContent.OfType<XElement>().Where(e => e.Name.LocalName != "Kommunikation")));

        /// <summary>
        /// For example, 7 gives "00000000-0000-0000-0000-000000000007".
        /// </summary>
        private static string Id(int aId) => "00000000-0000-0000-0000-" + aId.ToString("D12");

        [Fact]
        public void FullImportGivesA51ColumnRowPerPhoneOfEveryContactAndInstitution()
        {
            // Two STR addresses are given, and StreetAddress is expected from the first one, "Weg
            // 1". The number " 0911 1 " is expected back trimmed. Medium 2 gives emails, 5 a fax,
            // 3 a website and 6 other values.
            var vPerson = Contact(1, 1, "Muster, Max", "Max Mustermann", "1",
                new XElement(cContacts + "IstBetriebsstaette", "0"), new XElement(cContacts + "Typbezeichnung", "natürliche Person"), new XElement(cContacts + "Aliasname", "Maxi"),
                new XElement(cContacts + "Anschriften", Address(cContacts, "PF", "Postfach 1"), Address(cContacts, "STR", "Weg 1"), Address(cContacts, "GK", ""), Address(cContacts, "STR", "Weg 2")),
                Comm(cContacts, 1, " 0911 1 ", "Büro", "+499111"), Comm(cContacts, 2, "a@x.example", "privat"), Comm(cContacts, 2, "b@x.example"),
                Comm(cContacts, 5, "0911 9", "Fax", "+499119"), Comm(cContacts, 3, "https://x.example", "Web"), Comm(cContacts, 6, "@max", "Chat"),
                new XElement(cContacts + "Finanzamtsbeziehungen", new XElement(cContacts + "Finanzamtsbeziehung", new XElement(cContacts + "Steuernummer", "241/1"), new XElement(cContacts + "NormierteSteuernummer", "92411"))));
            var vCompany = Contact(2, 2, "Firma", "Firma GmbH", "1", new XElement(cContacts + "IstBetriebsstaette", "1"), Comm(cContacts, 1, "0911 2"));
            // Status 0 and no Langname: the contact is still exported, with Name taken from
            // Kurzname.
            var vInactive = Contact(3, 0, "Nur Kurzname", null, "0", Comm(cContacts, 1, "0911 3", "privat"));
            // Only an email, so this contact gives no row.
            var vNoPhone = Contact(4, 0, "Ohne", "Ohne Telefon", "1", Comm(cContacts, 2, "ohne@x.example"));
            var vInstitution = new XElement(cInstitutions + "TELEFONIE", new XAttribute("ID", "FA-1"), new XElement(cInstitutions + "Name", "Finanzamt"),
                new XElement(cInstitutions + "Anschriften", Address(cInstitutions, "GK", "")),
                new XElement(cInstitutions + "Kommunikationen", Comm(cInstitutions, 1, "0911 1930", "Zentrale", "+499111930"), Comm(cInstitutions, 5, "0911 1932"), Comm(cInstitutions, 6, "4711", "Nr"), Comm(cInstitutions, 6, "4712", "Nr2")));

            // An institution without Name still gives a row, with Name empty.
            var vNameless = new XElement(cInstitutions + "TELEFONIE", new XAttribute("ID", "FA-2"), new XElement(cInstitutions + "Kommunikationen", Comm(cInstitutions, 1, "0911 1940")));

            // A KontaktDetail without Kontakt gives no row and does not fail the export.
            var vNoKontakt = new XElement(cContacts + "KontaktDetail", new XAttribute("ID", Id(5)), new XAttribute("Status", "1"));

            using (new SddData(new[] { vPerson, vCompany, vInactive, vNoPhone, vNoKontakt }, new[] { vInstitution, vNameless }))
            {
                var vRun = new HostRun("TDatasourceDatev", "{}", "--guid", "g1");

                Assert.Equal(0, vRun.ExitCode);
                Assert.Equal(51, vRun.Fields.Count);
                Assert.All(vRun.Rows, r => Assert.Equal(51, r.Length));
                // Contacts come before institutions. Id(4) has no phone and Id(5) no Kontakt, so
                // neither appears.
                Assert.Equal(new[] { Id(1), Id(2), Id(3), "FA-1", "FA-2" }, vRun.Records.Select(r => r["Id"]));
                Assert.Equal(new[] { "", "0911 1940" }, new[] { vRun.Records[4]["Name"], vRun.Records[4]["PhoneNumber"] });
                var vMax = vRun.Records[0];
                // Caption joins the phone note with the name in parentheses.
                Assert.Equal(new[] { "Büro (Max Mustermann)", "DATEV_Adressaten", "0911 1", "+499111", "Büro", "Max Mustermann", "Maxi", "Person", "natürliche Person", "0" },
                    new[] { "Caption", "DatevDatasource", "PhoneNumber", "PhoneNormalizedNumber", "PhoneLabel", "Name", "AliasName", "ContactType", "TypeLabel", "IsBusinessLocation" }.Select(f => vMax[f]));
                Assert.Equal(new[] { "Weg 1", "90STR", "Postfach 1", "Ort PF", "", "DE" }, new[] { "StreetAddress", "StreetAddressPostalCode", "POBoxAddress", "POBoxAddressCity", "LargeCustomerAddress", "LargeCustomerAddressCountryCode" }.Select(f => vMax[f]));
                Assert.Equal(new[] { "a@x.example", "privat", "b@x.example", "", "" }, new[] { "EmailAddress1 ", "EmailLabel1", "EmailAddress2 ", "EmailLabel2", "EmailAddress3 " }.Select(f => vMax[f]));
                Assert.Equal(new[] { "0911 9", "+499119", "Fax", "https://x.example", "Web", "Chat", "@max", "241/1", "92411" },
                    new[] { "FaxNumber1", "FaxNormalizedNumber1", "FaxLabel1", "WebsiteUrl1", "WebsiteLabel1", "OtherLabel1", "OtherValue1", "TaxNumber", "NormalizedTaxNumber" }.Select(f => vMax[f]));
                // Without a note, the company caption uses the number in parentheses instead.
                Assert.Equal(new[] { "Firma GmbH (0911 2)", "Company", "1" }, new[] { "Caption", "ContactType", "IsBusinessLocation" }.Select(f => vRun.Records[1][f]));
                Assert.Equal(new[] { "privat (Nur Kurzname)", "Nur Kurzname", "Contact" }, new[] { "Caption", "Name", "ContactType" }.Select(f => vRun.Records[2][f]));
                var vFa = vRun.Records[3];
                // For an institution, ContactType is empty and IsBusinessLocation is "0". The city
                // comes from its GK address, the medium-5 number fills the fax, and the two
                // medium-6 entries fill Other 1 and 2.
                Assert.Equal(new[] { "Zentrale (Finanzamt)", "DATEV_Institutionen", "Finanzamt", "", "0", "Ort GK", "0911 1932", "Nr", "4711", "Nr2", "4712" },
                    new[] { "Caption", "DatevDatasource", "Name", "ContactType", "IsBusinessLocation", "LargeCustomerAddressCity", "FaxNumber1", "OtherLabel1", "OtherValue1", "OtherLabel2", "OtherValue2" }.Select(f => vFa[f]));
            }
        }

        [Fact]
        public void PreviewStopsAtTheRequestSizeWithContactsFirst()
        {
            var vInstitution = new XElement(cInstitutions + "TELEFONIE", new XAttribute("ID", "FA-1"), new XElement(cInstitutions + "Name", "Finanzamt"),
                new XElement(cInstitutions + "Kommunikationen", Comm(cInstitutions, 1, "0911 1930")));
            // Twelve contacts with one number each, plus one institution.
            using (new SddData(Enumerable.Range(1, 12).Select(i => Contact(i, 1, "K" + i, "Kontakt " + i, "1", Comm(cContacts, 1, "0911 " + i))), vInstitution))
            {
                var vRun = new HostRun("TDatasourceDatev", "{}");

                Assert.Equal(0, vRun.ExitCode);
                // Without --guid the export stops after ten rows, all from contacts, so the
                // institution is never reached.
                Assert.Equal(Enumerable.Range(1, 10).Select(Id), vRun.Records.Select(r => r["Id"]));
            }
        }

        [Fact]
        public void AContactWithSeveralNumbersGivesARowPerNumberUpToTen()
        {
            // One contact with eleven medium-1 numbers.
            using (new SddData(Contact(7, 2, "Firma", "Firma GmbH", "1", Enumerable.Range(1, 11).Select(i => Comm(cContacts, 1, "0911 " + i, "Nr " + i)).ToArray())))
            {
                var vRun = new HostRun("TDatasourceDatev", "{}", "--guid", "g1");

                Assert.Equal(0, vRun.ExitCode);
                Assert.All(vRun.Records, r => Assert.Equal(Id(7), r["Id"]));
                // Only the first ten numbers give rows, each captioned with its note and the long
                // name.
                Assert.Equal(Enumerable.Range(1, 10).Select(i => "Nr " + i + " (Firma GmbH)"), vRun.Records.Select(r => r["Caption"]));
            }
        }

        [Fact]
        public void AMalformedDataFileFailsTheExport()
        {
            // An unclosed document, written as-is through the string case of SddData.
            using (new SddData("<Browse xmlns=\"http://xml.datev.de/SDD/Browse/v01_2\"><KontaktDetail>"))
            {
                var vRun = new HostRun("TDatasourceDatev", "{}", "--guid", "g1");

                vRun.AssertError("Failed to export Datev data: ");
                // The failure comes before any row is sent.
                Assert.Empty(vRun.Rows);
            }
        }
    }
}

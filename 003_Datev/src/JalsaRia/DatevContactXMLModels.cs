using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace JalsaRia;

/// <summary>
/// XmlSerializer rejects a root element whose name or namespace differs from this one, so the
/// namespace must match the incoming document exactly.
/// </summary>
[XmlRoot("Browse", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
public class Browse
{
    [Display(Name = "Kontaktdetails")]
    [XmlArray("KontaktDetails")]
    [XmlArrayItem("KontaktDetail")]
    public List<ContactDetailRaw> ContactDetails { get; set; }
    /// <summary>
    /// Initializing the list means a document without a KontaktDetails element yields an empty list
    /// instead of null.
    /// </summary>
    public Browse()
    {
        ContactDetails = new();
    }
}

[XmlType("KontaktDetail", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
public class ContactDetailRaw
{
    [XmlAttribute("ID")]
    public string Id { get; set; }

    [XmlAttribute("Status")]
    public int Status { get; set; }
        
    [XmlAttribute("IstEhekontakt")]
    public int IsMarriageContactRaw { get; set; }

    [XmlElement("Kontakt")]
    public ContactRaw Kontakt { get; set; }

    /// <summary>
    /// Requires Kontakt to be set, since the first step dereferences it. It builds one domain
    /// object per record, and apart from the IsMarriageContact, BirthDate and Id steps that only
    /// change how a value is read, it discards no data except entries beyond the slot limits.
    /// </summary>
    public DatevContactBase ToDomain()
    {
        // Casting an int to an enum never throws, so unknown type numbers pass through and reach
        // the Contact branch below.
        var type = (ContactType)Kontakt.Typ;
        DatevContactBase e;
        if (type == ContactType.Person)
        {
            e = new Person
            {
                BirthDate = Kontakt.Geburtsdatum
            };
        }
        else if (type == ContactType.Company)
        {
            e = new Company();
        }
        else
        {
            e = new Contact
            {
                IsMarriageContact = (IsMarriageContactRaw == 1)
            };
        }
        // An ID such as an empty or malformed string does not stop the conversion; it simply maps
        // to Guid.Empty.
        e.Id = Guid.TryParse(Id, out var idGuid) ? idGuid : Guid.Empty;
        e.Status = Status;
        e.ContactType = type;
        e.IsBusinessLocation = (Kontakt.IstBetriebsstaette == 1);
        e.TypeLabel = (Kontakt.Typbezeichnung != null ? Kontakt.Typbezeichnung : string.Empty);
        e.ShortName = Kontakt.Kurzname;
        e.LongName = Kontakt.Langname;
        e.AliasName = Kontakt.Aliasname;
        // The first address of each kind wins; with two "PF" entries, only the first becomes
        // POBoxAddress.
        foreach (var a in Kontakt.Anschriften ?? new List<AnschriftRaw>())
        {
            // Null address parts become empty strings, so a stored Address never carries null
            // text.
            var addr = new Address(a.PLZ ?? string.Empty, a.Ort ?? string.Empty, a.StrassePostfach ?? string.Empty, a.Nation ?? string.Empty);
            if (a.Adressart == "PF")
            {
                if (e.POBoxAddress == null) { e.POBoxAddress = addr; }
            }
            else if (a.Adressart == "GK")
            {
                if (e.LargeCustomerAddress == null) { e.LargeCustomerAddress = addr; }
            }
            else
            {
                // Any other Adressart, including a missing one, is treated as a street address.
                if (e.StreetAddress == null) { e.StreetAddress = addr; }
            }
        }
        var phones = new List<PhoneRaw>();
        var emails = new List<EmailRaw>();
        var faxes = new List<FaxEntry>();
        var webs = new List<WebsiteEntry>();
        var others = new List<OtherEntry>();
        // Entries are grouped per medium in document order, and that order decides which slot each
        // entry gets later.
        foreach (var k in Kontakt.Kommunikationen != null ? Kontakt.Kommunikationen : new List<KommunikationRaw>())
        {
            // Replacing null with an empty string means a present entry without a note gets Label
            // "" rather than null.
            var num = (k.Nummer != null ? k.Nummer : string.Empty);
            var norm = (k.NormierteNummer != null ? k.NormierteNummer : string.Empty);
            var label = (k.Notiz != null ? k.Notiz : string.Empty);
            // Medium values that match none of the five cases are skipped without error.
            switch ((CommunicationMedium)k.Medium)
            {
                case CommunicationMedium.Phone:
                    phones.Add(new PhoneRaw(num, norm, label));
                    break;
                case CommunicationMedium.Email:
                    // The e-mail address is read from the same Nummer element that holds phone
                    // numbers.
                    emails.Add(new EmailRaw(num, label));
                    break;
                case CommunicationMedium.Fax:
                    faxes.Add(new FaxEntry(num, norm, label));
                    break;
                case CommunicationMedium.Website:
                    webs.Add(new WebsiteEntry(num, label));
                    break;
                case CommunicationMedium.Other:
                    others.Add(new OtherEntry(num, label));
                    break;
            }
        }
        // The helpers run only after the loop, because they need the complete per-medium lists to
        // fill slots by position.
        AssignPhones(e, phones);
        AssignEmails(e, emails);
        if (faxes.Count > 0) { e.Fax1 = faxes[0]; }
        if (faxes.Count > 1) { e.Fax2 = faxes[1]; }
        if (webs.Count > 0) { e.Website1 = webs[0]; }
        if (webs.Count > 1) { e.Website2 = webs[1]; }
        if (others.Count > 0) { e.Other1 = others[0]; }
        if (others.Count > 1) { e.Other2 = others[1]; }
        // Only the first tax relation is used; with none, TaxNumber and NormalizedTaxNumber stay
        // null.
        var finanz = (Kontakt.Finanzamtsbeziehungen != null ? Kontakt.Finanzamtsbeziehungen : new List<FinanzamtsbeziehungRaw>());
        if (finanz.Count > 0)
        {
            e.TaxNumber = finanz[0].Steuernummer;
            e.NormalizedTaxNumber = finanz[0].NormierteSteuernummer;
        }
        return e;
    }

    /// <summary>
    /// Copies list entries into slots by index; with 12 phones, entries 0 to 9 fill slots 1 to 10
    /// and the last two are dropped, and an empty list leaves every slot null.
    /// </summary>
    private static void AssignPhones(DatevContactBase e, List<PhoneRaw> list)
    {
        if (list.Count > 0) { e.PhoneNumber1 = list[0].Num; e.PhoneNormalizedNumber1 = list[0].Norm; e.PhoneLabel1 = list[0].Label; }
        if (list.Count > 1) { e.PhoneNumber2 = list[1].Num; e.PhoneNormalizedNumber2 = list[1].Norm; e.PhoneLabel2 = list[1].Label; }
        if (list.Count > 2) { e.PhoneNumber3 = list[2].Num; e.PhoneNormalizedNumber3 = list[2].Norm; e.PhoneLabel3 = list[2].Label; }
        if (list.Count > 3) { e.PhoneNumber4 = list[3].Num; e.PhoneNormalizedNumber4 = list[3].Norm; e.PhoneLabel4 = list[3].Label; }
        if (list.Count > 4) { e.PhoneNumber5 = list[4].Num; e.PhoneNormalizedNumber5 = list[4].Norm; e.PhoneLabel5 = list[4].Label; }
        if (list.Count > 5) { e.PhoneNumber6 = list[5].Num; e.PhoneNormalizedNumber6 = list[5].Norm; e.PhoneLabel6 = list[5].Label; }
        if (list.Count > 6) { e.PhoneNumber7 = list[6].Num; e.PhoneNormalizedNumber7 = list[6].Norm; e.PhoneLabel7 = list[6].Label; }
        if (list.Count > 7) { e.PhoneNumber8 = list[7].Num; e.PhoneNormalizedNumber8 = list[7].Norm; e.PhoneLabel8 = list[7].Label; }
        if (list.Count > 8) { e.PhoneNumber9 = list[8].Num; e.PhoneNormalizedNumber9 = list[8].Norm; e.PhoneLabel9 = list[8].Label; }
        if (list.Count > 9) { e.PhoneNumber10 = list[9].Num; e.PhoneNormalizedNumber10 = list[9].Norm; e.PhoneLabel10 = list[9].Label; }
    }

    /// <summary>
    /// Same positional copy with five slots, so a sixth e-mail is dropped.
    /// </summary>
    private static void AssignEmails(DatevContactBase e, List<EmailRaw> list)
    {
        if (list.Count > 0) { e.EmailAddress1 = list[0].Addr; e.EmailLabel1 = list[0].Label; }
        if (list.Count > 1) { e.EmailAddress2 = list[1].Addr; e.EmailLabel2 = list[1].Label; }
        if (list.Count > 2) { e.EmailAddress3 = list[2].Addr; e.EmailLabel3 = list[2].Label; }
        if (list.Count > 3) { e.EmailAddress4 = list[3].Addr; e.EmailLabel4 = list[3].Label; }
        if (list.Count > 4) { e.EmailAddress5 = list[4].Addr; e.EmailLabel5 = list[4].Label; }
    }

    /// <summary>
    /// Holds one phone between the sorting loop and AssignPhones; it is private because only this
    /// conversion uses it.
    /// </summary>
    private class PhoneRaw
    {
        public string Num { get; private set; }
        public string Norm { get; private set; }
        public string Label { get; private set; }
        public PhoneRaw(string num, string norm, string label)
        {
            Num = num;
            Norm = norm;
            Label = label;
        }
    }

    private class EmailRaw
    {
        public string Addr { get; private set; }
        public string Label { get; private set; }
        public EmailRaw(string addr, string label)
        {
            Addr = addr;
            Label = label;
        }
    }
}

// Im Folgenden die weiteren XML-Klassen gemäß Browse-XML-Schema:

public class ContactRaw
{
    [XmlElement("Typ")]
    public int Typ { get; set; }

    [XmlElement("IstBetriebsstaette")]
    public int IstBetriebsstaette { get; set; }

    [XmlElement("Typbezeichnung")]
    public string Typbezeichnung { get; set; }

    [XmlElement("Kurzname")]
    public string Kurzname { get; set; }

    [XmlElement("Langname")]
    public string Langname { get; set; }

    [XmlElement("Aliasname")]
    public string Aliasname { get; set; }

    [XmlElement("Geburtsdatum")]
    public DateTime? Geburtsdatum { get; set; }

    /// <summary>
    /// The item namespace is set explicitly so child elements are matched in the Browse namespace.
    /// </summary>
    [XmlArray("Anschriften")]
    [XmlArrayItem("Anschrift", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<AnschriftRaw> Anschriften { get; set; }

    [XmlArray("Kommunikationen")]
    [XmlArrayItem("Kommunikation", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<KommunikationRaw> Kommunikationen { get; set; }

    [XmlArray("Finanzamtsbeziehungen")]
    [XmlArrayItem("Finanzamtsbeziehung", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<FinanzamtsbeziehungRaw> Finanzamtsbeziehungen { get; set; }

    public ContactRaw()
    {
        Anschriften = new List<AnschriftRaw>();
        Kommunikationen = new List<KommunikationRaw>();
        Finanzamtsbeziehungen = new List<FinanzamtsbeziehungRaw>();
    }
}

public class AnschriftRaw
{
    [XmlElement("Adressart")]
    public string Adressart { get; set; }

    [XmlElement("PLZ")]
    public string PLZ { get; set; }

    [XmlElement("Ort")]
    public string Ort { get; set; }

    [XmlElement("StrassePostfach")]
    public string StrassePostfach { get; set; }

    [XmlElement("Nation")]
    public string Nation { get; set; }

    [XmlArray("Verwendungszwecke")]
    [XmlArrayItem("Verwendungszweck", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<VerwendungszweckRaw> Verwendungszwecke { get; set; }

    public AnschriftRaw()
    {
        Verwendungszwecke = new List<VerwendungszweckRaw>();
    }
}

public class KommunikationRaw
{
    [XmlElement("Medium")]
    public int Medium { get; set; }

    [XmlElement("Nummer")]
    public string Nummer { get; set; }

    [XmlElement("NormierteNummer")]
    public string NormierteNummer { get; set; }

    [XmlElement("Notiz")]
    public string Notiz { get; set; }

    [XmlArray("Verwendungszwecke")]
    [XmlArrayItem("Verwendungszweck", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<VerwendungszweckRaw> Verwendungszwecke { get; set; }

    public KommunikationRaw()
    {
        Verwendungszwecke = new List<VerwendungszweckRaw>();
    }
}

public class FinanzamtsbeziehungRaw
{
    /// <summary>
    /// Only the first relation's numbers reach the domain model.
    /// </summary>
    [XmlElement("Steuernummer")]
    public string Steuernummer { get; set; }

    [XmlElement("NormierteSteuernummer")]
    public string NormierteSteuernummer { get; set; }

    [XmlArray("Verwendungszwecke")]
    [XmlArrayItem("Verwendungszweck", Namespace = "http://xml.datev.de/SDD/Browse/v01_2")]
    public List<VerwendungszweckRaw> Verwendungszwecke { get; set; }

    public FinanzamtsbeziehungRaw()
    {
        Verwendungszwecke = new List<VerwendungszweckRaw>();
    }
}

public class VerwendungszweckRaw
{
    [XmlAttribute("Art")]
    public int Art { get; set; }
}

/*
 * Holds the flat contact model that XML contact records are mapped into, plus a list-based
 * institution model. DatevContactBase gives every repeated item a fixed numbered slot: ten phones,
 * five e-mails, two each of fax, website and other entries, and one address per address kind. Its
 * Display attributes supply the German captions shown for each field. Person, Company and Contact
 * each add only the one field that differs by contact kind, and DatevInstitution holds the same
 * kinds of data as open-ended lists of small entry classes instead of slots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace JalsaRia;

/// <summary>
/// One website slot of a contact; the mapping code fills Url from the communication's number text
/// and Label from its note, with missing values already replaced by empty strings.
/// </summary>
public class WebsiteEntry
{
	[Display(Name = "URL")]
	public string Url { get; set; }

	[Display(Name = "Bemerkung")]
	public string Label { get; set; }

	public WebsiteEntry(string url, string label)
	{
		Url = url;
		Label = label;
	}
}

/// <summary>
/// One free-form communication slot whose Value comes from the same number text that phones and
/// faxes use.
/// </summary>
public class OtherEntry
{
	[Display(Name = "Wert")]
	public string Value { get; set; }

	[Display(Name = "Bemerkung")]
	public string Label { get; set; }

	public OtherEntry(string value, string label)
	{
		Value = value;
		Label = label;
	}
}

/// <summary>
/// Shared flat shape of every contact kind; unused slots stay null, so a reader has to check each
/// numbered property instead of relying on a count.
/// </summary>
public abstract class DatevContactBase
{
    /// <summary>
    /// Set to Guid.Empty by the XML mapping when the source ID is not a valid GUID, so several
    /// contacts can share this value.
    /// </summary>
    [Display (Name = "ID")]
    public Guid Id { get; set; }
    [Display (Name = "Status")]
    public int Status { get; set; }
    [Display (Name = "Typ")]
    public ContactType ContactType { get; set; }
    /// <summary>
    /// Never null after mapping, because a missing type label becomes an empty string.
    /// </summary>
    [Display (Name = "Typbezeichnung")]
    public string TypeLabel { get; set; }
    [Display (Name = "Ist Betriebsstätte")]
    public bool IsBusinessLocation { get; set; }

    [Display(Name = "Kurzname")]
    public string? ShortName { get; set; }
    [Display(Name = "Langname")]
    public string? LongName { get; set; }
    [Display(Name = "Aliasname")]
    public string? AliasName { get; set; }

    /// <summary>
    /// Each address kind keeps only the first matching address; later addresses of the same kind
    /// are not stored anywhere.
    /// </summary>
    [Display(Name = "Straßenanschrift")]
    public Address? StreetAddress { get; set; }
    [Display(Name = "Postfachanschrift")]
    public Address? POBoxAddress { get; set; }
    [Display(Name = "Großkundenanschrift")]
    public Address? LargeCustomerAddress { get; set; }

    /// <summary>
    /// Phone slots are filled strictly in source order from 1 upward, so slot N is set only if
    /// slots 1 to N-1 are set; a contact with three phones has slots 4 to 10 null.
    /// </summary>
    [Display(Name = "Telefon 1")]
    public string? PhoneNumber1 { get; set; }
    /// <summary>
    /// The normalized form is stored next to the raw number, and neither is derived from the other
    /// here.
    /// </summary>
    [Display(Name = "Telefon 1 (normiert)")]
    public string? PhoneNormalizedNumber1 { get; set; }
    [Display(Name = "Telefon 1 Bemerkung")]
    public string? PhoneLabel1 { get; set; }
    [Display(Name = "Telefon 2")]
    public string? PhoneNumber2 { get; set; }
    [Display(Name = "Telefon 2 (normiert)")]
    public string? PhoneNormalizedNumber2 { get; set; }
    [Display(Name = "Telefon 2 Bemerkung")]
    public string? PhoneLabel2 { get; set; }
    [Display(Name = "Telefon 3")]
    public string? PhoneNumber3 { get; set; }
    [Display(Name = "Telefon 3 (normiert)")]
    public string? PhoneNormalizedNumber3 { get; set; }
    [Display(Name = "Telefon 3 Bemerkung")]
    public string? PhoneLabel3 { get; set; }
    [Display(Name = "Telefon 4")]
    public string? PhoneNumber4 { get; set; }
    [Display(Name = "Telefon 4 (normiert)")]
    public string? PhoneNormalizedNumber4 { get; set; }
    [Display(Name = "Telefon 4 Bemerkung")]
    public string? PhoneLabel4 { get; set; }
    [Display(Name = "Telefon 5")]
    public string? PhoneNumber5 { get; set; }
    [Display(Name = "Telefon 5 (normiert)")]
    public string? PhoneNormalizedNumber5 { get; set; }
    [Display(Name = "Telefon 5 Bemerkung")]
    public string? PhoneLabel5 { get; set; }
    [Display(Name = "Telefon 6")]
    public string? PhoneNumber6 { get; set; }
    [Display(Name = "Telefon 6 (normiert)")]
    public string? PhoneNormalizedNumber6 { get; set; }
    [Display(Name = "Telefon 6 Bemerkung")]
    public string? PhoneLabel6 { get; set; }
    [Display(Name = "Telefon 7")]
    public string? PhoneNumber7 { get; set; }
    [Display(Name = "Telefon 7 (normiert)")]
    public string? PhoneNormalizedNumber7 { get; set; }
    [Display(Name = "Telefon 7 Bemerkung")]
    public string? PhoneLabel7 { get; set; }
    [Display(Name = "Telefon 8")]
    public string? PhoneNumber8 { get; set; }
    [Display(Name = "Telefon 8 (normiert)")]
    public string? PhoneNormalizedNumber8 { get; set; }
    [Display(Name = "Telefon 8 Bemerkung")]
    public string? PhoneLabel8 { get; set; }
    [Display(Name = "Telefon 9")]
    public string? PhoneNumber9 { get; set; }
    [Display(Name = "Telefon 9 (normiert)")]
    public string? PhoneNormalizedNumber9 { get; set; }
    [Display(Name = "Telefon 9 Bemerkung")]
    public string? PhoneLabel9 { get; set; }
    [Display(Name = "Telefon 10")]
    public string? PhoneNumber10 { get; set; }
    [Display(Name = "Telefon 10 (normiert)")]
    public string? PhoneNormalizedNumber10 { get; set; }
    [Display(Name = "Telefon 10 Bemerkung")]
    public string? PhoneLabel10 { get; set; }

    /// <summary>
    /// E-mail slots follow the same in-order filling as phones, but there are only five and no
    /// normalized form.
    /// </summary>
    [Display(Name = "E-Mail 1")]
    public string? EmailAddress1 { get; set; }
    [Display(Name = "E-Mail 1 Bemerkung")]
    public string? EmailLabel1 { get; set; }
    [Display(Name = "E-Mail 2")]
    public string? EmailAddress2 { get; set; }
    [Display(Name = "E-Mail 2 Bemerkung")]
    public string? EmailLabel2 { get; set; }
    [Display(Name = "E-Mail 3")]
    public string? EmailAddress3 { get; set; }
    [Display(Name = "E-Mail 3 Bemerkung")]
    public string? EmailLabel3 { get; set; }
    [Display(Name = "E-Mail 4")]
    public string? EmailAddress4 { get; set; }
    [Display(Name = "E-Mail 4 Bemerkung")]
    public string? EmailLabel4 { get; set; }
    [Display(Name = "E-Mail 5")]
    public string? EmailAddress5 { get; set; }
    [Display(Name = "E-Mail 5 Bemerkung")]
    public string? EmailLabel5 { get; set; }

    /// <summary>
    /// Only the first two faxes, websites and other entries of a contact get a slot.
    /// </summary>
    [Display(Name = "Telefax 1")]
    public FaxEntry? Fax1 { get; set; }
    [Display(Name = "Telefax 2")]
    public FaxEntry? Fax2 { get; set; }

    [Display(Name = "Internet 1")]
    public WebsiteEntry? Website1 { get; set; }
    [Display(Name = "Internet 2")]
    public WebsiteEntry? Website2 { get; set; }

    [Display(Name = "Sonstiges 1")]
    public OtherEntry? Other1 { get; set; }
    [Display(Name = "Sonstiges 2")]
    public OtherEntry? Other2 { get; set; }

    /// <summary>
    /// Taken from the first tax-office relation only; both stay null when the contact has none.
    /// </summary>
    [Display(Name = "Steuernummer")]
    public string? TaxNumber { get; set; }
    [Display(Name = "Normierte Steuernummer")]
    public string? NormalizedTaxNumber { get; set; }
}

/// <summary>
/// Keeps communications as lists, so there is no fixed limit per kind; the lists start empty rather
/// than null, while the three addresses start null.
/// </summary>
public class DatevInstitution
{
	public string? Id { get; set; }

	public string? Name { get; set; }

	public List<DatevInstitutionPhone> Phones { get; set; } = new();

	public List<DatevInstitutionEmail> Emails { get; set; } = new();

	public List<DatevInstitutionFax> Faxes { get; set; } = new();

	public List<DatevInstitutionWebsite> Websites { get; set; } = new();

	public List<DatevInstitutionOther> Others { get; set; } = new();

	public Address? POBoxAddress { get; set; } = null;

	public Address? LargeCustomerAddress { get; set; } = null;

	public Address? StreetAddress { get; set; } = null;
}

/// <summary>
/// Number and NormalizedNumber are declared non-nullable but have no initializer or constructor, so
/// they stay null until assigned.
/// </summary>
public class DatevInstitutionPhone
{
	public string Number { get; set; }
	public string NormalizedNumber { get; set; }
	public string? Label { get; set; }
}

public class DatevInstitutionEmail
{
	public string Address { get; set; }
	public string? Label { get; set; }
}

public class DatevInstitutionFax
{
	public string Number { get; set; }
	public string NormalizedNumber { get; set; }
	public string? Label { get; set; }
}

public class DatevInstitutionWebsite
{
	public string Url { get; set; }
	public string? Label { get; set; }
}

public class DatevInstitutionOther
{
	public string? Value { get; set; }
	public string? Label { get; set; }
}

/// <summary>
/// Used for every contact type other than person and company; only this kind carries the marriage
/// flag.
/// </summary>
public class Contact : DatevContactBase
{
    [Display(Name = "Ist Ehekontakt")]
    public bool IsMarriageContact {
        get; set;
    }
}

/// <summary>
/// BirthDate is null when the source record has no birth date element.
/// </summary>
public class Person : DatevContactBase
{
    [Display(Name = "Geburtsdatum")]
    public DateTime? BirthDate {
        get; set;
    }
}
    
/// <summary>
/// Adds nothing to the base; the separate class lets callers tell companies apart by runtime type.
/// </summary>
public class Company : DatevContactBase
{

}

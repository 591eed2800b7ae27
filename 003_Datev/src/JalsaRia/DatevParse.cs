/*
 * Turns XML exports into model objects. RetrieveContacts maps each contact-namespace KontaktDetail
 * element that has a Kontakt child through ParseContact, and RetrieveInstitutions maps each
 * institution-namespace TELEFONIE element through ParseInstitution. Both parsers read values with
 * the null-tolerant GetString, GetInt and GetAttribute helpers, sort addresses by their Adressart
 * code and sort communication entries by their Medium code. Contacts receive their communication
 * entries into fixed numbered slots, filled in document order, while institutions collect every
 * entry in lists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Xml.Linq;

namespace JalsaRia
{
	public class DatevParse
	{
		public static List<DatevContactBase> RetrieveContacts(XDocument aXmlDocument)
		{
			// Details without a Kontakt child are skipped here, so ParseContact can rely on
			// contact being non-null. ToList parses eagerly, so a single Status attribute that is
			// not an integer throws and no list is returned.
			return aXmlDocument.Descendants(NamespaceContacts + "KontaktDetail").Where(d => d.Element(NamespaceContacts + "Kontakt") != null).Select(ParseContact).ToList();
		}

		public static List<DatevInstitution> RetrieveInstitutions(XDocument aXmlDocument)
		{
			// Every TELEFONIE element at any depth is taken with no filter; one without an ID
			// attribute or Name child yields an institution with those left null.
			return aXmlDocument.Descendants(NamespaceInstitutions + "TELEFONIE").Select(ParseInstitution).ToList();
		}

		private static DatevContactBase ParseContact(XElement detail)
		{
			var contact = detail.Element(NamespaceContacts + "Kontakt");
			// A missing or non-numeric Typ reads as 0 through GetInt and falls through to the
			// Contact branch.
			var type = GetInt(contact, NamespaceContacts, "Typ");
			DatevContactBase target;
			// Typ 1 builds a Person, Typ 2 a Company and any other value a Contact; for example,
			// Typ 7 yields a Contact whose ContactType is the undefined value 7.
			if (type == (int)ContactType.Person)
			{
				// BirthDate stays null when Geburtsdatum is absent or cannot be parsed by
				// ParseDate.
				target = new Person
				{
					BirthDate = ParseDate(GetString(contact, NamespaceContacts, "Geburtsdatum"))
				};
			}
			else if (type == (int)ContactType.Company)
			{
				target = new Company();
			}
			else
			{
				var datevContact = new Contact();
				// IstEhekontakt is read as an attribute of the KontaktDetail element, not of
				// Kontakt, and only the exact text 1 counts as true.
				datevContact.IsMarriageContact = GetAttribute(detail, "IstEhekontakt") == "1";
				target = datevContact;
			}
			// An absent or malformed ID gives Guid.Empty instead of an error, so several contacts
			// can end up with that same Id.
			target.Id = Guid.TryParse(GetAttribute(detail, "ID"), out var guid) ? guid : Guid.Empty;
			// A missing Status defaults to 0, but a non-numeric value that is present makes
			// int.Parse throw FormatException.
			target.Status = int.Parse(GetAttribute(detail, "Status") ?? "0");
			target.ContactType = (ContactType)type;
			target.IsBusinessLocation = GetString(contact, NamespaceContacts, "IstBetriebsstaette") == "1";
			// TypeLabel falls back to an empty string, while the three names below stay null when
			// their elements are missing.
			target.TypeLabel = GetString(contact, NamespaceContacts, "Typbezeichnung") ?? string.Empty;
			target.ShortName = GetString(contact, NamespaceContacts, "Kurzname");
			target.LongName = GetString(contact, NamespaceContacts, "Langname");
			target.AliasName = GetString(contact, NamespaceContacts, "Aliasname");
			// Descendants searches every depth under Kontakt, so nested Anschrift elements are
			// counted too.
			foreach (var addressElement in contact.Descendants(NamespaceContacts + "Anschrift"))
			{
				// A missing PLZ, Ort, StrassePostfach or Nation becomes an empty string, so an
				// Address is built even from an empty Anschrift.
				var address = new Address(GetString(addressElement, NamespaceContacts, "PLZ") ?? string.Empty, GetString(addressElement, NamespaceContacts, "Ort") ?? string.Empty, GetString(addressElement, NamespaceContacts, "StrassePostfach") ?? string.Empty, GetString(addressElement, NamespaceContacts, "Nation") ?? string.Empty);
				var addressType = GetString(addressElement, NamespaceContacts, "Adressart");
				// PF goes to the PO box slot, GK to the large-customer slot, and any other or
				// missing Adressart to the street slot; in each slot the first address in document
				// order wins and later ones are dropped.
				if (addressType == "PF")
				{
					if (target.POBoxAddress == null)
					{
						target.POBoxAddress = address;
					}
				}
				else if (addressType == "GK")
				{
					if (target.LargeCustomerAddress == null)
					{
						target.LargeCustomerAddress = address;
					}
				}
				else
				{
					if (target.StreetAddress == null)
					{
						target.StreetAddress = address;
					}
				}
			}
			var phoneList = new List<string[]>();
			var emailList = new List<string[]>();
			var faxList = new List<FaxEntry>();
			var websiteList = new List<WebsiteEntry>();
			var otherList = new List<OtherEntry>();
			foreach (var communicationElement in contact.Descendants(NamespaceContacts + "Kommunikation"))
			{
				var number = GetString(communicationElement, NamespaceContacts, "Nummer") ?? string.Empty;
				var normalizedNumber = GetString(communicationElement, NamespaceContacts, "NormierteNummer") ?? string.Empty;
				var note = GetString(communicationElement, NamespaceContacts, "Notiz") ?? string.Empty;
				// Medium codes follow CommunicationMedium: 1 phone, 2 email, 3 website, 5 fax, 6
				// other. A missing code (read as 0), 4, or any other number matches no case, and
				// the entry is dropped.
				var medium = GetInt(communicationElement, NamespaceContacts, "Medium");
				switch ((CommunicationMedium)medium)
				{
					case CommunicationMedium.Phone:
						// Phone entries are stored as [number, normalized number, note] and email
						// entries as [number, note]; AssignPhones and AssignEmails depend on these
						// index positions.
						phoneList.Add(new[] { number, normalizedNumber, note });
						break;
					case CommunicationMedium.Email:
						emailList.Add(new[] { number, note });
						break;
					case CommunicationMedium.Fax:
						faxList.Add(new FaxEntry(number, normalizedNumber, note));
						break;
					case CommunicationMedium.Website:
						websiteList.Add(new WebsiteEntry(number, note));
						break;
					case CommunicationMedium.Other:
						otherList.Add(new OtherEntry(number, note));
						break;
				}
			}
			// At most ten phones and five emails are kept, in document order; for example, twelve
			// phone entries fill PhoneNumber1 to PhoneNumber10 and the last two are ignored.
			AssignPhones(target, phoneList);
			AssignEmails(target, emailList);
			// Fax, website and other entries fill at most two slots each, so a contact with three
			// faxes keeps only the first two.
			if (faxList.Count > 0)
			{
				target.Fax1 = faxList[0];
			}
			if (faxList.Count > 1)
			{
				target.Fax2 = faxList[1];
			}
			if (websiteList.Count > 0)
			{
				target.Website1 = websiteList[0];
			}
			if (websiteList.Count > 1)
			{
				target.Website2 = websiteList[1];
			}
			if (otherList.Count > 0)
			{
				target.Other1 = otherList[0];
			}
			if (otherList.Count > 1)
			{
				target.Other2 = otherList[1];
			}
			// Only the first Finanzamtsbeziehung found is used; without one, TaxNumber and
			// NormalizedTaxNumber are not set.
			var taxOfficeElement = contact.Descendants(NamespaceContacts + "Finanzamtsbeziehung").FirstOrDefault();
			if (taxOfficeElement != null)
			{
				target.TaxNumber = GetString(taxOfficeElement, NamespaceContacts, "Steuernummer");
				target.NormalizedTaxNumber = GetString(taxOfficeElement, NamespaceContacts, "NormierteSteuernummer");
			}
			return target;
		}

		private static DatevInstitution ParseInstitution(XElement detail)
		{
			// The institution Id keeps the raw text of the ID attribute, whereas contacts parse it
			// into a Guid.
			var institution = new DatevInstitution
			{
				Id = GetAttribute(detail, "ID"),
				Name = GetString(detail, NamespaceInstitutions, "Name")
			};
			// Institutions have no slot limits: every recognised communication entry is appended
			// to its list, and unknown Medium codes are dropped as they are for contacts.
			foreach (var communicationElement in detail.Descendants(NamespaceInstitutions + "Kommunikation"))
			{
				var value = GetString(communicationElement, NamespaceInstitutions, "Nummer") ?? string.Empty;
				var normalizedNumber = GetString(communicationElement, NamespaceInstitutions, "NormierteNummer") ?? string.Empty;
				var note = GetString(communicationElement, NamespaceInstitutions, "Notiz") ?? string.Empty;
				var type = GetInt(communicationElement, NamespaceInstitutions, "Medium");
				switch ((CommunicationMedium)type)
				{
					case CommunicationMedium.Phone:
						institution.Phones.Add(new DatevInstitutionPhone
						{
							Number = value,
							NormalizedNumber = normalizedNumber,
							Label = note
						});
						break;
					case CommunicationMedium.Email:
						institution.Emails.Add(new DatevInstitutionEmail
						{
							Address = value,
							Label = note
						});
						break;
					case CommunicationMedium.Fax:
						institution.Faxes.Add(new DatevInstitutionFax
						{
							Number = value,
							NormalizedNumber = normalizedNumber,
							Label = note
						});
						break;
					case CommunicationMedium.Website:
						institution.Websites.Add(new DatevInstitutionWebsite
						{
							Url = value,
							Label = note
						});
						break;
					case CommunicationMedium.Other:
						institution.Others.Add(new DatevInstitutionOther
						{
							Value = value,
							Label = note
						});
						break;
				}
			}
			foreach (var element in detail.Descendants(NamespaceInstitutions + "Anschrift"))
			{
				var address = new Address(GetString(element, NamespaceInstitutions, "PLZ") ?? string.Empty, GetString(element, NamespaceInstitutions, "Ort") ?? string.Empty, GetString(element, NamespaceInstitutions, "StrassePostfach") ?? string.Empty, GetString(element, NamespaceInstitutions, "Nation") ?? string.Empty);
				var addressType = GetString(element, NamespaceInstitutions, "Adressart");
				// Addresses are slotted by Adressart with the same first-wins rule as in
				// ParseContact.
				if (addressType == "PF")
				{
					if (institution.POBoxAddress == null)
					{
						institution.POBoxAddress = address;
					}
				}
				else if (addressType == "GK")
				{
					if (institution.LargeCustomerAddress == null)
					{
						institution.LargeCustomerAddress = address;
					}
				}
				else
				{
					if (institution.StreetAddress == null)
					{
						institution.StreetAddress = address;
					}
				}
			}
			return institution;
		}

		/// <summary>
		/// Copies up to ten [number, normalized, note] triples into the numbered properties. Each
		/// guard checks count, so a shorter list leaves the higher slots untouched; for example,
		/// count 3 sets only slots 1 to 3.
		/// </summary>
		private static void AssignPhones(DatevContactBase e, List<string[]> list)
		{
			var count = list.Count;
			if (count > 0)
			{
				e.PhoneNumber1 = list[0][0];
				e.PhoneNormalizedNumber1 = list[0][1];
				e.PhoneLabel1 = list[0][2];
			}
			if (count > 1)
			{
				e.PhoneNumber2 = list[1][0];
				e.PhoneNormalizedNumber2 = list[1][1];
				e.PhoneLabel2 = list[1][2];
			}
			if (count > 2)
			{
				e.PhoneNumber3 = list[2][0];
				e.PhoneNormalizedNumber3 = list[2][1];
				e.PhoneLabel3 = list[2][2];
			}
			if (count > 3)
			{
				e.PhoneNumber4 = list[3][0];
				e.PhoneNormalizedNumber4 = list[3][1];
				e.PhoneLabel4 = list[3][2];
			}
			if (count > 4)
			{
				e.PhoneNumber5 = list[4][0];
				e.PhoneNormalizedNumber5 = list[4][1];
				e.PhoneLabel5 = list[4][2];
			}
			if (count > 5)
			{
				e.PhoneNumber6 = list[5][0];
				e.PhoneNormalizedNumber6 = list[5][1];
				e.PhoneLabel6 = list[5][2];
			}
			if (count > 6)
			{
				e.PhoneNumber7 = list[6][0];
				e.PhoneNormalizedNumber7 = list[6][1];
				e.PhoneLabel7 = list[6][2];
			}
			if (count > 7)
			{
				e.PhoneNumber8 = list[7][0];
				e.PhoneNormalizedNumber8 = list[7][1];
				e.PhoneLabel8 = list[7][2];
			}
			if (count > 8)
			{
				e.PhoneNumber9 = list[8][0];
				e.PhoneNormalizedNumber9 = list[8][1];
				e.PhoneLabel9 = list[8][2];
			}
			if (count > 9)
			{
				e.PhoneNumber10 = list[9][0];
				e.PhoneNormalizedNumber10 = list[9][1];
				e.PhoneLabel10 = list[9][2];
			}
		}

		/// <summary>
		/// Follows the same pattern as AssignPhones for [address, note] pairs, capped at five.
		/// </summary>
		private static void AssignEmails(DatevContactBase e, List<string[]> list)
		{
			var count = list.Count;
			if (count > 0)
			{
				e.EmailAddress1 = list[0][0];
				e.EmailLabel1 = list[0][1];
			}
			if (count > 1)
			{
				e.EmailAddress2 = list[1][0];
				e.EmailLabel2 = list[1][1];
			}
			if (count > 2)
			{
				e.EmailAddress3 = list[2][0];
				e.EmailLabel3 = list[2][1];
			}
			if (count > 3)
			{
				e.EmailAddress4 = list[3][0];
				e.EmailLabel4 = list[3][1];
			}
			if (count > 4)
			{
				e.EmailAddress5 = list[4][0];
				e.EmailLabel5 = list[4][1];
			}
		}

		/// <summary>
		/// Returns null for a null parent or a missing child, so callers can chain lookups and
		/// supply defaults with ??. Value joins the text of all descendants of the child.
		/// </summary>
		private static string GetString(XElement parent, XNamespace nameSpace, string localName)
		{
			if (parent == null)
			{
				return null;
			}
			var element = parent.Element(nameSpace + localName);
			if (element == null)
			{
				return null;
			}
			return element.Value;
		}

		private static int GetInt(XElement parent, XNamespace nameSpace, string localName)
		{
			int result;
			// int.TryParse fails on null as well as on non-numeric text, so both give 0.
			if (!int.TryParse(GetString(parent, nameSpace, localName), out result))
			{
				return 0;
			}
			return result;
		}

		/// <summary>
		/// The name is converted to an XName without a namespace, so a namespaced attribute with
		/// the same local name is not found.
		/// </summary>
		private static string GetAttribute(XElement element, string name)
		{
			if (element == null)
			{
				return null;
			}
			var attribute = element.Attribute(name);
			if (attribute == null)
			{
				return null;
			}
			return attribute.Value;
		}

		private static DateTime? ParseDate(string value)
		{
			// Parses using the current culture's formats; null or unparseable input gives null
			// rather than DateTime.MinValue.
			if (!DateTime.TryParse(value, out var result))
			{
				return null;
			}
			return result;
		}

		/// <summary>
		/// Element names in contact exports are qualified with this namespace and institution names
		/// with the next one; attributes are read without a namespace.
		/// </summary>
		private static readonly XNamespace NamespaceContacts = "http://xml.datev.de/SDD/Browse/v01_2";
		private static readonly XNamespace NamespaceInstitutions = "http://xml.datev.de/inst/v01";
	}
}

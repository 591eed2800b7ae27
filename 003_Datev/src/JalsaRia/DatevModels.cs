/*
 * Defines the contact-type and communication-medium codes that DatevParse reads from XML, each
 * with a display name from DataAnnotations.
 */
using System.ComponentModel.DataAnnotations;

namespace JalsaRia
{
	public enum ContactType
	{
		[Display(Name = "Kontakt")]
		Contact,
		[Display(Name = "Person")]
		Person,
		[Display(Name = "Betrieb")]
		Company
	}
	/// <summary>
	/// Email and Website follow implicitly as 2 and 3, and Other as 6, giving the same numbers as
	/// Medium.
	/// </summary>
	public enum CommunicationMedium
	{
		[Display(Name = "Telefon")]
		Phone = 1,
		[Display(Name = "E-Mail")]
		Email,
		[Display(Name = "Internet")]
		Website,
		[Display(Name = "Telefax")]
		Fax = 5,
		[Display(Name = "Sonstiges")]
		Other
	}
}

/*
 * Plain data holders for a postal address and a fax number, each filled in full by its
 * constructor. The DataAnnotations Display attributes give annotation-aware consumers a caption to
 * show instead of the property name.
 */
namespace JalsaRia
{
    public class Address
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "PLZ")]
        public string PostalCode { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Ort")]
        public string City { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Straße / Postfach")]
        public string StreetOrPOBox { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Nation")]
        public string CountryCode { get; set; }

        /// <summary>
        /// Stores the four values as given, without checks, so null or empty parts stay as they
        /// are.
        /// </summary>
        public Address(string postalCode, string city, string streetOrPOBox, string countryCode)
        {
            this.PostalCode = postalCode;
            this.City = city;
            this.StreetOrPOBox = streetOrPOBox;
            this.CountryCode = countryCode;
        }
    }

    public class FaxEntry
    {
        [System.ComponentModel.DataAnnotations.Display(Name = "Nummer")]
        public string Number { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Normierte Nummer")]
        public string NormalizedNumber { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Bemerkung")]
        public string Label { get; set; }

        /// <summary>
        /// Keeps the raw and the normalized number side by side; nothing here derives one from the
        /// other.
        /// </summary>
        public FaxEntry(string number, string normalizedNumber, string label)
        {
            this.Number = number;
            this.NormalizedNumber = normalizedNumber;
            this.Label = label;
        }
    }
}

namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// Represents a contact object returned inside the 'contacts' list
    /// </summary>
    public class GetApex27ContactsResponseItem
    {
        /// <summary>Contact ID</summary>
        public long? id { get; set; }

        /// <summary>First name</summary>
        public string firstName { get; set; }

        /// <summary>Last name</summary>
        public string lastName { get; set; }

        /// <summary>Organization/Company for the contact</summary>
        public string companyName { get; set; }

        /// <summary>Address line 1</summary>
        public string address1 { get; set; }

        /// <summary>Address line 2</summary>
        public string address2 { get; set; }

        /// <summary>City</summary>
        public string city { get; set; }

        /// <summary>County</summary>
        public string county { get; set; }

        /// <summary>Postcode/zip</summary>
        public string postalCode { get; set; }

        /// <summary>Email address</summary>
        public string email { get; set; }

        /// <summary>Mobile phone number</summary>
        public string mobile { get; set; }

        /// <summary>Primary phone number</summary>
        public string phone { get; set; }

        /// <summary>Work phone number</summary>
        public string workPhone { get; set; }
    }
}

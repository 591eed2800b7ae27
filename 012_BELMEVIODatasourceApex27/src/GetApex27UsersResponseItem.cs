namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// Represents a user object returned inside the 'users' list
    /// </summary>
    public class GetApex27UsersResponseItem
    {
        /// <summary>User ID</summary>
        public long? id { get; set; }

        /// <summary>Email address</summary>
        public string email { get; set; }

        /// <summary>Primary phone number</summary>
        public string phone { get; set; }

        /// <summary>Mobile phone number</summary>
        public string mobile { get; set; }

        /// <summary>First name</summary>
        public string firstName { get; set; }

        /// <summary>Last name</summary>
        public string lastName { get; set; }
    }
}

/*
 * Plain data classes that Newtonsoft.Json maps to and from the JSON exchanged with the remote
 * service. They cover the stored datasource settings, the OAuth token reply, the GraphQL clients
 * request with its paging variables, and the nested clients response of edges, nodes, phones,
 * addresses and page info. Member names are lowercase to match the JSON keys. Members missing from
 * a reply keep the defaults set here.
 */
using System.Collections.Generic;
using CloudCTI.Datasource2;
using Newtonsoft.Json;

namespace PriroTix
{
    /// <summary>
    /// Deserialized from the datasource settings JSON. Initialization requires the refresh token,
    /// and it blanks the access token after handing the settings on.
    /// </summary>
    public class JobberSettings
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }

    public class JobberAPITokenResponse
    {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
    }

    public class JobberAPIRequestClients
    {
        public string query { get; set; }
        public JobberAPIRequestClientsVariables variables { get; set; } = new JobberAPIRequestClientsVariables();
    }

    public class JobberAPIRequestClientsVariables
    {
        public int first { get; set; } = 10;
        /// <summary>
        /// Null asks for the first page; after that it carries the previous page's endCursor.
        /// </summary>
        public string after { get; set; } = null;
    }

    public class JobberAPIResponseClients
    {
        public JobberAPIResponseClientsData data { get; set; }
    }

    public class JobberAPIResponseClientsData
    {
        public JobberAPIResponseClientsDataClients clients { get; set; }
    }

    public class JobberAPIResponseClientsDataClients
    {
      public List<JobberAPIResponseClientsDataClientsEdge> edges { get; set; }
      public JobberAPIResponseClientsDataClientsPageInfo    pageInfo { get; set; }
    }

    public class JobberAPIResponseClientsDataClientsEdge
    {
      public JobberAPIResponseClientsDataClientsEdgeNode node { get; set; }
    }

    public class JobberAPIResponseClientsDataClientsEdgeNode
    {
        public string jobberWebUri { get; set; } = "";
        public bool isCompany { get; set; } = false;
        public bool isLead { get; set; } = false;
        public string email { get; set; } = "";
        /// <summary>
        /// Stays null when the reply omits phones, and the importer skips clients that have no
        /// phones.
        /// </summary>
        public List<JobberAPIResponseClientsDataClientsEdgeNodePhone> phones { get; set; } = null;
        public string companyName { get; set; } = "";
        public string id { get; set; } = "";
        public string name { get; set; } = "";
        public JobberAPIResponseClientsDataClientsEdgeNodeClientProperties clientProperties { get; set; } = null;
    }

    public class JobberAPIResponseClientsDataClientsEdgeNodePhone
    {
        public string description { get; set; } = "";
        public string number { get; set; } = "";
    }

    public class JobberAPIResponseClientsDataClientsEdgeNodeClientProperties
    {
        public List<JobberAPIResponseClientsDataClientsEdgeNodeClientPropertiesNode> nodes { get; set; }
    }

    public class JobberAPIResponseClientsDataClientsEdgeNodeClientPropertiesNode
    {
        public JobberAPIResponseClientsDataClientsEdgeNodeClientPropertiesNodeAddress address { get; set; }
    }

    /// <summary>
    /// The query also asks for province, which has no member here, so the deserializer drops it.
    /// </summary>
    public class JobberAPIResponseClientsDataClientsEdgeNodeClientPropertiesNodeAddress
    {
        public string city { get; set; }
        public string country { get; set; }
        public string postalCode { get; set; }
        public string street { get; set; }
    }

    public class JobberAPIResponseClientsDataClientsPageInfo
    {
        /// <summary>
        /// The importer stops when hasNextPage is false, or when endCursor is empty or repeats the
        /// cursor just sent.
        /// </summary>
        public string endCursor { get; set; } = "";
        public bool hasNextPage { get; set; } = false;
    }
}

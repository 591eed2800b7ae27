/*
 * Plain data shapes for Hubspot API replies. Their lowercase property names mirror the reply's
 * field names, so a JSON deserializer can fill them by name. A token reply carries the access
 * token, the refresh token and expires_in. A deals reply nests a list of deals plus a paging link.
 * Each deal holds its id, update time, name and the ids of its linked contacts and companies.
 */
namespace DrateDor {
    using System.Collections.Generic;

    public class HubspotAccessTokenResponse {
        public string access_token { get; set; }
        public string refresh_token { get; set; }
        public int expires_in { get; set; }
    }

    public class HubspotGetResponseDeals {
        public List<HubspotGetResponseDealsResultDeal> results { get; set; }
        /// <summary>
        /// Nested as paging.next.link, holding the link to the next page of results.
        /// </summary>
        public HubspotGetResponseDealsPaging paging { get; set; }
    }

    /// <summary>
    /// Unlike the list reply, a search reply has neither paging nor deal ids, only update time and
    /// properties.
    /// </summary>
    public class HubspotGetResponseSearchDeals {
        public List<HubspotGetResponseSearchDealsResultDeal> results { get; set; }
    }

    public class HubspotGetResponseDealsPaging {
        public HubspotGetResponseDealsPagingNext next { get; set; }
    }

    public class HubspotGetResponseDealsPagingNext {
        public string link { get; set; }
    }

    public class HubspotGetResponseDealsResultDeal {
        public string id { get; set; }
        public string updatedAt { get; set; }
        public HubspotGetResponseDealsDealProperties properties { get; set; }
        public HubspotGetResponseDealsDealAssociations associations { get; set; }
    }

    public class HubspotGetResponseSearchDealsResultDeal {
        public string updatedAt { get; set; }
        public HubspotGetResponseDealsDealProperties properties { get; set; }
    }

    public class HubspotGetResponseDealsDealProperties {
        public string dealname { get; set; }
    }

    public class HubspotGetResponseDealsDealAssociations {
        public HubspotGetResponseDealsDealAssociationsItem contacts { get; set; }
        public HubspotGetResponseDealsDealAssociationsItem companies { get; set; }
    }

    public class HubspotGetResponseDealsDealAssociationsItem {
        public List<HubspotGetResponseDealsDealAssociationsItemResult> results { get; set; }
    }

    public class HubspotGetResponseDealsDealAssociationsItemResult {
        public string id;
    }
}

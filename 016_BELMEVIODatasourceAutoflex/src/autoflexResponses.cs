/*
 * JSON shapes for the login, contact, communication-type, contact-communication and vehicle
 * responses, which Newtonsoft.Json fills by matching property names to JSON keys. AutoflexContact
 * is the flattened contact that is kept between fetching a page and building its rows.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace BELMEVIODatasourceAutoflex
{
	public class AutoflexGetTokenResponse
	{
		public string token { get; set; }
		/// <summary>
		/// Base URL for every request after login, replacing the login host.
		/// </summary>
		public string api_url { get; set; }
	}

	public class AutoflexGetContactsResponse
	{
		public List<AutoflexGetContactsResponseContact> data { get; set; }
	}

	public class AutoflexGetContactsResponseContact
	{
		public string firstname { get; set; }
		public string address { get; set; }
		public string city { get; set; }
		public string company_name { get; set; }
		public string middlename { get; set; }
		public string house_number { get; set; }
		public string contact_id { get; set; }
		public string lastname { get; set; }
		/// <summary>
		/// Looked up in the vehicle map, or in the per-contact vehicle request, to build the plates
		/// column.
		/// </summary>
		public List<string> vehicle_ids { get; set; }
	}

	/// <summary>
	/// Built by GetContacts from one page entry, with a null address, city or company replaced by
	/// an empty string.
	/// </summary>
	public class AutoflexContact
	{
		public string Address { get; set; }
		public string Name { get; set; }
		public string City { get; set; }
		public string Organization { get; set; }
		public string ID { get; set; }
		public string Email { get; set; }
		public List<string> VehicleIds { get; set; }
		public HashSet<string> Phones { get; set; }
	}

	public class AutoflexGetCommunicationTypesResponse
	{
		public AutoflexGetCommunicationTypesResponseCommunicationType communicationtype { get; set; }
	}

	public class AutoflexGetCommunicationTypesResponseCommunicationType
	{
		public List<AutoflexGetCommunicationTypesResponseCommunicationTypeData> data { get; set; }
	}

	public class AutoflexGetCommunicationTypesResponseCommunicationTypeData
	{
		public string contact_communication_type_id { get; set; }
		/// <summary>
		/// Nullable so a missing category can be detected; GetCommunicationTypes skips such entries
		/// and sorts the rest into phone and e-mail type ids.
		/// </summary>
		public int? contact_communication_category { get; set; }
	}

	public class GetContactsCommunicationResponse
	{
		public List<GetContactsCommunicationResponseData> data { get; set; }
		/// <summary>
		/// True while more pages follow; the paging loops stop when it is false.
		/// </summary>
		public bool nextpage { get; set; }
	}

	public class GetContactsCommunicationResponseData
	{
		public string contact_communication_type_id { get; set; }
		public string communication_value { get; set; }
		public string contact_id { get; set; }
	}

	public class AutoflexGetVehiclesResponse
	{
		public bool nextpage { get; set; }
		public List<AutoflexGetVehiclesResponseItem> data { get; set; }
	}
	public class AutoflexGetVehiclesResponseItem
	{
		public string formatted_license_plate { get; set; }
		public string vehicle_id { get; set; }

	}
}

/*
 * Plain data shapes for the JSON sent to and read from the remote address API, plus the datasource
 * settings and one cleaned contact. Request classes nest body, request, a list of actions, then
 * parameters, and are serialized with Newtonsoft.Json, so their lowercase property names become
 * the JSON keys exactly as written. Response classes mirror status plus response, results, data,
 * records and elements, and are filled by deserialization. OnOfficeAddress holds one contact after
 * it is read and before it is split into rows.
 */
using CloudCTI.Datasource2;
using System.Collections.Generic;

namespace VellaVia
{
	/// <summary>
	/// Read from the datasource settings JSON, and both values must be non-blank before any request
	/// is built. The token goes into each body and each signed message, and the secret is the HMAC
	/// key.
	/// </summary>
	public class OnOfficeSettings
	{
		public string ApiToken { get; set; }
		public string Secret { get; set; }
	}

	/// <summary>
	/// Top-level body for an address read. It is serialized as is, so the property casing here is
	/// the casing sent on the wire.
	/// </summary>
	public class PostOnOfficeAddressesBody
	{
		public string token { get; set; }

		public PostOnOfficeAddressesBodyRequest request { get; set; }
	}

	public class PostOnOfficeAddressesBodyRequest
	{
		public List<PostOnOfficeAddressesBodyRequestActions> actions { get; set; }
	}

	public class PostOnOfficeAddressesBodyRequestActions
	{
		public string actionid { get; set; }
		public string resourceid { get; set; }
		public string resourcetype { get; set; }
		public string identifier { get; set; }
		public string timestamp { get; set; }
		public string hmac { get; set; }
		public string hmac_version { get; set; }
		public PostOnOfficeAddressesBodyRequestActionsParameters parameters { get; set; }
	}

	/// <summary>
	/// listlimit and listoffset page through the records: 100 and 200 ask for the third page of
	/// 100. data lists the field names to return.
	/// </summary>
	public class PostOnOfficeAddressesBodyRequestActionsParameters
	{
		public List<string> data { get; set; }
		public int listlimit { get; set; }
		public int listoffset { get; set; }
	}

	public class PostOnOfficeDeepLinkBody
	{
		public string token { get; set; }

		public PostOnOfficeDeepLinkBodyRequest request { get; set; }
	}
	public class PostOnOfficeDeepLinkBodyRequest
	{
		public List<PostOnOfficeDeepLinkBodyRequestAction> actions { get; set; }
	}

	public class PostOnOfficeDeepLinkBodyRequestAction
	{
		public string actionid { get; set; }
		public string resourceid { get; set; }
		public string resourcetype { get; set; }
		public string identifier { get; set; }
		public string timestamp { get; set; }
		public string hmac { get; set; }
		public string hmac_version { get; set; }

		public PostOnOfficeDeepLinkBodyRequestActionsParameters parameters { get; set; }
	}

	/// <summary>
	/// recordId carries the numeric address id whose link is requested, and type is filled from a
	/// fixed constant.
	/// </summary>
	public class PostOnOfficeDeepLinkBodyRequestActionsParameters
	{
		public int recordId { get; set; }
		public string type { get; set; }
	}

	public class GetOnOfficeAddressesResponse
	{
		public GetOnOfficeAddressesResponseStatus status { get; set; }
		public GetOnOfficeAddressesResponseResponse response { get; set; }
	}

	public class GetOnOfficeAddressesResponseStatus
	{
		public string message { get; set; }
	}

	public class GetOnOfficeAddressesResponseResponse
	{
		public List<GetOnOfficeAddressesResponseResponseResult> results { get; set; }
	}

	public class GetOnOfficeAddressesResponseResponseResult
	{
		public GetOnOfficeAddressesResponseResponseResultData data { get; set; }
	}
	public class GetOnOfficeAddressesResponseResponseResultData
	{
		public List<GetOnOfficeAddressesResponseResponseResultDataRecord> records { get; set; }
	}

	public class GetOnOfficeAddressesResponseResponseResultDataRecord
	{
		public GetOnOfficeAddressesResponseResponseResultDataRecordElements elements { get; set; }
	}

	/// <summary>
	/// Property names must match the keys in each returned record. id is nullable so that a record
	/// without one still deserializes and can be skipped instead of being read as 0.
	/// </summary>
	public class GetOnOfficeAddressesResponseResponseResultDataRecordElements
	{
		public int? id { get; set; }
		public string Vorname { get; set; }
		public string Name { get; set; }
		public string Zusatz1 { get; set; }
		public string Strasse { get; set; }
		public string Plz { get; set; }
		public string Ort { get; set; }
		public string Land { get; set; }
		public string Telefon1 { get; set; }
		public string Telefon2 { get; set; }
		public string Email { get; set; }
	}

	public class GetOnOfficeDeepLinksResponse
	{
		public GetOnOfficeDeepLinksResponseStatus status { get; set; }
		public GetOnOfficeDeepLinksResponseResponse response { get; set; }
	}

	public class GetOnOfficeDeepLinksResponseStatus
	{
		public string message { get; set; }
	}

	public class GetOnOfficeDeepLinksResponseResponse
	{
		public List<GetOnOfficeDeepLinksResponseResponseResult> results { get; set; }
	}

	public class GetOnOfficeDeepLinksResponseResponseResult
	{
		public GetOnOfficeDeepLinksResponseResponseResultData data { get; set; }
	}
	public class GetOnOfficeDeepLinksResponseResponseResultData
	{
		public List<GetOnOfficeDeepLinksResponseResponseResultDataRecord> records { get; set; }
	}

	/// <summary>
	/// Unlike address records, the id sits beside elements here, and it is what maps a returned
	/// link back to its address.
	/// </summary>
	public class GetOnOfficeDeepLinksResponseResponseResultDataRecord
	{
		public int? id { get; set; }
		public GetOnOfficeDeepLinksResponseResponseResultDataRecordElement elements { get; set; }
	}

	public class GetOnOfficeDeepLinksResponseResponseResultDataRecordElement
	{
		public string url { get; set; }
	}

	/// <summary>
	/// Text fields are set to empty rather than null when built, PhoneNumbers drops duplicate
	/// numbers, and PopUpUrl stays empty unless a link is found for this contact.
	/// </summary>
	public class OnOfficeAddress
	{
		public string Id { get; set; }
		public string DisplayName { get; set; }
		public string Organization { get; set; }
		public string Address { get; set; }
		public string PostalCode { get; set; }
		public string City { get; set; }
		public string Country { get; set; }
		public string Email { get; set; }
		public HashSet<string> PhoneNumbers { get; set; }
		public string PopUpUrl { get; set; } = string.Empty;
	}
}

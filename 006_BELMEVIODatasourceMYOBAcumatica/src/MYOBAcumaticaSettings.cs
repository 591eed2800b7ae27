namespace BELMEVIODatasourceMYOBAcumatica
{
	public class MYOBAcumaticaSettings
	{
		/*
			* The instance URL, can you the "Tenant URL" 
			* from the connection details page.
			*/
		public string InstanceUrl { get; set; }

		/*
			* The username to acess the MYOB Acumatica instance.
			*/
		public string Username { get; set; }

		/*
			* The password to acess the MYOB Acumatica instance.
			*/
		public string Password { get; set; }

		/*
			* The OAuth client ID for the MYOB Acumatica instance.
			*/
		public string ClientId { get; set; }

		/*
			* The OAuth client secret for the MYOB Acumatic instance.
			*/
		public string ClientSecret { get; set; }

		/*
			* This is set automatically and should usually not be added
			* manually.
			*/
		public string AccessToken { get; set; }

		/*
			* This is set automatically and should usually not be added
			* manually. If added, it is used instead of the username and password.
			*/
		public string RefreshToken { get; set; }
	}

	public class MYOBAcumaticaGetTokensResponse
	{
		public string access_token { get; set; }

		public string refresh_token { get; set; }

		public int? expires_in { get; set; }
	}

	public class MYOBAcumaticaGetContactsResponse
	{
		public System.Collections.Generic.List<MYOBAcumaticaGetContactsResposneContact> Contacts { get; set; }
	}

	public class MYOBAcumaticaGetContactsResposneContact
	{
		public MYOBAcumaticaGetContactsResposneContactContactId ContactID { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue CompanyName { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue DisplayName { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue Email { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue JobTitle { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue Phone1 { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue Phone2 { get; set; }

		public MYOBAcumaticaGetContactsResposneContactValue Phone3 { get; set; }
	}

	public class MYOBAcumaticaGetContactsResposneContactValue
	{
		public string value { get; set; }
	}

	public class MYOBAcumaticaGetContactsResposneContactContactId
	{
		public int? value { get; set; }
	}
}

/*
 * JSON shape of the SupportPal user list response: data holds users with a nullable id, name,
 * email, organisation, country and phone numbers. The nullable id lets entries that have no id be
 * detected and skipped.
 */
using System.Collections.Generic;

namespace BELMEVIODatasourceSupportPal {
  public class GetSupportPalUsersResponse {
    public List<GetSupportPalUsersResponseItem> data {
      get;
      set;
    }
  }

  public class GetSupportPalUsersResponseItem {
    public int? id {
      get;
      set;
    }

    public string formatted_name {
      get;
      set;
    }

    public string email {
      get;
      set;
    }

    public string organisation {
      get;
      set;
    }

    public string country {
      get;
      set;
    }

    public List<GetSupportPalUsersResponseItemPhoneNumber> phonenumbers { get; set; }
  }

  public class GetSupportPalUsersResponseItemPhoneNumber {
    public string number { get; set; }
  }

}

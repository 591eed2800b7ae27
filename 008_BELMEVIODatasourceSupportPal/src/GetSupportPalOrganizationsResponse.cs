/*
 * JSON shape of the SupportPal organization list response. Organizations have no phone list of
 * their own; their numbers sit in customfields, matched by field_id against the phone field found
 * in the custom-field list.
 */
using System.Collections.Generic;

namespace BELMEVIODatasourceSupportPal {
  public class GetSupportPalOrganizationsResponse {
    public List<GetSupportPalOrganizationsResponseItem> data {
      get;
      set;
    }
  }

  public class GetSupportPalOrganizationsResponseItem {
    public int? id {
      get;
      set;
    }

    public string name {
      get;
      set;
    }

    public string country {
      get;
      set;
    }

    public List<GetSupportPalOrganizationsResponseItemCustomFields> customfields { get; set; }
  }

  public class GetSupportPalOrganizationsResponseItemCustomFields {
    public int? field_id {
      get;
      set;
    }

    public string value { get; set; }
  }

}

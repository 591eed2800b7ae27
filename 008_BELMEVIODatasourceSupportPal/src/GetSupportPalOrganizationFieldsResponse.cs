/*
 * JSON shape of the organization custom-field list: each entry's id and name, used to find the
 * field that holds phone numbers.
 */
using System.Collections.Generic;

namespace BELMEVIODatasourceSupportPal {
  public class GetSupportPalOrganizationFieldsResponse {
    public List<GetSupportPalOrganizationFieldsResponseData> data { get; set; }
  }

  public class GetSupportPalOrganizationFieldsResponseData {
    public int? id {
      get;
      set;
    }

    public string name {
      get;
      set;
    }

  }

}

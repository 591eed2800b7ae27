/*
 * JSON shape of the SupportPal operator list response: data holds operators with a nullable id,
 * contact fields and a list of phone numbers. Operators that lack an id or any usable number are
 * skipped when rows are built.
 */
using System.Collections.Generic;

namespace BELMEVIODatasourceSupportPal {
  public class GetSupportPalOperatorsResponse {
    public List<GetSupportPalOperatorsResponseItem> data {
      get;
      set;
    }
  }

  public class GetSupportPalOperatorsResponseItem {
    public int? id {
      get;
      set;
    }

    public string email {
      get;
      set;
    }

    public string country {
      get;
      set;
    }

    public string formatted_name {
      get;
      set;
    }

    public List<GetSupportPalOperatorsResponseItemPhoneNumber> phonenumbers { get; set; }
  }

  public class GetSupportPalOperatorsResponseItemPhoneNumber {
    public string number {
      get;
      set;
    }

  }

}

/*
 * Datasource settings parsed from JSON: the SupportPal instance address and the API token.
 */
namespace BELMEVIODatasourceSupportPal {
  public class SupportPalSettings {
    public string ApiToken { get; set; }
    public string InstanceDomain { get; set; }
  }
}

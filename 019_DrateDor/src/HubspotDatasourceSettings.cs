namespace DrateDor {
/// <summary>
/// Settings of a "Hubspot" datasource.
/// </summary>
public class HubspotDatasourceSettings {
    public string     AccessToken     { get; set; }
    public string     RefreshToken    { get; set; }
    public string     DatasourceVersion    { get; set; }

} // HubspotDatasourceSettings
}

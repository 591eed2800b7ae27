namespace DrateDor {
/// <summary>
/// Настройки источника данных типа "Hubspot".
/// </summary>
public class HubspotDatasourceSettings {
    public string     AccessToken     { get; set; }
    public string     RefreshToken    { get; set; }
    public string     DatasourceVersion    { get; set; }

} // HubspotDatasourceSettings
}

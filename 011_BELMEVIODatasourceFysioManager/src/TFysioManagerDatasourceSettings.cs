/*
 * Carries the username, password and domain deserialized from the datasource settings JSON.
 */
namespace BELMEVIODatasourceFysioManager
{
    public class TFysioManagerDatasourceSettings
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public string Domain { get; set; }


    }
}

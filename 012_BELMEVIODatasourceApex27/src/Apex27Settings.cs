namespace BELMEVIODatasourceApex27
{
    /// <summary>
    /// Represents the Apex27 Datasource settings, as serialized into JSON
    /// </summary>
    public class Apex27Settings
    {
        /// <summary>API key for the Apex27 API</summary>
        public string ApiKey { get; set; }

        /// <summary>Domain name of their CRM instance</summary>
        public string InstanceDomain { get; set; }
    }
}

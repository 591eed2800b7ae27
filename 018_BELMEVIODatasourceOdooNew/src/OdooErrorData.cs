/*
 * Error details; callers check message to detect and report failures.
 */
namespace BELMEVIODatasourceOdooNew
{
    public class OdooErrorData
    {
        public string message { get; set; }
    }
}

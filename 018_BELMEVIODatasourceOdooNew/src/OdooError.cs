/*
 * Error object of a JSON-RPC reply, reduced to its data part.
 */
namespace BELMEVIODatasourceOdooNew
{
    public class OdooError
    {
        public OdooErrorData data { get; set; }
    }
}

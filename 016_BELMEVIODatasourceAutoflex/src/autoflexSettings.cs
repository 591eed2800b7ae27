/*
 * Login credentials and a switch that selects the test or live API host.
 */
namespace BELMEVIODatasourceAutoflex
{
	public class AutoflexSettings
	{
		public string Username { get; set; }

		public string Password { get; set; }

		public bool TestEnvironment { get; set; } = false;
	}
}

using Datev.Cti.Buddylib;

namespace Datev
{
	/// <summary>
	/// Summary description for Globals.
	/// </summary>
	internal class Globals
	{ // Globale Variablen / Konstanten
		public const string CtiSimName = "CloudCTI";
	}
}

/*
 * Holds shared enums and delegate types: connection toggle states, call action kinds, handlers
 * that receive an IDatevCtiData, and purpose and medium codes whose numbering skips 4.
 */
namespace Datev
{
	internal enum ComToggleState
	{
		Connected,
		Disconnected,
		TEL003,
		TEL009,
		unknown
	}
	/// <summary>
	/// ActionType names the same seven operations as CtiMethodes but puts GetCallData last, so
	/// their integer values differ: GetCallData is 6 here and 2 there.
	/// </summary>
	internal enum ActionType
	{
		Dial,
		Drop,
		NewCall,
		NewJournal,
		CallStateChanged,
		CallAdressatChanged,
		GetCallData
	}
	public delegate void OnDialMessageHandler(Datev.Cti.Buddylib.IDatevCtiData objDialData);
	public delegate void OnDropMessageHandler(Datev.Cti.Buddylib.IDatevCtiData objDropData);
	public delegate void OnDialPropertiesEditHandler(Datev.Cti.Buddylib.IDatevCtiData objDialData);
	public delegate void AddTableEntryHandler(int index);
	public enum Verwendungszweck
	{
		StandardTelefon = 1,
		StandardEMail = 2,
		StandardInternet = 3,
		StandardFax = 5,
		Geschäftsleitungstelefon = 6
	}
	public enum Medium
	{
		Telefon = 1,
		EMail = 2,
		Internet = 3,
		Fax = 5,
		Sonstige = 6
	}
	public enum AdressatenFilter
	{
		AllAdressaten,
		OnlyActiveAdressaten
	}
}

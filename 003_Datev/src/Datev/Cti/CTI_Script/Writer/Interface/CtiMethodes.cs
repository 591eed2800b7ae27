/*
 * Lists the seven Buddylib COM method names as one enum: control, then history, then notification.
 */
namespace Datev.Cti.CTI_Script.Writer.Interface
{
	public enum CtiMethodes
	{
		Dial,
		Drop,
		GetCallData,
		NewCall,
		NewJournal,
		CallStateChanged,
		CallAdressatChanged
	}
}

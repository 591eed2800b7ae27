/*
 * Declares the COM-imported callback interface for call events: a new call, a new journal entry, a
 * change of call state and a change of addressee. Each event carries the call-data object as
 * IDispatch. There is no InterfaceType attribute, so the interface is dual, and each method can be
 * reached both by its DispId 1 to 4 and by its vtable position.
 */
#pragma warning disable 1591

namespace Datev.Cti.Buddylib
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	
	
	[System.Runtime.InteropServices.ComImportAttribute()]
	[System.Runtime.InteropServices.GuidAttribute("2C706C43-A0E8-4B18-98C2-BF1629AAD7C4")]
	[SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces")]
	public interface IDatevCtiNotification
	{
		
		/// <summary>
		/// Late-bound callers find these members by DispId rather than by name, so the numbers must
		/// match those the event source invokes.
		/// </summary>
		[System.Runtime.InteropServices.DispIdAttribute(1)]
		void NewCall([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
		
		[System.Runtime.InteropServices.DispIdAttribute(2)]
		void NewJournal([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
		
		[System.Runtime.InteropServices.DispIdAttribute(3)]
		void CallStateChanged([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
		
		[System.Runtime.InteropServices.DispIdAttribute(4)]
		void CallAdressatChanged([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
	}
}
#pragma warning restore 1591

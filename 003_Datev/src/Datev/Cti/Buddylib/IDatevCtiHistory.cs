/*
 * Declares the IUnknown-based COM interface whose only method, GetCallData, hands a call-data
 * object to the COM side as an IDispatch pointer. Because it is the only member, it takes the
 * first vtable slot after IUnknown's own methods.
 */
#pragma warning disable 1591

namespace Datev.Cti.Buddylib
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	
	
	[System.Runtime.InteropServices.ComImportAttribute()]
	[System.Runtime.InteropServices.GuidAttribute("9B1B44F5-222A-49A1-A200-56DE9DF10676")]
	[System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
	[SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces")]
	public interface IDatevCtiHistory
	{
		
		void GetCallData([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
	}
}
#pragma warning restore 1591

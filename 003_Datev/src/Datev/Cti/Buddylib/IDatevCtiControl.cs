/*
 * Declares the COM-imported control interface used to start or end a call. Dial and Drop each take
 * a call-data object, passed as an IDispatch pointer. The interface is IUnknown-based, so callers
 * reach the methods through vtable slots in declaration order, and Dial must stay before Drop.
 */
#pragma warning disable 1591
namespace Datev.Cti.Buddylib
{
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	
	[System.Runtime.InteropServices.ComImportAttribute()]
	[System.Runtime.InteropServices.GuidAttribute("867665AF-5040-4134-8D8D-3B7E9013EA12")]
	[System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
	[SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces")]
	public interface IDatevCtiControl
	{
		
		void Dial([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
		
		void Drop([System.Runtime.InteropServices.In()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.IDispatch)] object pCallData);
	}
}
#pragma warning restore 1591

/*
 * Declares the call record that the Buddylib COM interfaces exchange: a COM-imported interface
 * with eleven read/write properties, each addressed by a fixed DispId, plus the two enums it uses
 * for call state and direction. No InterfaceType is given, so the interface is dual. Both the
 * DispIds and the declaration order of the accessors must therefore stay unchanged, for late-bound
 * and vtable callers alike. Strings cross as BSTRs, and the enum values are plain integers shared
 * with the COM side.
 */
#pragma warning disable 1591

namespace Datev.Cti.Buddylib
{
	using System;
	using System.Diagnostics.CodeAnalysis;
	using System.Runtime.InteropServices;
	
	
	/// <summary>
	/// The Guid names the COM interface this declaration maps onto; if it changes, casting the COM
	/// object to this interface no longer succeeds.
	/// </summary>
	[System.Runtime.InteropServices.ComImportAttribute()]
	[System.Runtime.InteropServices.GuidAttribute("A4F23D58-64A0-412B-8A9A-0088026DC967")]
	[SuppressMessage("Microsoft.Design", "CA1050:DeclareTypesInNamespaces")]
	[SuppressMessage("Microsoft.Design", "CA1010:CollectionsShouldImplementGenericInterface")]
	public interface IDatevCtiData
	{
		
		// CallID
		[System.Runtime.InteropServices.DispIdAttribute(1)]
		string CallID
		{
			// Getter and setter repeat the property's DispId so that reads and writes resolve to
			// the same dispatch member; the BSTR returned here is turned into a managed string by
			// the marshaller.
			[System.Runtime.InteropServices.DispIdAttribute(1)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(1)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// SyncID
		[System.Runtime.InteropServices.DispIdAttribute(2)]
		string SyncID
		{
			[System.Runtime.InteropServices.DispIdAttribute(2)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(2)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// Direction
		[System.Runtime.InteropServices.DispIdAttribute(3)]
		Datev.Cti.Buddylib.ENUM_DIRECTION Direction
		{
			// Direction has no MarshalAs, so it crosses as its underlying 32-bit integer; a number
			// outside ENUM_DIRECTION still reads back, as an unnamed enum value.
			[System.Runtime.InteropServices.DispIdAttribute(3)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(3)]
			[param: System.Runtime.InteropServices.InAttribute()]
			set;
		}
		
		// Begin
		[System.Runtime.InteropServices.DispIdAttribute(4)]
		System.DateTime Begin
		{
			// A System.DateTime with no MarshalAs is marshalled as an OLE Automation DATE; End
			// below is handled the same way.
			[System.Runtime.InteropServices.DispIdAttribute(4)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(4)]
			[param: System.Runtime.InteropServices.InAttribute()]
			set;
		}
		
		// End
		[System.Runtime.InteropServices.DispIdAttribute(5)]
		System.DateTime End
		{
			[System.Runtime.InteropServices.DispIdAttribute(5)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(5)]
			[param: System.Runtime.InteropServices.InAttribute()]
			set;
		}
		
		// CallState
		[System.Runtime.InteropServices.DispIdAttribute(6)]
		Datev.Cti.Buddylib.ENUM_CALLSTATE CallState
		{
			// CallState holds one of the ENUM_CALLSTATE values below and, like Direction, crosses
			// as a 32-bit integer.
			[System.Runtime.InteropServices.DispIdAttribute(6)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(6)]
			[param: System.Runtime.InteropServices.InAttribute()]
			set;
		}
		
		// Adressatenname
		[System.Runtime.InteropServices.DispIdAttribute(7)]
		string Adressatenname
		{
			[System.Runtime.InteropServices.DispIdAttribute(7)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(7)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// AdressatenId
		[System.Runtime.InteropServices.DispIdAttribute(8)]
		string AdressatenId
		{
			[System.Runtime.InteropServices.DispIdAttribute(8)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(8)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// DataSource
		[System.Runtime.InteropServices.DispIdAttribute(9)]
		string DataSource
		{
			[System.Runtime.InteropServices.DispIdAttribute(9)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(9)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// CalledNumber
		[System.Runtime.InteropServices.DispIdAttribute(10)]
		string CalledNumber
		{
			[System.Runtime.InteropServices.DispIdAttribute(10)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(10)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
		
		// Note
		[System.Runtime.InteropServices.DispIdAttribute(11)]
		string Note
		{
			[System.Runtime.InteropServices.DispIdAttribute(11)]
			[return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			get;
			[System.Runtime.InteropServices.DispIdAttribute(11)]
			[param: System.Runtime.InteropServices.InAttribute()]
			[param: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.BStr)]
			set;
		}
	}
	
	/// <summary>
	/// The numbers are fixed and are read and written through CallState, so renumbering changes
	/// what the COM side sees; for example 0 is eCSAbsence and 3 is eCSFinished.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("49ED95EB-15C7-4D88-9BA9-C0B77553F096")]
	public enum ENUM_CALLSTATE
	{
		
		eCSAbsence = 0,
		
		eCSOffered = 1,
		
		eCSConnected = 2,
		
		eCSFinished = 3,
	}
	
	/// <summary>
	/// default(ENUM_DIRECTION) is 0, which is eDirUnknown.
	/// </summary>
	[System.Runtime.InteropServices.GuidAttribute("9B96B7A5-F77C-4D9C-AD68-C2F2477A3CC4")]
	public enum ENUM_DIRECTION
	{
		
		eDirUnknown = 0,
		
		eDirIncoming = 1,
		
		eDirOutgoing = 2,
	}
}
#pragma warning restore 1591

/*
 * Declares entry points in oleaut32 that look up, register and revoke COM objects in the running
 * object table by CLSID. Each returns an HRESULT as uint, where 0 means success.
 */
using System;
using System.Runtime.InteropServices;

namespace Datev
{
    class ROT
    {
        [DllImport("oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint GetActiveObject(ref Guid ClsId, ref uint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object pprot);

        [DllImport("Oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint RegisterActiveObject([MarshalAs(UnmanagedType.IUnknown)] object pIUnknown, ref Guid refclsid, uint flags, out uint pdwRegister);

        /// <summary>
        /// Takes the registration token that RegisterActiveObject returned in pdwRegister.
        /// </summary>
        [DllImport("Oleaut32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        public static extern uint RevokeActiveObject(uint pdwRegister, [MarshalAs(UnmanagedType.AsAny)] object reserved);
    }
}

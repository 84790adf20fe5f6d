/*
 * Cdecl callback signature, marshalled to native code, taking a handle and opaque client-data
 * pointer.
 */
using System;
using System.Runtime.InteropServices;

namespace JalmeTia
{
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate void ClientConnectedDG(uint h, IntPtr clientData);
}

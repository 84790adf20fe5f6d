// Stand-in for the native engine (not the real one): its runtime functions that the wrapper calls
// unqualified as Module1 — native allocation and release, and the protocol engine's call-request
// size. Memory comes from the native heap.
using System;
using System.Runtime.InteropServices;

public static unsafe partial class Module1
{
    public static void* @new(uint size)
    {
        return (void*)Marshal.AllocHGlobal((int)size);
    }

    /// <summary>
    /// Releases what @new gave; null does nothing.
    /// </summary>
    public static void delete(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    public static void kl(void* p)
    {
        Marshal.FreeHGlobal((IntPtr)p);
    }

    /// <summary>
    /// Size of the call-request header of the protocol the engine speaks: the plain header, and
    /// from version 2 on the 4-byte call counter after it.
    /// </summary>
    public static uint lg(VectorLightRPC2.ProtocolEngine* engine)
    {
        return engine->ProtocolVersion < 2 ? 32u : 36u;
    }
}

// Stand-in for the native engine (not the real one): the records of its second namespace that the
// wrapper points to — blob, protocol engine, lookup record and channel provider.
using System;
using System.Runtime.InteropServices;

namespace VectorLightRPC2
{
    public unsafe struct Blob
    {
        public byte* DataPtr;
        public uint DataSize;
        public uint DataCapacity;

        /// <summary>
        /// An empty blob with room for capacity bytes.
        /// </summary>
        public Blob(uint capacity)
        {
            DataPtr = (byte*)Marshal.AllocHGlobal((int)capacity);
            DataSize = 0;
            DataCapacity = capacity;
        }

        public void _Destroy()
        {
            Marshal.FreeHGlobal((IntPtr)DataPtr);
            DataPtr = null;
            DataSize = 0;
            DataCapacity = 0;
        }
    }

    public struct ProtocolEngine
    {
        public uint ProtocolVersion;
    }

    public unsafe struct CString
    {
        public byte* cstr;
    }

    /// <summary>
    /// The order puts ObjectUuid at byte offset 20 on a 64-bit machine, where the wrapper reads it.
    /// </summary>
    public struct LookupInfo
    {
        public CString Name;
        public int TypeMajorVersion;
        public int TypeMinorVersion;
        public int Id;
        public Guid ObjectUuid;
        public CString Type;
    }

    public struct IRemoteCoreChannelProvider
    {
    }
}

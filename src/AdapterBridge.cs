using System;
using System.Runtime.InteropServices;
using JalmeTia;

namespace JalmeTia
{
    /// <summary>
    /// The native side's hold on a server object, in the 12 bytes ObjectAdapter allocates. The
    /// native side calls CallMethod; the call goes on to the adapter the handle keeps alive.
    /// </summary>
    public struct AdapterBridge
    {
        internal GCHandle mAdapter;

        public unsafe int CallMethod(uint methodID, TorlaRel.Buffer* request, TorlaRel.Buffer* reply, VectorLightRPC2.ProtocolEngine* protocolEngine)
        {
            using (Buffer requestBuffer = new Buffer(new IntPtr(request)))
            using (Buffer replyBuffer = new Buffer(new IntPtr(reply)))
            using (ProtocolEngine engine = new ProtocolEngine(new IntPtr(protocolEngine)))
            {
                return ((ObjectAdapter)mAdapter.Target).CallMethod(methodID, requestBuffer, replyBuffer, engine);
            }
        }
    }
}

public static unsafe partial class Module1
{
    /// <summary>
    /// Binds the bridge at ptr to the managed adapter and returns it.
    /// </summary>
    internal static AdapterBridge* hv(AdapterBridge* ptr, ObjectAdapter adapter)
    {
        ptr->mAdapter = GCHandle.Alloc(adapter);
        return ptr;
    }
}

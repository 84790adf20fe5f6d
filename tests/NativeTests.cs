/*
 * Drives the wrapper from the native side, using records as the engine would hand them over. The
 * tests check that Buffer reads and writes the native buffer record in place. They check that a
 * bridge call reaches a managed adapter and carries its status and reply back. They also check the
 * call-request size the protocol engine reports for each version, and that the connection callback
 * delegates run when called through native function pointers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace JalmeTia.Tests
{
    public unsafe class NativeTests
    {
        [Fact]
        public void BufferWrapsTheNativeBuffer()
        {
            // The test owns the native buffer and frees it in finally. The wrapper only operates
            // on it.
            TorlaRel.Buffer* native = Native.NewBuffer();
            try
            {
                using (Buffer buffer = new Buffer(new IntPtr(native)))
                {
                    // 0 means the reserve succeeded. The capacity may end up larger than 8.
                    Assert.Equal(0, buffer.ReserveCapacity(8));
                    Assert.True(buffer.GetCapacity() >= 8);
                    Marshal.Copy(new byte[] { 1, 2, 3, 4, 5 }, 0, buffer.Ptr(), 5);
                    buffer.SetSize(5);
                    // Dropping 2 of the 5 bytes leaves 3, 4, 5 at the front with size 3.
                    buffer.PopFront(2);
                    Assert.Equal(3u, buffer.GetSize());
                    byte[] rest = new byte[3];
                    Marshal.Copy(buffer.Ptr(), rest, 0, 3);
                    Assert.Equal(new byte[] { 3, 4, 5 }, rest);
                }
                // The native record still holds the change after the wrapper is disposed, because
                // the wrapper wrote to it directly.
                Assert.Equal(3u, native->size);
                Assert.Equal(3, native->ptr[0]);
            }
            finally
            {
                Native.Free(native);
            }
        }

        /// <summary>
        /// Reads a count and a name, then replies with a single string: the method ID, a colon, and
        /// the name repeated count times. The status 17 lets the test see that the adapter's return
        /// value comes back through the bridge unchanged.
        /// </summary>
        class Greeter : ObjectAdapter
        {
            public override int CallMethod(uint methodID, Buffer request, Buffer reply, ProtocolEngine protocolEngine)
            {
                IntPtr pos = request.Ptr();
                Marshalling.IntMarshaller.Demarshal(ref pos, out int times);
                Marshalling.StringMarshaller.Demarshal(ref pos, out string name);
                string answer = methodID + ":" + string.Concat(System.Linq.Enumerable.Repeat(name, times));
                // A single string takes a 4-byte length followed by its bytes.
                uint size = Marshalling.StringMarshaller.Size(answer);
                reply.ReserveCapacity(size);
                pos = reply.Ptr();
                Marshalling.StringMarshaller.Marshal(ref pos, answer);
                reply.SetSize(size);
                return 17;
            }

            public override void Type(out string typeName, out int majorVersion, out int minorVersion)
            {
                typeName = "Greeter";
                majorVersion = 1;
                minorVersion = 0;
            }

            public override IntPtr Object()
            {
                return IntPtr.Zero;
            }

            public override void Delete()
            {
            }
        }

        [Fact]
        public void BridgeDispatchesNativeCallsToTheAdapter()
        {
            TorlaRel.Buffer* request = Native.NewBuffer();
            TorlaRel.Buffer* reply = Native.NewBuffer();
            VectorLightRPC2.ProtocolEngine engine = new VectorLightRPC2.ProtocolEngine { ProtocolVersion = 1 };
            Greeter greeter = new Greeter();
            try
            {
                using (Buffer wrapped = new Buffer(new IntPtr(request)))
                {
                    wrapped.ReserveCapacity(64);
                    IntPtr pos = wrapped.Ptr();
                    Marshalling.IntMarshaller.Marshal(ref pos, 3);
                    Marshalling.StringMarshaller.Marshal(ref pos, "ab");
                    // The size is the number of bytes the cursor advanced: 4 for the int plus 4 +
                    // 2 for "ab", which is 10.
                    wrapped.SetSize((uint)((long)pos - (long)wrapped.Ptr()));
                }

                // Method ID 5 reaches the adapter and becomes the prefix of the answer. The times
                // value 3 repeats "ab" to give "5:ababab".
                int status = ((AdapterBridge*)greeter.NativePtr)->CallMethod(5, request, reply, &engine);

                Assert.Equal(17, status);
                IntPtr back = new IntPtr(reply->ptr);
                Marshalling.StringMarshaller.Demarshal(ref back, out string answer);
                Assert.Equal("5:ababab", answer);
                // The 4-byte length plus the 8 bytes of "5:ababab".
                Assert.Equal(4u + 8, reply->size);
            }
            finally
            {
                Native.Free(request);
                Native.Free(reply);
            }
            // Disposing the adapter clears its native pointer. This happens only after the buffers
            // it used have been freed.
            greeter.Dispose();
            Assert.Equal(IntPtr.Zero, greeter.NativePtr);
        }

        [Fact]
        public void ProtocolEngineReportsItsCallRequestSize()
        {
            VectorLightRPC2.ProtocolEngine plain = new VectorLightRPC2.ProtocolEngine { ProtocolVersion = 1 };
            VectorLightRPC2.ProtocolEngine counted = new VectorLightRPC2.ProtocolEngine { ProtocolVersion = 2 };
            // Version 1 reports exactly the marshaller's header size, and version 2 reports 4
            // bytes more.
            Assert.Equal(Marshalling.MsgCallRequestMarshaller.Size(), new ProtocolEngine(new IntPtr(&plain)).GetMsgCallRequestSize());
            Assert.Equal(Marshalling.MsgCallRequestMarshaller.Size() + 4, new ProtocolEngine(new IntPtr(&counted)).GetMsgCallRequestSize());
        }

        [Fact]
        public void CallbacksAreCallableFromNativeCode()
        {
            List<string> calls = new List<string>();
            // All three delegate types take a uint handle and an IntPtr of data, so each can be
            // called through the same pointer type.
            ClientConnectedDG connected = (h, data) => calls.Add("connected " + h + " " + data);
            ConnectionFromClientClosedDG clientClosed = (h, data) => calls.Add("client closed " + h + " " + data);
            ConnectionToServerClosedDG serverClosed = (h, data) => calls.Add("server closed " + h + " " + data);
            foreach (Delegate callback in new Delegate[] { connected, clientClosed, serverClosed })
            {
                // Each delegate becomes a native function pointer and is called with handle 7 and
                // data 42, which must reach the lambda unchanged.
                var native = (delegate* unmanaged[Cdecl]<uint, IntPtr, void>)Marshal.GetFunctionPointerForDelegate(callback);
                native(7, new IntPtr(42));
            }
            Assert.Equal(new[] { "connected 7 42", "client closed 7 42", "server closed 7 42" }, calls);
            // A function pointer does not keep its delegate alive, so the delegates are kept
            // reachable until after the calls.
            GC.KeepAlive(connected);
            GC.KeepAlive(clientClosed);
            GC.KeepAlive(serverClosed);
        }
    }
}

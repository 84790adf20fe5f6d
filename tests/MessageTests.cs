/*
 * Tests for the message-header wrappers. A call request is built by hand as 32 bytes in the
 * machine's byte order, demarshalled and checked field by field. A call reply is then marshalled
 * over the same memory and read back. Lookup headers are tested by reading back fields set on
 * them. The lookup record is checked field by field, including its UUID written straight into
 * native memory, and then disposed twice.
 */
using System;
using System.Runtime.InteropServices;
using Xunit;

namespace JalmeTia.Tests
{
    public class MessageTests
    {
        [Fact]
        public void CallHeadersDemarshalAndMarshal()
        {
            byte[] wire = new byte[32];
            BitConverter.GetBytes(MsgHeader.kTagCallRequest).CopyTo(wire, 0);
            // 40 is only the value of the size field. Demarshal reads just the 32 header bytes.
            BitConverter.GetBytes(40).CopyTo(wire, 4);
            BitConverter.GetBytes(0x11223344).CopyTo(wire, 8);
            // The UUID bytes run from 0xA0 to 0xAF, so a shifted or reordered UUID fails the
            // comparison.
            for (int ii = 0; ii < 16; ++ii)
                wire[12 + ii] = (byte)(0xA0 + ii);
            BitConverter.GetBytes(9).CopyTo(wire, 28);
            IntPtr start = Marshal.AllocHGlobal(32);
            try
            {
                Marshal.Copy(wire, 0, start, 32);
                IntPtr pos = start;
                Marshalling.MsgCallRequestMarshaller.Demarshal(ref pos, out MsgCallRequest request);
                using (request)
                {
                    Assert.Equal(start + (int)Marshalling.MsgCallRequestMarshaller.Size(), pos);
                    Assert.Equal(MsgHeader.kTagCallRequest, request.Tag);
                    Assert.Equal(40u, request.Size);
                    Assert.Equal(0x11223344u, request.ObjectId);
                    Assert.Equal(wire.AsSpan(12, 16).ToArray(), request.ObjectUuid);
                    Assert.Equal(9u, request.MethodId);
                }

                // The reply is marshalled over the request's memory, and the block is large enough
                // for it.
                MsgCallResponse reply = new MsgCallResponse { Tag = MsgHeader.kTagCallReply, Size = 12, ReturnCode = -5 };
                pos = start;
                Marshalling.MsgCallResponseMarshaller.Marshal(ref pos, reply);
                // The reply has already been marshalled, so it can be disposed before the bytes
                // are read back.
                reply.Dispose();
                pos = start;
                Marshalling.MsgCallResponseMarshaller.Demarshal(ref pos, out MsgCallResponse back);
                using (back)
                {
                    Assert.Equal(start + (int)Marshalling.MsgCallResponseMarshaller.Size(), pos);
                    Assert.Equal(MsgHeader.kTagCallReply, back.Tag);
                    Assert.Equal(12u, back.Size);
                    Assert.Equal(-5, back.ReturnCode);
                }
            }
            finally
            {
                Marshal.FreeHGlobal(start);
            }

            // The header with a call counter is checked only by reading back its fields; it is
            // never marshalled.
            MsgCallRequest2 counted = new MsgCallRequest2 { MethodId = 3, CallCtr = 77 };
            Assert.Equal(3u, counted.MethodId);
            Assert.Equal(77u, counted.CallCtr);
            counted.Dispose();
        }

        [Fact]
        public void LookupHeadersKeepTheirOwnFields()
        {
            // Each header must return exactly what was set on it. The reply's UUID is never set
            // and reads back equal to a fresh 16-byte array.
            using (MsgLookupRequest request = new MsgLookupRequest { Tag = MsgHeader.kTagLookupRequest, TypeMajorVersion = 2, TypeMinorVersion = 7 })
            using (MsgLookupResponse reply = new MsgLookupResponse { Tag = MsgHeader.kTagLookupResponse, Result = -1, ObjectId = 12, TypeMajorVersion = 3, TypeMinorVersion = 4 })
            {
                Assert.Equal(MsgHeader.kTagLookupRequest, request.Tag);
                Assert.Equal(2u, request.TypeMajorVersion);
                Assert.Equal(7u, request.TypeMinorVersion);
                Assert.Equal(MsgHeader.kTagLookupResponse, reply.Tag);
                Assert.Equal(-1, reply.Result);
                Assert.Equal(12u, reply.ObjectId);
                Assert.Equal(new byte[16], reply.ObjectUuid);
                Assert.Equal(3u, reply.TypeMajorVersion);
                Assert.Equal(4u, reply.TypeMinorVersion);
            }
        }

        [Fact]
        public void LookupInfoHoldsTheRecord()
        {
            LookupInfo info = new LookupInfo();
            info.ObjectName = "first";
            // The second assignment replaces the first, and the getter returns only the latest
            // name.
            info.ObjectName = "Calculator";
            info.ObjectType = "Math::Calc";
            info.TypeMajorVersion = 1;
            info.TypeMinorVersion = 3;
            // The top bit is set, and the ID must read back as 2147483648 rather than a negative
            // number.
            info.ObjectId = 0x80000000;
            byte[] uuid = new byte[16];
            for (int ii = 0; ii < 16; ++ii)
                uuid[ii] = (byte)(ii + 1);
            // This skips the setters and writes straight into the native record at offset 20.
            // ObjectUuid must return these same 16 bytes.
            Marshal.Copy(uuid, 0, info.NativePtr + 20, 16);

            Assert.Equal("Calculator", info.ObjectName);
            Assert.Equal("Math::Calc", info.ObjectType);
            Assert.Equal(1, info.TypeMajorVersion);
            Assert.Equal(3, info.TypeMinorVersion);
            Assert.Equal(2147483648u, info.ObjectId);
            Assert.Equal(uuid, info.ObjectUuid);
            // After Dispose the native pointer is zero, and the second Dispose must finish without
            // throwing.
            info.Dispose();
            Assert.Equal(IntPtr.Zero, info.NativePtr);
            info.Dispose();
        }
    }
}

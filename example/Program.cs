/*
 * Acts as the native engine for a single call. Main writes a call request for kMethodScale into a
 * native buffer and passes the native request, reply and engine records through the Scaler's
 * bridge. Scaler.CallMethod reads the request and writes a reply header followed by number times
 * the total letters in the words. Main then decodes and prints that reply, and fills a lookup
 * record from Scaler.Type. Main owns both native buffers and frees them only after every wrapper
 * scope has closed.
 */
using System;
using System.Collections.Generic;

namespace JalmeTia.Example
{
    /// <summary>
    /// Plays the native engine's part for one call: writes a call request into a native buffer,
    /// dispatches it through a server object's bridge and reads the reply.
    /// </summary>
    static unsafe class Program
    {
        /// <summary>
        /// Main writes this ID into the request header. Scaler gives return code 0 only when the
        /// header's method ID equals it.
        /// </summary>
        const uint kMethodScale = 1;

        /// <summary>
        /// Answers kMethodScale(number, words) with number times the letters in the words.
        /// </summary>
        class Scaler : ObjectAdapter
        {
            /// <summary>
            /// Reads, in the order Main wrote them, the call header, an int and a counted list of
            /// strings. With the defaults 7 and "two words", letters is 3 + 5 = 8, so the result is
            /// 56.
            /// </summary>
            public override int CallMethod(uint methodID, Buffer request, Buffer reply, ProtocolEngine protocolEngine)
            {
                // Each Demarshal moves pos past the bytes it read, so the three reads must follow
                // the order in which the request was written.
                IntPtr pos = request.Ptr();
                Marshalling.MsgCallRequestMarshaller.Demarshal(ref pos, out MsgCallRequest header);
                Marshalling.IntMarshaller.Demarshal(ref pos, out int number);
                Marshalling.StringMarshaller.Demarshal(ref pos, out List<string> words);
                int letters = 0;
                foreach (string word in words)
                    letters += word.Length;

                using (header)
                using (MsgCallResponse response = new MsgCallResponse())
                {
                    response.Tag = MsgHeader.kTagCallReply;
                    // The reply holds the response header plus one int, and nothing else is
                    // written.
                    response.Size = Marshalling.MsgCallResponseMarshaller.Size() + Marshalling.IntMarshaller.Size();
                    // The return code comes from the method ID in the request header, not from the
                    // methodID argument. The product is written whatever the code is.
                    response.ReturnCode = header.MethodId == kMethodScale ? 0 : -1;
                    // pos is read only after reserving space, because growing the native buffer
                    // puts its data in a newly allocated block.
                    reply.ReserveCapacity(response.Size);
                    pos = reply.Ptr();
                    Marshalling.MsgCallResponseMarshaller.Marshal(ref pos, response);
                    Marshalling.IntMarshaller.Marshal(ref pos, number * letters);
                    // Without SetSize the reply's size would stay at its old value even though the
                    // bytes have been written.
                    reply.SetSize(response.Size);
                }
                // The returned status is 0 whatever the return code is. The outcome of the call
                // travels in the reply's ReturnCode.
                return 0;
            }

            /// <summary>
            /// Main copies this name and version into the lookup record.
            /// </summary>
            public override void Type(out string typeName, out int majorVersion, out int minorVersion)
            {
                typeName = "Example::Scaler";
                majorVersion = 1;
                minorVersion = 2;
            }

            public override IntPtr Object()
            {
                return IntPtr.Zero;
            }

            public override void Delete()
            {
            }
        }

        static TorlaRel.Buffer* NewNativeBuffer()
        {
            TorlaRel.Buffer* buffer = (TorlaRel.Buffer*)Module1.@new((uint)sizeof(TorlaRel.Buffer));
            *buffer = default(TorlaRel.Buffer);
            return buffer;
        }

        static void Main(string[] args)
        {
            // int.Parse throws if the first argument is not a number. For example, the arguments
            // "3 a bc" give number 3, words a and bc, and a result of 3 × 3 = 9.
            int number = args.Length > 0 ? int.Parse(args[0]) : 7;
            List<string> words = new List<string>(args.Length > 1 ? args[1..] : new[] { "two", "words" });
            const uint objectId = 1;

            TorlaRel.Buffer* nativeRequest = NewNativeBuffer();
            TorlaRel.Buffer* nativeReply = NewNativeBuffer();
            // Version 1 selects the plain call-request header, which is as long as
            // MsgCallRequestMarshaller.Size. The Scaler never reads the engine.
            VectorLightRPC2.ProtocolEngine nativeEngine = new VectorLightRPC2.ProtocolEngine { ProtocolVersion = 1 };
            // Disposing the wrapper leaves the native buffer and the bytes in it. The buffer is
            // freed at the end of Main.
            using (Buffer request = new Buffer(new IntPtr(nativeRequest)))
            {
                // The header is 4 + 4 + 4 + 16 + 4 = 32 bytes. With the default words the strings
                // take 4 + (4+3) + (4+5) = 20 bytes, so size is 32 + 4 + 20 = 56.
                uint size = Marshalling.MsgCallRequestMarshaller.Size() + Marshalling.IntMarshaller.Size() + Marshalling.StringMarshaller.Size(words);
                request.ReserveCapacity(size);
                IntPtr pos = request.Ptr();
                // The header is written field by field in the order
                // MsgCallRequestMarshaller.Demarshal reads it: tag, size, object ID, 16 UUID
                // bytes, method ID.
                Marshalling.UIntMarshaller.Marshal(ref pos, MsgHeader.kTagCallRequest);
                Marshalling.UIntMarshaller.Marshal(ref pos, size);
                Marshalling.UIntMarshaller.Marshal(ref pos, objectId);
                Marshalling.ByteMarshaller.Marshal(ref pos, Guid.NewGuid().ToByteArray());
                Marshalling.UIntMarshaller.Marshal(ref pos, kMethodScale);
                Marshalling.IntMarshaller.Marshal(ref pos, number);
                Marshalling.StringMarshaller.Marshal(ref pos, words);
                request.SetSize(size);
            }

            using (Scaler scaler = new Scaler())
            using (LookupInfo info = new LookupInfo())
            {
                // The call goes through the bridge record behind NativePtr, just as the native
                // engine makes it. The bridge wraps the raw pointers and passes them to
                // Scaler.CallMethod.
                int status = ((AdapterBridge*)scaler.NativePtr)->CallMethod(kMethodScale, nativeRequest, nativeReply, &nativeEngine);

                // The reply is read from the start of the native data in the order Scaler wrote
                // it: response header, then the int.
                IntPtr pos = new IntPtr(nativeReply->ptr);
                Marshalling.MsgCallResponseMarshaller.Demarshal(ref pos, out MsgCallResponse response);
                Marshalling.IntMarshaller.Demarshal(ref pos, out int result);
                Console.WriteLine("call {0}({1}, \"{2}\"): status {3}, return code {4}, result {5}",
                    kMethodScale, number, string.Join(" ", words), status, response.ReturnCode, result);
                // The response was not made in a using block, so it is disposed here.
                response.Dispose();

                // The lookup record gets the name "Example::Scaler", version 1.2 and object ID 1.
                scaler.Type(out string typeName, out int major, out int minor);
                info.ObjectName = "scaler";
                info.ObjectType = typeName;
                info.TypeMajorVersion = major;
                info.TypeMinorVersion = minor;
                info.ObjectId = objectId;
                Console.WriteLine("lookup: {0} of type {1} {2}.{3}, id {4}",
                    info.ObjectName, info.ObjectType, info.TypeMajorVersion, info.TypeMinorVersion, info.ObjectId);
            }

            // Buffer_destroy frees the data block first and only then may the record be deleted,
            // because after delete the record's data pointer can no longer be read.
            TorlaRel.Module1.Buffer_destroy(nativeRequest);
            TorlaRel.Module1.delete(nativeRequest);
            TorlaRel.Module1.Buffer_destroy(nativeReply);
            TorlaRel.Module1.delete(nativeReply);
        }
    }
}

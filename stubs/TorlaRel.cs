// Stand-in for the native engine (not the real one): the TorlaRel message buffer and message
// header records, and the buffer functions the wrapper calls. The data lives on the native heap.
using System;
using System.Runtime.InteropServices;

namespace TorlaRel
{
    public unsafe struct Buffer
    {
        public byte* ptr;
        public uint size;
        public uint capacity;
    }

    /// <summary>
    /// One record for every kind of message; each view reads only its own fields.
    /// </summary>
    public struct MsgHeader
    {
        public uint tag;
        public uint size;
        public uint rq_objectId;
        public Guid rq_objectUuid;
        public uint rq_methodId;
        public uint rq_callCtr;
        public int rep_returnCode;
        public uint rq_typemajorver;
        public uint rq_typeminorver;
        public int rep_result;
        public uint rep_objectId;
        public Guid rep_objectUuid;
        public uint rep_typemajorver;
        public uint rep_typeminorver;
    }

    public static unsafe class Module1
    {
        public static void Buffer_setSize(Buffer* buffer, uint size)
        {
            buffer->size = size;
        }

        /// <summary>
        /// Grows the data to at least capacity bytes, keeping what it holds. Returns 0, or -1 when
        /// no memory is left.
        /// </summary>
        public static int Buffer_reserveCapacity(Buffer* buffer, uint capacity)
        {
            if (capacity <= buffer->capacity)
                return 0;
            byte* data;
            try
            {
                data = (byte*)Marshal.AllocHGlobal((int)capacity);
            }
            catch (OutOfMemoryException)
            {
                return -1;
            }
            System.Buffer.MemoryCopy(buffer->ptr, data, capacity, buffer->size);
            Marshal.FreeHGlobal((IntPtr)buffer->ptr);
            buffer->ptr = data;
            buffer->capacity = capacity;
            return 0;
        }

        /// <summary>
        /// Drops the first numberOfBytes bytes; the rest moves, in order, to the front.
        /// </summary>
        public static void Buffer_popFront(Buffer* buffer, uint numberOfBytes)
        {
            uint kept = buffer->size - Math.Min(numberOfBytes, buffer->size);
            System.Buffer.MemoryCopy(buffer->ptr + buffer->size - kept, buffer->ptr, kept, kept);
            buffer->size = kept;
        }

        public static void Buffer_destroy(Buffer* buffer)
        {
            Marshal.FreeHGlobal((IntPtr)buffer->ptr);
            buffer->ptr = null;
            buffer->size = 0;
            buffer->capacity = 0;
        }

        public static void delete(Buffer* buffer)
        {
            global::Module1.delete(buffer);
        }
    }
}

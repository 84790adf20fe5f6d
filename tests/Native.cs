using System;

namespace JalmeTia.Tests
{
    /// <summary>
    /// Native buffers as the native engine hands them to the wrapper.
    /// </summary>
    static unsafe class Native
    {
        public static TorlaRel.Buffer* NewBuffer()
        {
            TorlaRel.Buffer* buffer = (TorlaRel.Buffer*)Module1.@new((uint)sizeof(TorlaRel.Buffer));
            *buffer = default(TorlaRel.Buffer);
            return buffer;
        }

        public static void Free(TorlaRel.Buffer* buffer)
        {
            TorlaRel.Module1.Buffer_destroy(buffer);
            TorlaRel.Module1.delete(buffer);
        }
    }
}

/*
 * Wraps a native TorlaRel.Buffer pointer passed in as an IntPtr. It reads the size, capacity and
 * data pointer straight from the native struct, and it forwards resizing, reserving and front
 * removal to TorlaRel.Module1 functions. Dispose goes through Dispose(bool) to
 * ReleaseUnManagedResources, which frees the native buffer only when mBufferCreated is set.
 */
using System;

namespace JalmeTia
{
    public class Buffer : IDisposable
    {
        /// <summary>
        /// When true, ReleaseUnManagedResources destroys and deletes the native buffer; the IntPtr
        /// constructor sets it false, so that wrapper leaves the native buffer to its creator.
        /// </summary>
        bool mBufferCreated = false;
        unsafe TorlaRel.Buffer* mBufferNativePtr = null;

        /// <summary>
        /// The pointer is stored without a null check, and every accessor dereferences it directly.
        /// </summary>
        public unsafe Buffer(IntPtr nativePtr)
        {
            mBufferNativePtr = (TorlaRel.Buffer*)nativePtr.ToPointer();
            mBufferCreated = false;
         }

        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }

        unsafe public IntPtr Ptr()
        {
            return new IntPtr(mBufferNativePtr->ptr);
        }

        unsafe public void SetSize(uint size)
        {
            TorlaRel.Module1.Buffer_setSize(mBufferNativePtr, size);
        }

        unsafe public uint GetSize()
        {
            return mBufferNativePtr->size;
        }

        /// <summary>
        /// Returns the native function's int result unchanged; Module1 defines what it means.
        /// </summary>
        unsafe public int ReserveCapacity(uint size)
        {
            return TorlaRel.Module1.Buffer_reserveCapacity(mBufferNativePtr, size);
        }

        unsafe public uint GetCapacity()
        {
            return mBufferNativePtr->capacity;
        }

        unsafe public void PopFront(uint numberOfBytes)
        {
           TorlaRel.Module1.Buffer_popFront(mBufferNativePtr, numberOfBytes);
        }

        unsafe public TorlaRel.Buffer* GetNativePtr( )
        {
            return mBufferNativePtr;
        }

        unsafe private void ReleaseUnManagedResources()
        {
            if (mBufferCreated)
            {
                if (mBufferNativePtr != null)
                {
                    // Buffer_destroy runs on the struct before delete frees the struct itself.
                    TorlaRel.Module1.Buffer_destroy(mBufferNativePtr);
                    TorlaRel.Module1.delete(mBufferNativePtr);
                }
                // Setting the pointer to null means a second call skips the native calls because
                // of the null check.
                mBufferNativePtr = null;
            }
        }

        /// <summary>
        /// Both branches end in ReleaseUnManagedResources; Dispose() passes true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                DisposeInternal();
            }
            else
            {
                ReleaseUnManagedResources();
            }
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

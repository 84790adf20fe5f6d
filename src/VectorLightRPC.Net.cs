/*
 * Wraps native RPC records for managed callers. Blob holds bytes either in a pinned managed array
 * or in a native record, and a null native pointer marks the managed-array mode. ProtocolEngine
 * reads from a native engine pointer that the caller supplies. ObjectAdapter registers each
 * subclass instance with a native bridge. LookupInfo owns a zeroed native record whose name and
 * type strings point into HGlobal memory that the wrapper allocates and frees itself.
 */
using System;
using System.Runtime.InteropServices;

namespace JalmeTia
{
public partial class Blob:IDisposable
{
    /// <summary>
    /// Pins the caller's array so Peek can hand out a fixed address; it is allocated only by the
    /// byte-array constructor.
    /// </summary>
    System.Runtime.InteropServices.GCHandle mExternalBufferHandle;
    /// <summary>
    /// Null in array-backed mode; every accessor branches on it to choose between the native record
    /// and the pinned array.
    /// </summary>
    unsafe VectorLightRPC2.Blob* mBlobNativePtr;
    public unsafe Blob(System.Byte[] buffer)
    {
        // The array is pinned rather than copied, so writes made through Peek or FillFrom change
        // the caller's array directly.
        mBlobNativePtr = null;
        mExternalBufferHandle = GCHandle.Alloc(buffer, System.Runtime.InteropServices.GCHandleType.Pinned);
    }

    /// <summary>
    /// A native-backed blob with room for capacity bytes and no data yet.
    /// </summary>
    public unsafe Blob(System.UInt32 capacity)
    {
        // The result of Module1.@new, sized for one native Blob, is filled in place on the next
        // line; _Delete_this later passes it to _Destroy and Module1.delete.
        mBlobNativePtr = (VectorLightRPC2.Blob*)Module1.@new((uint)sizeof(VectorLightRPC2.Blob));
        *mBlobNativePtr = new VectorLightRPC2.Blob(capacity);
    }

    /// <summary>
    /// Copies count bytes from source into the blob; a native-backed blob's size becomes count.
    /// </summary>
    public unsafe void FillFrom(System.IntPtr source, System.UInt32 count)
    {
        // The destination size passed is count itself, so the copy is not bounded by
        // GetCapacity().
        System.Buffer.MemoryCopy((void*)source, (void*)Peek(), count, count);
        // An array-backed blob has no size field; its size stays the array length.
        if(mBlobNativePtr != null)
            mBlobNativePtr->DataSize = count;
    }

    public unsafe void CopyTo(System.IntPtr destination, System.UInt32 count)
    {
        // Reads from the blob's start; count is not compared with GetSize().
        System.Buffer.MemoryCopy((void*)Peek(), (void*)destination, count, count);
    }
     
    private void _Dispose()
    {
        // Frees the pin only in array-backed mode, then releases any native record.
        if(mExternalBufferHandle.IsAllocated)
            mExternalBufferHandle.Free();
        _Delete_this();
    }

    public unsafe System.UInt32 GetSize()
    {
        // For an array-backed blob, size and capacity are both the array length, e.g. 64 and 64
        // for a 64-byte array.
        if(mBlobNativePtr != null)
            return mBlobNativePtr->DataSize;
        else
            return (uint)((byte[])mExternalBufferHandle.Target).Length;
    }
     
    public unsafe System.UInt32 GetCapacity()
    {
        if(mBlobNativePtr != null)
            return mBlobNativePtr->DataCapacity;
        else
            return (uint)((byte[])mExternalBufferHandle.Target).Length;
    }
     
    public unsafe System.IntPtr Peek()
    {
        if(mBlobNativePtr != null){
            // Points at the native data buffer, so it is valid only until the blob is disposed.
            return new IntPtr(mBlobNativePtr->DataPtr);
        }else{
            return mExternalBufferHandle.AddrOfPinnedObject();
        }
    }
     

    public unsafe byte[] PeekData()
    {
        byte[] result;
        // A native blob is copied into a fresh array of exactly DataSize bytes. An array-backed
        // blob returns the caller's own array, not a copy.
        if(mBlobNativePtr != null)
        {
            result = new byte[(int)GetSize()];
            // The new array is pinned only for the duration of CopyTo.
            System.Runtime.InteropServices.GCHandle handle = GCHandle.Alloc(result, System.Runtime.InteropServices.GCHandleType.Pinned);
            CopyTo(handle.AddrOfPinnedObject(), GetSize());
            handle.Free();
        }else{
            result = (byte[]) mExternalBufferHandle.Target;
        }
        return result;
    }
     
    private unsafe void _Delete_this()
    {
        if(mBlobNativePtr != null)
        {
            mBlobNativePtr->_Destroy();
            Module1.delete(mBlobNativePtr);
        }
        // Clearing the pointer makes a second call skip the destroy and delete.
        mBlobNativePtr = null;
    }
    /// <summary>
    /// A true argument frees the pin and the native record. A false argument releases only the
    /// native record.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if(disposing){
            _Dispose();
        }else{
            _Delete_this();
        }
    }
     
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
     
}
    /* class Blob */
          public class ProtocolEngine:IDisposable
          {
              /// <summary>
              /// Supplied by the caller; neither dispose path releases it.
              /// </summary>
              private unsafe VectorLightRPC2.ProtocolEngine* mProtocolEngineNativePtr;
               protected unsafe ProtocolEngine()//This constructor you should use within the implementation only
               {
                   this.mProtocolEngineNativePtr = null;
               }
               
               public unsafe ProtocolEngine(IntPtr nativePtr)
               {
                   // The wrapper only borrows the address, so the engine must outlive this object.
                   mProtocolEngineNativePtr = (VectorLightRPC2.ProtocolEngine*)nativePtr.ToPointer();
               }
                
               private void _Dispose()
               {
                  
               }

               public unsafe UInt32 GetMsgCallRequestSize()
               {
                   // Passes the stored pointer to Module1.lg; with the protected constructor it is
                   // null.
                   return Module1.lg(mProtocolEngineNativePtr);
               }

               private void _Delete_this()
               {
                        
               }
          
               protected virtual void Dispose(bool disposing)
               {
                   if(disposing){
                       _Dispose();
                   }else{
                       _Delete_this();
                   }
               }
               
               public void Dispose()
               {
                   Dispose(true);
                   GC.SuppressFinalize(this);
               }
              
         } 
        /// <summary>
        /// Subclasses supply the four abstract members. The constructor ties the instance to a
        /// native bridge that NativePtr exposes.
        /// </summary>
        public abstract class ObjectAdapter :IDisposable
        {
            unsafe AdapterBridge* mObjectAdapterNativePtr;
          
            //The real member methods you should implement in subclasses
               public abstract int CallMethod(uint methodID, Buffer request, Buffer reply, ProtocolEngine protocolEngine);
               public abstract void Type(out string typeName, out int majorVersion, out int minorVersion);
               public abstract IntPtr Object();
               public abstract void Delete();
               
               public unsafe ObjectAdapter()
               {
                   // Reserves 12 bytes for the bridge, which Module1.hv receives together with
                   // this instance.
                   AdapterBridge* ptr = (AdapterBridge*)Module1.@new(12u);
                   AdapterBridge* result;
                   bool bDeleteOnException = false;

                   try
                   {
                       if (ptr != null)
                       {
                           result = Module1.hv(ptr, this);
                           // The flag is set only after Module1.hv returns, so the finally block
                           // deletes the raw allocation only when Module1.hv throws; the exception
                           // then propagates.
                           bDeleteOnException = true;
                       }
                       else
                       {
                           result = null;
                           bDeleteOnException = true;
                       }
                   }
                   finally
                   {
                       if (!bDeleteOnException)
                           Module1.delete(ptr);

                   }
                   // The value returned by Module1.hv, not the raw allocation, is the pointer
                   // kept.
                   mObjectAdapterNativePtr = result;
               }
            
               private unsafe void _Cleanup()
               {
                   // Both dispose paths only clear the pointer; neither passes it to
                   // Module1.delete.
                   mObjectAdapterNativePtr = null;
               }
                
               public unsafe IntPtr NativePtr
               {

                   get
                   {
                       // Zero after disposal.
                       return new IntPtr(mObjectAdapterNativePtr);
                   }
               }
               
              
               private unsafe void _Delete_this()
               {
                   mObjectAdapterNativePtr = null;
               }
          
               protected virtual void Dispose(bool disposing)
               {
                   if(disposing){
                       _Cleanup();
                   }else{
                       _Delete_this();
                   }
               }
               
               public void Dispose()
               {
                   Dispose(true);
                   GC.SuppressFinalize(this);
               }
            
         } 
          public class LookupInfo:IDisposable
          {
                unsafe VectorLightRPC2.LookupInfo* mLookupInfoNativePtr;

                /// <summary>
                /// HGlobal ANSI copies owned by this wrapper; the native record's cstr fields point
                /// into them.
                /// </summary>
                IntPtr hName;
                /// <summary>
                /// Freed and replaced on each ObjectType assignment and freed on disposal.
                /// </summary>
                IntPtr hType;

                /// <summary>
                /// Creates the zeroed native record; Dispose deletes it.
                /// </summary>
                public unsafe LookupInfo()
                {
                    // The record is zeroed next, so both string pointers and all numeric fields
                    // start at zero until set.
                    mLookupInfoNativePtr = (VectorLightRPC2.LookupInfo*)Module1.@new((uint)sizeof(VectorLightRPC2.LookupInfo));
                    *mLookupInfoNativePtr = default(VectorLightRPC2.LookupInfo);
                }
              
                private void _Dispose()
                {
                    // Strings are freed before the record is deleted; each handle is reset to zero
                    // so a later setter does not free it again.
                    if(hName != IntPtr.Zero)
                        Marshal.FreeHGlobal(hName);
                    hName = IntPtr.Zero;
                    
                    if(hType != IntPtr.Zero)
                        Marshal.FreeHGlobal(hType);
                    hType = IntPtr.Zero;
                   
                    _Delete_this();
                }
              
               public  unsafe string ObjectName
               {
                   set
                   {
                       // Frees the previous copy before replacing it, so repeated assignments do
                       // not accumulate buffers.
                       if(hName != IntPtr.Zero)
                           Marshal.FreeHGlobal(hName);

                       hName = Marshal.StringToHGlobalAnsi(value);
                       mLookupInfoNativePtr->Name.cstr = (byte *) hName;
                   }
                   get
                   {
                       // Reads the native string up to its terminating zero, so it also sees a
                       // value written by native code.
                       return new String((sbyte*)mLookupInfoNativePtr->Name.cstr);
                   }
               }
                
               public unsafe string ObjectType
               {
                   set
                   {
                       if(hType != IntPtr.Zero)
                           Marshal.FreeHGlobal(hType);

                       // Same pattern as ObjectName, applied to the type string.
                       hType = Marshal.StringToHGlobalAnsi(value);
                       mLookupInfoNativePtr->Type.cstr = (byte *) hType;
                   }
                   get
                   {
                       return new String((sbyte*)mLookupInfoNativePtr->Type.cstr);
                   }
               }

               public unsafe int TypeMajorVersion
               {
                   get
                   {
                       return mLookupInfoNativePtr->TypeMajorVersion;
                   }
                   
                   set
                   {
                        mLookupInfoNativePtr->TypeMajorVersion = value;
                   }
               }
               
               public unsafe int TypeMinorVersion
               {
                   get
                   {
                       return mLookupInfoNativePtr->TypeMinorVersion;
                   }
                   
                   set
                   {
                        mLookupInfoNativePtr->TypeMinorVersion = value;
                   }
               }

               public unsafe UInt32 ObjectId
               {
                    get
                    {
                        // Converts unchecked between uint and the native int; 4294967295 is stored
                        // as -1 and read back as 4294967295.
                        return (UInt32) mLookupInfoNativePtr->Id;
                    }
                    set
                    {
                        mLookupInfoNativePtr->Id = (int)value;
                    }
               }
                
               public unsafe byte[] ObjectUuid
               {
                   get
                   {
                       byte[] result = new byte[16];
                       // Copies 16 bytes that start 20 bytes into the native record into a new
                       // array; there is no setter.
                       Marshal.Copy(new IntPtr((byte*)mLookupInfoNativePtr + 20), result,0, 16);
                       return result;
                   }
               }
                
               public unsafe IntPtr NativePtr
               {
                    get
                    {
                        return new IntPtr(mLookupInfoNativePtr);
                    }
               }

                private unsafe void _Delete_this()
                {
                    // Deletes the record and clears the pointer; after this, any property access
                    // dereferences null.
                    Module1.delete(mLookupInfoNativePtr);
                    mLookupInfoNativePtr = null;
                }

                protected virtual void Dispose(bool disposing)
                {
                    // A false argument skips freeing hName and hType and only deletes the record.
                    if(disposing){
                        _Dispose();
                    }else{
                        _Delete_this();
                    }
                }
             
                public void Dispose()
                {
                    Dispose(true);
                    GC.SuppressFinalize(this);
                }
          
        
         } 
}

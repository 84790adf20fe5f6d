/*
 * Converts managed strings to native memory and ties each buffer's lifetime to an owning object.
 * marshal_context keeps a list of such owners and disposes them when it is disposed.
 * NativeBufferOwner produces an ANSI copy in Module1.@new memory and passes it to Module1.kl on
 * disposal. UnicodeStringMarshaler hands out a UTF-16 HGlobal buffer directly.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace msclr
{
    namespace interop
    {
        internal class context_node_base
        {
            /// <summary>
            /// Static and initialised to true; nothing here reads it.
            /// </summary>
            public static bool _Needs_Context = true;
        }

        internal class marshal_context : IDisposable{
            /// <summary>
            /// Filled by other code; disposal visits the entries in list order.
            /// </summary>
            internal readonly LinkedList<object> _clean_up_list = new LinkedList<object>();

            void _Dispose()
            {
                foreach (object o in _clean_up_list)
                {
                    // Entries that are not IDisposable are skipped.
                    IDisposable disp = o as IDisposable;
                    if(disp != null)
                        disp.Dispose();
                }
            }

            protected virtual void Dispose(bool disposing)
            {
                // Items are disposed only on explicit disposal, never from the finalizer path.
                if(disposing){
                    _Dispose();
                }
            }
             
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        internal class NativeBufferOwner : context_node_base, IDisposable
        {
            /// <summary>
            /// Null when the source string was null, since only a non-zero HGlobal result allocates
            /// a copy.
            /// </summary>
            unsafe sbyte* _ptr;

            /// <summary>
            /// Writes the address of a native ANSI copy of _from_object, with its terminating
            /// zero, into *_to_object. The copy comes from Module1.@new, so Module1.kl frees it on
            /// disposal. A null string yields a null pointer.
            /// </summary>
            unsafe public NativeBufferOwner(sbyte** _to_object, string _from_object)
            {
                IntPtr ansi = Marshal.StringToHGlobalAnsi(_from_object);
                if(ansi != IntPtr.Zero) {
                    // Length excludes the terminator, so adding one copies it too, e.g. "abc"
                    // gives 3 + 1 = 4 bytes.
                    uint cb = (uint)MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)ansi).Length + 1;
                    _ptr = (sbyte*)Module1.@new(cb);
                    Buffer.MemoryCopy((void*)ansi, _ptr, cb, cb);
                    // The HGlobal copy is only temporary; the caller's pointer refers to the
                    // second copy.
                    Marshal.FreeHGlobal(ansi);
                }
                *_to_object = _ptr;
            }

            unsafe private void _Uninitialize()
            {
                Module1.kl(_ptr);
            }

            unsafe private void _Release()
            {
                Module1.kl(_ptr);
            }
            /// <summary>
            /// Both paths end in the same Module1.kl call on _ptr.
            /// </summary>
            protected virtual void Dispose(bool disposing)
            {
                if(disposing){
                    _Release();
                }else{
                    _Uninitialize();
                }
            }
             
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

        }

        internal class UnicodeStringMarshaler : context_node_base, IDisposable
        {
            /// <summary>
            /// The same address that was written to the caller, so it must outlive the caller's use
            /// of that pointer.
            /// </summary>
            IntPtr _ip;
            unsafe public UnicodeStringMarshaler(char** _to_object, string _from_object)
            {
                // A null string gives IntPtr.Zero, so the caller receives a null pointer and
                // disposal frees nothing.
                _ip = Marshal.StringToHGlobalUni(_from_object);
                *_to_object = (char*)_ip;
            }
            private void _Uninitialize()
            {
                _Release();
            }
             
            void _Release()
            {
             if(_ip != IntPtr.Zero) {
              Marshal.FreeHGlobal(_ip);
             }

            }
             
            protected virtual void Dispose(bool disposing)
            {
                // The disposing flag is ignored; both paths free the buffer.
                _Release();
            }
             
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }
    }
    
}

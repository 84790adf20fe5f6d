using System;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;

namespace JalmeTia
{
	public partial class Marshalling : IDisposable
	{       
        public static void Skip(ref IntPtr pos, uint numBytes)
        {
            unsafe
            {
                byte* p = (byte*) pos;
                pos = new IntPtr(p + numBytes);
            }
        }



		#region IDisposable Members

		[HandleProcessCorruptedStateExceptions]
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

		#endregion
	}
}

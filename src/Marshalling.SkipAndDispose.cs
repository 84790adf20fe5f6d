/*
 * Moves a raw buffer cursor past a byte count without reading or writing, and gives the class a
 * dispose pattern whose public Dispose defers to an overridable Dispose(bool).
 */
using System;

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

        protected virtual void Dispose(bool disposing)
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

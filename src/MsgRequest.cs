/*
 * Call-request views over the shared native header. MsgCallRequest adds the object id, a 16-byte
 * object UUID and the method id, and MsgCallRequest2 adds a call counter. Each class's Dispose
 * deletes the header pointer and then sets it to null. The MsgCallRequest2 override runs its own
 * release first and calls the base Dispose in a finally block, so the base step runs even if the
 * first step throws.
 */
using System;
using System.Runtime.InteropServices;


namespace JalmeTia
{
    public class MsgCallRequest : MsgHeader, IDisposable
    {
        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }


        unsafe public uint ObjectId
        {
            get
            {
                return mMsgHeaderPtr->rq_objectId;
            }
            set
            {
                mMsgHeaderPtr->rq_objectId = value;
            }
        }

        /// <summary>
        /// The getter returns a new 16-byte copy each time, so changing the array does not change
        /// the header; the setter copies the first 16 bytes of the array into the header.
        /// </summary>
        unsafe public byte[] ObjectUuid
        {
            get
            {
                byte[] uuid = new byte[16];
                // The header lives in native memory, so the field's address can be taken without
                // pinning.
                Marshal.Copy(new IntPtr(&mMsgHeaderPtr->rq_objectUuid), uuid, 0, 16);
                return uuid;
            }
            set
            {
                // Throws for a null array or one shorter than 16 bytes; bytes past the first 16
                // are ignored.
                Marshal.Copy(value, 0, new IntPtr(&mMsgHeaderPtr->rq_objectUuid), 16);
            }
        }

        unsafe public uint MethodId
        {
            get
            {
                return mMsgHeaderPtr->rq_methodId;
            }
            set
            {
                mMsgHeaderPtr->rq_methodId = value;
            }
        }

        unsafe private void ReleaseUnManagedResources()
        {
            Module1.delete(mMsgHeaderPtr);
            // Clears the shared pointer so the instance no longer refers to the freed header.
            mMsgHeaderPtr = null;
        }

        /// <summary>
        /// The flag is ignored; both paths delete the header.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.ReleaseUnManagedResources();
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class MsgCallRequest2 : MsgCallRequest
    {
        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }

        /// <summary>
        /// Counter field that only this subclass exposes, stored in the same native struct as the
        /// base fields.
        /// </summary>
        unsafe public uint CallCtr
        {
            get
            {
                return mMsgHeaderPtr->rq_callCtr;
            }
            set
            {
                mMsgHeaderPtr->rq_callCtr = value;
            }
        }

        unsafe private void ReleaseUnManagedResources()
        {
            Module1.delete(mMsgHeaderPtr);
            mMsgHeaderPtr = null;
        }

        /// <summary>
        /// The try/finally makes sure the base Dispose still runs if this class's release throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                this.ReleaseUnManagedResources();
            }
            finally
            {
                base.Dispose(disposing);
            }
        }
    }
}

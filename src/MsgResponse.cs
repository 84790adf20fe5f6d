/*
 * Reply and lookup views over the native header. MsgCallResponse exposes the return code,
 * MsgLookupRequest the requested type major and minor versions, and MsgLookupResponse the result,
 * object id, 16-byte object UUID and type versions. Each one reads and writes fields of the
 * TorlaRel.MsgHeader that the base constructor allocates. Each Dispose deletes that header and
 * sets the pointer to null. None of these views sets Tag, so callers choose the message kind, such
 * as kTagLookupRequest, themselves.
 */
using System;
using System.Runtime.InteropServices;

namespace JalmeTia
{
    public class MsgCallResponse : MsgHeader, IDisposable
    {
        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }

        /// <summary>
        /// Signed, unlike the unsigned ids and versions, so negative codes pass through unchanged.
        /// </summary>
        unsafe public int ReturnCode
        {
            get
            {
                return mMsgHeaderPtr->rep_returnCode;
            }
            set
            {
                mMsgHeaderPtr->rep_returnCode = value;
            }
        }

        unsafe private void ReleaseUnManagedResources()
        {
            Module1.delete(mMsgHeaderPtr);
            mMsgHeaderPtr = null;
        }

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

    public class MsgLookupRequest : MsgHeader, IDisposable
    {
        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }

        /// <summary>
        /// Backed by the rq_ field, which is separate from the rep_typemajorver field that
        /// MsgLookupResponse uses.
        /// </summary>
        unsafe public uint TypeMajorVersion
        {
            get
            {
                return mMsgHeaderPtr->rq_typemajorver;
            }
            set
            {
                mMsgHeaderPtr->rq_typemajorver = value;
            }
        }

        unsafe public uint TypeMinorVersion
        {
            get
            {
                return mMsgHeaderPtr->rq_typeminorver;
            }
            set
            {
                mMsgHeaderPtr->rq_typeminorver = value;
            }
        }

        /// <summary>
        /// Deletes the header from the base constructor; after this the view has no header left to
        /// read or write.
        /// </summary>
        unsafe private void ReleaseUnManagedResources()
        {
            Module1.delete(mMsgHeaderPtr);
            mMsgHeaderPtr = null;
        }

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

    public class MsgLookupResponse : MsgHeader, IDisposable
    {
        private void DisposeInternal()
        {
            ReleaseUnManagedResources();
        }

        /// <summary>
        /// Signed like ReturnCode, so negative results keep their sign.
        /// </summary>
        unsafe public int Result
        {
            get
            {
                return mMsgHeaderPtr->rep_result;
            }
            set
            {
                mMsgHeaderPtr->rep_result = value;
            }
        }

        unsafe public uint ObjectId
        {
            get
            {
                return mMsgHeaderPtr->rep_objectId;
            }
            set
            {
                mMsgHeaderPtr->rep_objectId = value;
            }
        }

        /// <summary>
        /// Read-only: each get returns a new 16-byte copy, so changing the array does not change
        /// the header, and unlike MsgCallRequest.ObjectUuid there is no setter.
        /// </summary>
        unsafe public byte[] ObjectUuid
        {
            get
            {
                byte[] uuid = new byte[16];
                Marshal.Copy(new IntPtr(&mMsgHeaderPtr->rep_objectUuid), uuid, 0, 16);
                return uuid;
            }
        }

        /// <summary>
        /// Backed by rep_ fields, so setting these does not touch the rq_ versions that
        /// MsgLookupRequest writes.
        /// </summary>
        unsafe public uint TypeMajorVersion
        {
            get
            {
                return mMsgHeaderPtr->rep_typemajorver;
            }
            set
            {
                mMsgHeaderPtr->rep_typemajorver = value;
            }
        }

        unsafe public uint TypeMinorVersion
        {
            get
            {
                return mMsgHeaderPtr->rep_typeminorver;
            }
            set
            {
                mMsgHeaderPtr->rep_typeminorver = value;
            }
        }

        unsafe private void ReleaseUnManagedResources()
        {
            Module1.delete(mMsgHeaderPtr);
            mMsgHeaderPtr = null;
        }

        /// <summary>
        /// The flag is ignored; both paths delete the header and set the pointer to null.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            this.ReleaseUnManagedResources();
        }
        /// <summary>
        /// SuppressFinalize runs after the header is deleted.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}

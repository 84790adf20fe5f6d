/*
 * Base view over a native TorlaRel.MsgHeader that the constructor allocates. It exposes the tag
 * and size fields that every message kind shares, and subclasses read and write their own fields
 * through the same pointer and delete it on Dispose.
 */
namespace JalmeTia
{
    public abstract class MsgHeader
    {
        /// <summary>
        /// Values meant for Tag; each names a call, lookup or out-of-memory message kind, and no
        /// setter here checks Tag against them.
        /// </summary>
        public const uint kTagCallRequest = 2;
        public const uint kTagCallReply = 3;
        public const uint kTagLookupRequest = 4;
        public const uint kTagLookupResponse = 5;
        public const uint kTagOutOfMemoryInCallRequest = 6;
        public const uint kTagOutOfMemoryInLookupRequest = 7;

        /// <summary>
        /// Set once by the constructor; every property here and in the subclasses reads it.
        /// </summary>
        unsafe protected TorlaRel.MsgHeader* mMsgHeaderPtr;

		unsafe public uint Tag
		{
			get
			{
             return mMsgHeaderPtr->tag;
			}
			set
			{
                mMsgHeaderPtr->tag=value;
			}
		}
		unsafe public uint Size
		{
			get
			{
                return mMsgHeaderPtr->size;
			}
			set
			{
                mMsgHeaderPtr->size = value;
			}
		}

        /// <summary>
        /// Creates the zeroed native header that the view reads and writes; the subclass's
        /// Dispose deletes it.
        /// </summary>
        unsafe public MsgHeader()
        {
            mMsgHeaderPtr = (TorlaRel.MsgHeader*)Module1.@new((uint)sizeof(TorlaRel.MsgHeader));
            *mMsgHeaderPtr = default(TorlaRel.MsgHeader);
        }
    }
}

/*
 * Encodes and decodes values in a raw native buffer through a cursor passed by ref, which every
 * Marshal and Demarshal call reads or writes at and then moves past the bytes it touched. Each
 * nested class handles one element type with matching Size, Marshal and Demarshal overloads, so a
 * caller can total Size results, allocate that many bytes, marshal fields in order and later
 * demarshal them in the same order. Scalars are stored in host byte order with no padding. Lists,
 * strings and blobs carry a 4-byte unsigned count prefix, while plain arrays carry none, so a
 * reader must already know their length. The two message classes read or write fixed-layout
 * headers at fixed offsets.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using msclr.interop;

namespace JalmeTia
{
    public partial class Marshalling : IDisposable
    {
		/// <summary>
		/// Signed bytes stored as single raw bytes; the other numeric marshallers below repeat this
		/// set of overloads with their own element width.
		/// </summary>
		public class SByteMarshaller
        {
            /// <summary>
            /// Sums each list's own encoding because the outer array gets no prefix: lists of 3 and
            /// 0 items take (3+4)+(0+4) = 11 bytes, and an empty array takes 0.
            /// </summary>
            public static UInt32 Size(List<sbyte>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)type[ii].Count + 4;
				return size;
            }

            /// <summary>
            /// Plain arrays are written with no count, so the size is one byte per element and
            /// nothing more.
            /// </summary>
            public static UInt32 Size(sbyte[] type)
            {
                return (UInt32)type.Length;
            }

            /// <summary>
            /// One byte per item plus the 4-byte count prefix, so a list of 5 takes 9 bytes and an
            /// empty list still takes 4.
            /// </summary>
            public static UInt32 Size(List<sbyte> type)
            {
                return (UInt32)(type.Count + 4);
            }

            /// <summary>
            /// Width of a single value, for callers sizing one scalar field.
            /// </summary>
            public static UInt32 Size()
            {
                return 1;
            }

            /// <summary>
            /// Each list is written with its own count prefix, but the outer array length is not
            /// written, so the reader must pass an array of the same length to Demarshal.
            /// </summary>
            public static void Marshal(ref IntPtr pos, List<sbyte>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            /// <summary>
            /// Elements go back to back with no prefix, leaving the cursor x.Length bytes further
            /// on.
            /// </summary>
            public static void Marshal(ref IntPtr pos, sbyte[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<sbyte> x)
            {
                unsafe
                {
                    // The uint cast makes this resolve to UIntMarshaller's scalar overload, so the
                    // prefix is 4 bytes whatever the element type.
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// The value's bit pattern is stored unchanged, so -1 lands as the byte 0xFF.
            /// </summary>
            public static void Marshal(ref IntPtr pos, sbyte x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((sbyte*)p) = x;
                    pos = new IntPtr(p + 1);
                }
            }

            /// <summary>
            /// Fills the caller's array in place, replacing each slot with a newly read list;
            /// x.Length decides how many lists are read because the buffer holds no outer count.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, ref List<sbyte>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Reads exactly x.Length bytes into the existing array, which must already be
            /// allocated to the expected length since the buffer has no count for it.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, ref sbyte[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Mirrors Marshal(List&lt;sbyte&gt;): reads the 4-byte prefix first, then that many
            /// single bytes.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<sbyte> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                // Capacity comes from the prefix through an int cast; in an unchecked context a
                // count above int.MaxValue turns negative and the List constructor throws
                // ArgumentOutOfRangeException.
                x = new List<sbyte>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    sbyte item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// The caller must ensure at least one readable byte remains at pos; the byte is
            /// reinterpreted as signed, so 0xFF reads back as -1.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out sbyte x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(sbyte*)p;
                    pos = new IntPtr(p + 1);
                }
            }
        }

		/// <summary>
		/// Unsigned bytes with the same layout as SByteMarshaller: a list of 2 items encodes as a
		/// 4-byte count of 2 followed by the 2 bytes, 6 bytes in all.
		/// </summary>
		public class ByteMarshaller
        {
            public static UInt32 Size(List<byte>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)type[ii].Count + 4;
				return size;
            }

            public static UInt32 Size(byte[] type)
            {
                return (UInt32)type.Length;
            }

            public static UInt32 Size(List<byte> type)
            {
                return (UInt32)(type.Count + 4);
            }

            public static UInt32 Size()
            {
                return 1;
            }

            public static void Marshal(ref IntPtr pos, List<byte>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, byte[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<byte> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// The cursor is already a byte pointer, so the value is stored with no cast.
            /// </summary>
            public static void Marshal(ref IntPtr pos, byte x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *p = x;
                    pos = new IntPtr(p + 1);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<byte>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref byte[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Marshal and Demarshal both use host byte order for the prefix, so the buffer must be
            /// read on a host with the same byte order that wrote it.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<byte> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<byte>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    byte item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads one byte and advances one; the caller must ensure the byte is inside the
            /// buffer.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out byte x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *p;
                    pos = new IntPtr(p + 1);
                }
            }
        }

		/// <summary>
		/// Signed 16-bit integers, two bytes each in host byte order.
		/// </summary>
		public class ShortMarshaller
        {
            /// <summary>
            /// Each list adds Count*2 data bytes plus a 4-byte prefix: lists of 3 and 1 items give
            /// 10 + 6 = 16 bytes.
            /// </summary>
            public static UInt32 Size(List<Int16>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 2) + 4;
				return size;
            }

            public static UInt32 Size(Int16[] type)
            {
                // Shifting left by one doubles the length, so 3 shorts take 6 bytes with no
                // prefix.
                return (uint)(type.Length << 1);
            }

            public static UInt32 Size(List<Int16> type)
            {
                // A list of 3 shorts takes 3*2 + 4 = 10 bytes.
                return (uint)(type.Count * 2 + 4);
            }

            public static UInt32 Size()
            {
                return 2;
            }

            public static void Marshal(ref IntPtr pos, List<Int16>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, Int16[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<Int16> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Writes through an Int16 pointer at whatever address pos holds; no padding is
            /// inserted, so the value can sit at an odd offset.
            /// </summary>
            public static void Marshal(ref IntPtr pos, Int16 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((Int16*)p) = x;
                    pos = new IntPtr(p + 2);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<Int16>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref Int16[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// A prefix of 0 yields an empty list and consumes only the 4 prefix bytes.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<Int16> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<Int16>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    Int16 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads two bytes as one Int16 in host byte order and moves the cursor two bytes.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out Int16 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(Int16*)p;
                    pos = new IntPtr(p + 2);
                }
            }
        }

		/// <summary>
		/// Unsigned 16-bit values with the same layout as ShortMarshaller: a list holding two
		/// values takes 4 + 2*2 = 8 bytes.
		/// </summary>
		public class UShortMarshaller
        {
            public static UInt32 Size(List<UInt16>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 2) + 4;
				return size;
            }

            public static UInt32 Size(UInt16[] type)
            {
                // Two bytes per element and no prefix.
                return (uint)(type.Length << 1);
            }

            public static UInt32 Size(List<UInt16> type)
            {
                return (uint)(type.Count * 2 + 4);
            }

            public static UInt32 Size()
            {
                return 2;
            }

            public static void Marshal(ref IntPtr pos, List<UInt16>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, UInt16[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<UInt16> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Stores the value in host byte order and steps the cursor by its two-byte width.
            /// </summary>
            public static void Marshal(ref IntPtr pos, UInt16 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((UInt16*)p) = x;
                    pos = new IntPtr(p + 2);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<UInt16>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref UInt16[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Reads the count prefix, then that many two-byte values, in the order
            /// Marshal(List&lt;UInt16&gt;) wrote them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<UInt16> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<UInt16>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    UInt16 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            public static void Demarshal(ref IntPtr pos, out UInt16 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(UInt16*)p;
                    pos = new IntPtr(p + 2);
                }
            }
        }

		/// <summary>
		/// Signed 32-bit integers; list count prefixes are unsigned and come from UIntMarshaller,
		/// not from this class.
		/// </summary>
		public class IntMarshaller
        {
            /// <summary>
            /// Each list adds Count*4 bytes plus its 4-byte prefix.
            /// </summary>
            public static UInt32 Size(List<Int32>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 4) + 4;
				return size;
            }

            public static UInt32 Size(Int32[] type)
            {
                // Shifting by two multiplies by 4, so 5 ints take 20 bytes.
                return (uint)(type.Length << 2);
            }

            public static UInt32 Size(List<Int32> type)
            {
                // A list of 5 ints takes 5*4 + 4 = 24 bytes.
                return (uint)(type.Count * 4 + 4);
            }

            public static UInt32 Size()
            {
                return 4;
            }

            public static void Marshal(ref IntPtr pos, List<Int32>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, Int32[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<Int32> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Four bytes in host byte order, then the cursor moves four.
            /// </summary>
            public static void Marshal(ref IntPtr pos, Int32 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((Int32*)p) = x;
                    pos = new IntPtr(p + 4);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<Int32>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref Int32[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// The prefix and the elements share a width here, but the prefix is always read as
            /// unsigned.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<Int32> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<Int32>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    Int32 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads four bytes as an Int32 and advances past them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out Int32 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(Int32*)p;
                    pos = new IntPtr(p + 4);
                }
            }
        }

		/// <summary>
		/// Unsigned 32-bit integers; its scalar Marshal and Demarshal also write and read the count
		/// prefix for every list and string type in this file.
		/// </summary>
		public class UIntMarshaller
        {
            public static UInt32 Size(List<UInt32>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 4) + 4;
				return size;
            }

            /// <summary>
            /// Shifting by two multiplies by 4 bytes per element, with no prefix.
            /// </summary>
            public static UInt32 Size(UInt32[] type)
            {
                return (uint)(type.Length << 2);
            }

            public static UInt32 Size(List<UInt32> type)
            {
                // A list of 2 values takes 2*4 + 4 = 12 bytes: the prefix plus the data.
                return (uint)(type.Count * 4 + 4);
            }

            public static UInt32 Size()
            {
                return 4;
            }

            public static void Marshal(ref IntPtr pos, List<UInt32>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, UInt32[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<UInt32> x)
            {
                unsafe
                {
                    // The uint cast keeps overload resolution on this class's scalar Marshal
                    // rather than a collection overload.
                    Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Changing this write's width or byte order changes the prefix format of every list
            /// and string in this file, since they all call it.
            /// </summary>
            public static void Marshal(ref IntPtr pos, UInt32 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((UInt32*)p) = x;
                    pos = new IntPtr(p + 4);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<UInt32>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref UInt32[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, out List<UInt32> x)
            {
                uint len;
                // Reads the prefix with this same class's scalar overload, keeping list encoding
                // consistent with Marshal(List<UInt32>).
                Demarshal(ref pos, out len);

                // A count above int.MaxValue becomes negative through the int cast in an unchecked
                // context, and the List constructor throws.
                x = new List<UInt32>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    UInt32 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Every list, string and wide string reader gets its count through this call.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out UInt32 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(UInt32*)p;
                    pos = new IntPtr(p + 4);
                }
            }
        }

		/// <summary>
		/// Signed 64-bit integers, eight bytes each; after the 4-byte prefix, list elements start
		/// at an offset that is not a multiple of 8 from the prefix start.
		/// </summary>
		public class LongMarshaller
        {
            public static UInt32 Size(List<Int64>[] type)
            {
				uint size = 0;
				// Each list adds Count*8 data bytes plus 4 for its prefix.
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 8) + 4;
				return size;
            }

            public static UInt32 Size(Int64[] type)
            {
                // Shifting by three multiplies by 8, so 2 longs take 16 bytes.
                return (uint)(type.Length << 3);
            }

            public static UInt32 Size(List<Int64> type)
            {
                // A list of 2 longs takes 2*8 + 4 = 20 bytes.
                return (uint)(type.Count * 8 + 4);
            }

            public static UInt32 Size()
            {
                return 8;
            }

            public static void Marshal(ref IntPtr pos, List<Int64>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, Int64[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<Int64> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Stores eight bytes in host byte order; no alignment padding is added before the
            /// value.
            /// </summary>
            public static void Marshal(ref IntPtr pos, Int64 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((Int64*)p) = x;
                    pos = new IntPtr(p + 8);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<Int64>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref Int64[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Reads a 4-byte count, then that many 8-byte values, in the order the list writer
            /// produced them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<Int64> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<Int64>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    Int64 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads eight bytes as an Int64 and advances past them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out Int64 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(Int64*)p;
                    pos = new IntPtr(p + 8);
                }
            }
        }

		/// <summary>
		/// Unsigned 64-bit values with the same layout as LongMarshaller.
		/// </summary>
		public class ULongMarshaller
        {
            public static UInt32 Size(List<UInt64>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 8) + 4;
				return size;
            }

            public static UInt32 Size(UInt64[] type)
            {
                // Eight bytes per element and no prefix.
                return (uint)(type.Length << 3);
            }

            public static UInt32 Size(List<UInt64> type)
            {
                // A list of 3 values takes 3*8 + 4 = 28 bytes.
                return (uint)(type.Count * 8 + 4);
            }

            public static UInt32 Size()
            {
                return 8;
            }

            public static void Marshal(ref IntPtr pos, List<UInt64>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, UInt64[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<UInt64> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Stores eight bytes in host byte order and moves the cursor by eight.
            /// </summary>
            public static void Marshal(ref IntPtr pos, UInt64 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((UInt64*)p) = x;
                    pos = new IntPtr(p + 8);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<UInt64>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref UInt64[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// The prefix is read through UIntMarshaller even though the elements are 64-bit.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<UInt64> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<UInt64>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    UInt64 item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads eight bytes as a UInt64 and advances past them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out UInt64 x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(UInt64*)p;
                    pos = new IntPtr(p + 8);
                }
            }
        }

		/// <summary>
		/// Booleans take one byte each on the wire, so their sizes match ByteMarshaller's.
		/// </summary>
		public class BooleanMarshaller
        {
            public static UInt32 Size(List<bool>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)type[ii].Count + 4;
				return size;
            }

            public static UInt32 Size(bool[] type)
            {
                // One byte per flag, with no prefix.
                return (UInt32)type.Length;
            }

            public static UInt32 Size(List<bool> type)
            {
                return (UInt32)(type.Count + 4);
            }

            public static UInt32 Size()
            {
                return 1;
            }

            public static void Marshal(ref IntPtr pos, List<bool>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, bool[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<bool> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Encodes true as 1 and false as 0, so the wire form is independent of the runtime's
            /// in-memory bool layout.
            /// </summary>
            public static void Marshal(ref IntPtr pos, bool x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *p = (byte)(x ? 1 : 0);
                    pos = new IntPtr(p + 1);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<bool>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref bool[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Reads the count prefix, then that many one-byte flags.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<bool> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<bool>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    bool item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Any nonzero byte reads as true, so a stored 2 comes back true and would be written
            /// back out as 1.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out bool x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = (*(byte*)p) != 0;
                    pos = new IntPtr(p + 1);
                }
            }
        }

		/// <summary>
		/// Doubles stored in their 8-byte in-memory form, in host byte order.
		/// </summary>
		public class DoubleMarshaller
        {
            public static UInt32 Size(List<double>[] type)
            {
				uint size = 0;
				// Each list adds Count*8 bytes plus its 4-byte prefix.
				for (int ii = 0; ii < type.Length; ++ii)
					size += (uint)(type[ii].Count * 8) + 4;
				return size;
            }

            public static UInt32 Size(double[] type)
            {
                // Shifting by three multiplies by 8 bytes per double.
                return (uint)(type.Length << 3);
            }

            public static UInt32 Size(List<double> type)
            {
                // A list of 3 doubles takes 3*8 + 4 = 28 bytes.
                return (uint)(type.Count * 8 + 4);
            }

            public static UInt32 Size()
            {
                return 8;
            }

            public static void Marshal(ref IntPtr pos, List<double>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, double[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<double> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            /// <summary>
            /// Writes the double through a typed pointer and moves the cursor by eight.
            /// </summary>
            public static void Marshal(ref IntPtr pos, double x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *((double*)p) = x;
                    pos = new IntPtr(p + 8);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<double>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref double[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Reads the count prefix, then that many 8-byte doubles.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out List<double> x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<double>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    double item;
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            /// <summary>
            /// Reads eight bytes as a double and advances past them.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out double x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    x = *(double*)p;
                    pos = new IntPtr(p + 8);
                }
            }
        }

		public partial class StringMarshaller
        {
            /// <summary>
            /// Each list's Size already includes its own 4-byte prefix, so no outer count is added.
            /// </summary>
            public static UInt32 Size(List<string>[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += Size(type[ii]);
				return size;
            }

            /// <summary>
            /// Each string counts its 4-byte length plus its converted bytes: for ASCII text, "ab"
            /// and "" give (4+2) + (4+0) = 10.
            /// </summary>
            public static UInt32 Size(string[] type)
            {
                uint size = 0;

                for (int ii = 0; ii < type.Length; ++ii)
                    size += Size(type[ii]);

                return size;
            }

            public static UInt32 Size(List<string> type)
            {
                // Starts at 4 for the list's count prefix, then adds each string's full encoding.
                uint size = 4;

                for (int ii = 0; ii < type.Count; ++ii)
                    size += Size(type[ii]);

                return size;
            }

            public static void Marshal(ref IntPtr pos, List<string>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Marshal(ref pos, x[ii]);
            }

            /// <summary>
            /// Strings go back to back, each with its own byte-count prefix, but the array length
            /// is not written.
            /// </summary>
            public static void Marshal(ref IntPtr pos, string[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<string> x)
            {
                unsafe
                {
                    // The prefix counts strings; each string then writes its own byte count.
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

                    for (int ii = 0; ii < x.Count; ++ii)
                        Marshal(ref pos, x[ii]);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<string>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            /// <summary>
            /// Fills the existing array in place, so its length must match the number of strings
            /// written.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, ref string[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, out List<string> x)
            {
                unsafe
                {
                    // s is reused across iterations, but each Demarshal call assigns a newly
                    // created string to it.
                    string s = null;

                    uint len = 0;
                    Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                    x = new List<string>((int)len);

                    for (uint ii = 0; ii < len; ++ii)
                    {
                        Demarshal(ref pos, out s);
                        x.Add(s);
                    }
                }
            }

            /// <summary>
            /// A 4-byte count of bytes, then the string's native ANSI bytes, with no terminator.
            /// </summary>
            public static UInt32 Size(string type)
            {
                // Converts in a throwaway context only to measure; Marshal converts again, so both
                // must go through ToNative for Size and the written bytes to agree.
                using (marshal_context context = new marshal_context())
                {
                    return (uint)ToNative(context, type).Length + 4;
                }
            }

            public static void Marshal(ref IntPtr pos, string x)
            {
                unsafe
                {
                    using (marshal_context context = new marshal_context())
                    {
                        // The span points into native memory owned by the context, so it must be
                        // copied out before the using block ends.
                        ReadOnlySpan<byte> s = ToNative(context, x);
                        // The prefix is the converted byte count, which can differ from x.Length
                        // when the code page uses multibyte characters.
                        Marshalling.UIntMarshaller.Marshal(ref pos, (uint)s.Length);

                        byte* p = (byte*) pos;
                        // Copies exactly s.Length bytes with no terminator; the destination span
                        // is built over the raw cursor, so its room comes from the caller's
                        // Size-based allocation.
                        s.CopyTo(new Span<byte>(p, s.Length));
                        pos = new IntPtr(p + s.Length);
                    }
                }
            }

            public static void Demarshal(ref IntPtr pos, out string x)
            {
                uint len;
                // A count of 0 yields an empty string and moves the cursor past the 4-byte prefix
                // only.
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                unsafe
                {
                    byte* p = (byte*) pos;
                    // Decodes exactly len bytes with the ANSI code page, mirroring the conversion
                    // used by Marshal.
                    x = System.Runtime.InteropServices.Marshal.PtrToStringAnsi(pos, (int)len);
                    // The cursor moves by the byte count from the prefix, however many characters
                    // the decoded string has.
                    pos = new IntPtr(p + len);
                }
            }

            /// <summary>
            /// The native ANSI copy of x, which lives until the context is disposed.
            /// </summary>
            static unsafe ReadOnlySpan<byte> ToNative(marshal_context context, string x)
            {
                sbyte* s;
                // Placing the owner on the context's cleanup list ties the native buffer's release
                // to the context's disposal, which is why every caller keeps the context open
                // while using the span.
                context._clean_up_list.AddLast(new NativeBufferOwner(&s, x));
                // The span length comes from scanning to the first zero byte, so it excludes the
                // terminator and an embedded NUL in x cuts the measured length short.
                return MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)s);
            }
        }

		public partial class WStringMarshaller
        {
            public static UInt32 Size(List<string>[] type)
            {
                // Each list's Size already includes its own prefix.
                uint size = 0;

                for (int ii = 0; ii < type.Length; ++ii)
                    size += Size(type[ii]);

                return size;
            }

            public static UInt32 Size(string[] type)
            {
                uint size = 0;

                for (int ii = 0; ii < type.Length; ++ii)
                    size += Size(type[ii]);

                return size;
            }

            public static UInt32 Size(List<string> type)
            {
                // Starts at 4 for the list count, then adds each string's prefix and UTF-16 data.
                uint size = 4;

                for (int ii = 0; ii < type.Count; ++ii)
                    size += Size(type[ii]);

                return size;
            }

            public static void Marshal(ref IntPtr pos, List<string>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Marshal(ref pos, x[ii]);
            }

            /// <summary>
            /// Each string carries its own character count, but the array length is not written.
            /// </summary>
            public static void Marshal(ref IntPtr pos, string[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<string> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

                    for (int ii = 0; ii < x.Count; ++ii)
                        Marshal(ref pos, x[ii]);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<string>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref string[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, out List<string> x)
            {
                unsafe
                {
                    string s = null;

                    uint len = 0;
                    // Reads the string count, then each string with its own character-count
                    // prefix.
                    Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                    x = new List<string>((int)len);

                    for (uint ii = 0; ii < len; ++ii)
                    {
                        Demarshal(ref pos, out s);
                        x.Add(s);
                    }
                }
            }

            /// <summary>
            /// A 4-byte count of characters, then the string in UTF-16, with no terminator.
            /// </summary>
            public static UInt32 Size(string type)
            {
                using (marshal_context context = new marshal_context())
                {
                    // The length is in chars, so the byte size doubles it: "abc" gives 3*2 + 4 =
                    // 10.
                    return (uint)ToNative(context, type).Length * 2 + 4;
                }
            }

            public static void Marshal(ref IntPtr pos, string x)
            {
                unsafe
                {
                    using (marshal_context context = new marshal_context())
                    {
                        // The span must be consumed before the context is disposed at the end of
                        // the using block.
                        ReadOnlySpan<char> s = ToNative(context, x);
                        // The prefix counts UTF-16 code units, not bytes, so a surrogate pair
                        // counts as 2.
                        Marshalling.UIntMarshaller.Marshal(ref pos, (uint)s.Length);

                        byte* p = (byte*) pos;
                        // The char span is laid over the byte cursor, so s.Length chars fill
                        // 2*s.Length bytes, and the cursor advances by exactly that.
                        s.CopyTo(new Span<char>(p, s.Length));
                        pos = new IntPtr(p + s.Length * 2);
                    }
                }
            }

            public static void Demarshal(ref IntPtr pos, out string x)
            {
                uint len;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                unsafe
                {
                    // Because p is a char pointer, p + len below advances len*2 bytes, matching
                    // the byte step Marshal took.
                    char* p = (char*) pos;
                    // Builds the string from exactly len code units, so no terminator is expected
                    // in the buffer.
                    x = new string(p, 0, (int)len);
                    pos = new IntPtr(p + len);
                }
            }

            /// <summary>
            /// The native UTF-16 copy of x, which lives until the context is disposed.
            /// </summary>
            static unsafe ReadOnlySpan<char> ToNative(marshal_context context, string x)
            {
                char* s;
                context._clean_up_list.AddLast(new UnicodeStringMarshaler(&s, x));
                // Scanning stops at the first zero char, so an embedded U+0000 shortens both the
                // prefix and the data written.
                return MemoryMarshal.CreateReadOnlySpanFromNullTerminated(s);
            }
        }

		/// <summary>
		/// Opaque blobs, each encoded as its 4-byte length from GetSize followed by its bytes; the
		/// length is written directly rather than through UIntMarshaller but has the same form.
		/// </summary>
		public class BlobMarshaller
        {
            public static UInt32 Size(List<Blob>[] type)
            {
				// Sums each list's Size, which already holds the list's own prefix.
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
					size += Size(type[ii]);
				return size;
            }

            /// <summary>
            /// No outer count for arrays, but each blob adds its 4-byte length: blobs of 10 and 0
            /// bytes give 14 + 4 = 18.
            /// </summary>
            public static UInt32 Size(Blob[] type)
            {
				uint size = 0;
				for (int ii = 0; ii < type.Length; ++ii)
                    size += type[ii].GetSize() + 4;
				return size;
            }

            public static UInt32 Size(List<Blob> type)
            {
				// Starts at 4 for the list count: a list holding one 10-byte blob takes 4 + 4 + 10
				// = 18.
				uint size = 4;
				for (int ii = 0; ii < type.Count; ++ii)
                    size += type[ii].GetSize() + 4;
				return size;
            }

            public static UInt32 Size(Blob type)
            {
                // The blob's data size plus its 4-byte length prefix.
                return type.GetSize() + 4;
            }

            public static void Marshal(ref IntPtr pos, List<Blob>[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, Blob[] x)
            {
				for (int ii = 0; ii < x.Length; ++ii)
					Marshal(ref pos, x[ii]);
            }

            public static void Marshal(ref IntPtr pos, List<Blob> x)
            {
                unsafe
                {
                    Marshalling.UIntMarshaller.Marshal(ref pos, (uint)x.Count);

				    for (int ii = 0; ii < x.Count; ++ii)
					    Marshal(ref pos, x[ii]);
                }
            }

            public static void Marshal(ref IntPtr pos, Blob x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    // cb is read once and reused for the prefix, the copy length and the cursor
                    // step, so all three agree.
                    UInt32 cb = x.GetSize();

                    *((UInt32*)p) = cb;
                    p += 4;

                    // The data goes right after the prefix, at the pointer already advanced by 4.
                    x.CopyTo(new IntPtr(p), cb);

				    pos = new IntPtr(p + cb);
                }
            }

            public static void Demarshal(ref IntPtr pos, ref List<Blob>[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, ref Blob[] x)
            {
                for (int ii = 0; ii < x.Length; ++ii)
                    Demarshal(ref pos, out x[ii]);
            }

            public static void Demarshal(ref IntPtr pos, out List<Blob> x)
            {
                uint len;
                // item is reused across iterations, but each Demarshal call assigns a new Blob to
                // it.
                Blob item = null;
                Marshalling.UIntMarshaller.Demarshal(ref pos, out len);

                x = new List<Blob>((int)len);

                for (uint ii = 0; ii < len; ++ii)
                {
                    Demarshal(ref pos, out item);
                    x.Add(item);
                }
            }

            public static void Demarshal(ref IntPtr pos, out Blob x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    // The first 4 bytes give the data length, read in host byte order.
                    UInt32 cb = *(UInt32*)p;
                    // The blob is created with the length from the buffer before it is filled, and
                    // the cursor then moves 4 + cb bytes in total.
                    x = new Blob(cb);
                    p += 4;
                    x.FillFrom(new IntPtr(p), cb);
				    pos = new IntPtr(p + cb);
                }
            }
        }

        /// <summary>
        /// Reads a fixed-layout call request header; only Size and Demarshal exist here, so
        /// requests are decoded but not written by this class.
        /// </summary>
        public class MsgCallRequestMarshaller
        {
            public static UInt32 Size()
            {
                // 4 + 4 + 4 + 16 + 4 = 32 bytes: tag, size, object id, 16-byte UUID, method id.
                return 32;
            }

            public static void Demarshal(ref IntPtr pos, out MsgCallRequest x)
            {
                x = new MsgCallRequest();
                unsafe
                {
                    byte* p = (byte*) pos;
                    x.Tag = *(UInt32*)(p + 0);
                    x.Size = *(UInt32*)(p + 4);
                    x.ObjectId = *(UInt32*)(p + 8);
                    // The UUID is copied into a new managed array, so the result does not refer to
                    // the buffer after pos moves on.
                    byte[] uuid = new byte[16];
                    Marshal.Copy(new IntPtr(p + 12), uuid, 0, 16);
                    x.ObjectUuid = uuid;
                    // The method id follows the 16-byte UUID that began at offset 12, hence offset
                    // 28.
                    x.MethodId = *(UInt32*)(p + 28);
                    // The cursor moves the fixed 32 bytes; the Size field just read is stored but
                    // not used to move the cursor.
                    pos = new IntPtr(p + 32);
                }
            }
        }

        /// <summary>
        /// Fixed 12-byte response header: unsigned tag and size at offsets 0 and 4, and a signed
        /// return code at offset 8.
        /// </summary>
        public class MsgCallResponseMarshaller
        {
            public static UInt32 Size()
            {
                return 12;
            }

            /// <summary>
            /// Writes the three fields at fixed offsets in host byte order and moves the cursor by
            /// 12.
            /// </summary>
            public static void Marshal(ref IntPtr pos, MsgCallResponse x)
            {
                unsafe
                {
                    byte* p = (byte*) pos;
                    *(UInt32*)(p + 0) = x.Tag;
                    *(UInt32*)(p + 4) = x.Size;
                    *(Int32*)(p + 8) = x.ReturnCode;
                    pos = new IntPtr(p + 12);
                }
            }

            /// <summary>
            /// Reads the same three fields Marshal writes, at the same offsets, so a response
            /// round-trips through the pair.
            /// </summary>
            public static void Demarshal(ref IntPtr pos, out MsgCallResponse x)
            {
                x = new MsgCallResponse();
                unsafe
                {
                    byte* p = (byte*) pos;
                    x.Tag = *(UInt32*)(p + 0);
                    x.Size = *(UInt32*)(p + 4);
                    x.ReturnCode = *(Int32*)(p + 8);
                    pos = new IntPtr(p + 12);
                }
            }
        }
    }
}

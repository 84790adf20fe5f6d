/*
 * Round-trip tests for the marshallers over raw native memory. Each test adds up Size for what it
 * will write and allocates exactly that many bytes. It marshals, checks that the cursor stopped
 * exactly at the end, then demarshals from the start and compares. The expected sizes show the
 * format: a list starts with a 4-byte count, a fixed-length array has no count, and each string or
 * blob carries a 4-byte length before its bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Xunit;

namespace JalmeTia.Tests
{
    public class MarshallingTests
    {
        [Fact]
        public void NumbersRoundTripAndSizeMatchesWhatIsWritten()
        {
            // The empty list checks that a list with no elements round-trips too.
            List<int>[] lists = { new List<int> { 1, -2, int.MaxValue }, new List<int>() };
            bool[] flags = { true, false, true };
            // The ulong's eight bytes all differ, so any byte read from the wrong place changes
            // the value read back.
            ulong big = 0xFEDCBA9876543210;
            uint size = Marshalling.IntMarshaller.Size(lists) + Marshalling.BooleanMarshaller.Size(flags) + Marshalling.ULongMarshaller.Size();
            // The block is exactly size bytes long, so Size and Marshal must agree for the writes
            // to stay inside it.
            IntPtr start = Marshal.AllocHGlobal((int)size);
            try
            {
                IntPtr pos = start;
                Marshalling.IntMarshaller.Marshal(ref pos, lists);
                Marshalling.BooleanMarshaller.Marshal(ref pos, flags);
                Marshalling.ULongMarshaller.Marshal(ref pos, big);
                // The cursor ending exactly at start + size shows that the byte counts from Size
                // match what Marshal wrote.
                Assert.Equal(start + (int)size, pos);

                pos = start;
                // The arrays are created with the lengths that were written and passed by ref, so
                // the array overloads fill that many elements.
                List<int>[] listsBack = new List<int>[2];
                bool[] flagsBack = new bool[3];
                Marshalling.IntMarshaller.Demarshal(ref pos, ref listsBack);
                Marshalling.BooleanMarshaller.Demarshal(ref pos, ref flagsBack);
                Marshalling.ULongMarshaller.Demarshal(ref pos, out ulong bigBack);
                Assert.Equal(lists, listsBack);
                Assert.Equal(flags, flagsBack);
                Assert.Equal(big, bigBack);

                pos = start;
                // Skip moves the cursor by a plain byte count. Skipping the lists and flags lands
                // the cursor on the ulong, which must read back unchanged.
                Marshalling.Skip(ref pos, Marshalling.IntMarshaller.Size(lists) + Marshalling.BooleanMarshaller.Size(flags));
                Marshalling.ULongMarshaller.Demarshal(ref pos, out bigBack);
                Assert.Equal(big, bigBack);
            }
            finally
            {
                Marshal.FreeHGlobal(start);
            }
        }

        [Fact]
        public void StringsRoundTripAsCountedAnsiBytes()
        {
            // The empty string still takes a 4-byte length with no bytes after it.
            List<string> list = new List<string> { "alpha", "", "gamma delta" };
            string[] array = { "one", "two" };
            uint size = Marshalling.StringMarshaller.Size(list) + Marshalling.StringMarshaller.Size(array);
            // The list takes a 4-byte count, 4+5 for "alpha", 4 for "" and 4+11 for "gamma delta".
            // The array has no count and takes 4+3 for each word. The total is 46.
            Assert.Equal(4u + (4 + 5) + 4 + (4 + 11) + (4 + 3) + (4 + 3), size);
            IntPtr start = Marshal.AllocHGlobal((int)size);
            try
            {
                IntPtr pos = start;
                Marshalling.StringMarshaller.Marshal(ref pos, list);
                Marshalling.StringMarshaller.Marshal(ref pos, array);
                Assert.Equal(start + (int)size, pos);

                pos = start;
                string[] arrayBack = new string[2];
                // The list overload reads its own count. The array overload fills the two slots it
                // was given.
                Marshalling.StringMarshaller.Demarshal(ref pos, out List<string> listBack);
                Marshalling.StringMarshaller.Demarshal(ref pos, ref arrayBack);
                Assert.Equal(list, listBack);
                Assert.Equal(array, arrayBack);
                // Demarshalling must use exactly as many bytes as were marshalled.
                Assert.Equal(start + (int)size, pos);
            }
            finally
            {
                Marshal.FreeHGlobal(start);
            }
        }

        [Fact]
        public void WideStringsRoundTripAsUtf16()
        {
            // Each non-empty string is 5 UTF-16 code units, so its bytes number 10. "日本語 ✓" is
            // three ideographs, a space and a check mark.
            List<string> list = new List<string> { "Grüße", "", "日本語 ✓" };
            string[] array = { "Ωmega" };
            uint size = Marshalling.WStringMarshaller.Size(list) + Marshalling.WStringMarshaller.Size(array);
            // The total is 4 + 14 + 4 + 14 + 14 = 50: the list count, the three list strings with
            // their 4-byte lengths, and the array string, which has no count.
            Assert.Equal(4u + (4 + 10) + 4 + (4 + 10) + (4 + 10), size);
            IntPtr start = Marshal.AllocHGlobal((int)size);
            try
            {
                IntPtr pos = start;
                Marshalling.WStringMarshaller.Marshal(ref pos, list);
                Marshalling.WStringMarshaller.Marshal(ref pos, array);
                Assert.Equal(start + (int)size, pos);

                pos = start;
                string[] arrayBack = new string[1];
                Marshalling.WStringMarshaller.Demarshal(ref pos, out List<string> listBack);
                Marshalling.WStringMarshaller.Demarshal(ref pos, ref arrayBack);
                Assert.Equal(list, listBack);
                Assert.Equal(array, arrayBack);
                Assert.Equal(start + (int)size, pos);
            }
            finally
            {
                Marshal.FreeHGlobal(start);
            }
        }

        [Fact]
        public void ArrayBlobsDemarshalIntoNativeBlobs()
        {
            // The blobs are 3, 0 and 10 bytes long, so the data comes to 13 bytes.
            byte[][] data = { new byte[] { 1, 2, 3 }, new byte[0], new byte[] { 9, 8, 7, 6, 5, 4, 3, 2, 1, 0 } };
            List<Blob> blobs = new List<Blob>();
            foreach (byte[] bytes in data)
                blobs.Add(new Blob(bytes));
            uint size = Marshalling.BlobMarshaller.Size(blobs);
            // The total is a 4-byte count, a 4-byte length for each of the three blobs, and the 13
            // data bytes: 29.
            Assert.Equal(4u + 3 * 4 + 13, size);
            IntPtr start = Marshal.AllocHGlobal((int)size);
            try
            {
                IntPtr pos = start;
                Marshalling.BlobMarshaller.Marshal(ref pos, blobs);
                Assert.Equal(start + (int)size, pos);

                pos = start;
                // The demarshalled blobs hold their own data, so each one is disposed after it has
                // been checked.
                Marshalling.BlobMarshaller.Demarshal(ref pos, out List<Blob> back);
                Assert.Equal(start + (int)size, pos);
                Assert.Equal(data.Length, back.Count);
                for (int ii = 0; ii < data.Length; ++ii)
                {
                    Assert.Equal((uint)data[ii].Length, back[ii].GetSize());
                    Assert.Equal(data[ii], back[ii].PeekData());
                    back[ii].Dispose();
                }
            }
            finally
            {
                Marshal.FreeHGlobal(start);
                // The blobs built from managed arrays are disposed here even if an assertion
                // failed.
                blobs.ForEach(b => b.Dispose());
            }
        }

        [Fact]
        public void ArrayBlobPeekDataIsTheCallersArray()
        {
            byte[] bytes = { 4, 5, 6 };
            using (Blob blob = new Blob(bytes))
            {
                // A blob made from an array returns that same array instance from PeekData, not a
                // copy.
                Assert.Same(bytes, blob.PeekData());
            }
        }
    }
}

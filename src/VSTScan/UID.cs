/*
 * Holds a four-byte plugin ID as one Int32 that shares memory with its four bytes. It can be built
 * from a number, from four bytes or from a four-character ASCII string, and turned back into a
 * printable four-character string. The byte constructor and AsPrintableAscii both treat element 0
 * of the text as the most significant byte, so a round trip keeps the character order.
 */
using System;
using System.Linq;
using System.Text;
using System.Runtime.InteropServices;

namespace VSTScan
{
    /// <summary>
    /// The unique ID as 'Int32' value stored as a 'UInt32' value.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct UID
    {
        /// <summary>
        /// The unique ID as 'Int32' value stored as a 'UInt32' value.
        /// </summary>
        [FieldOffset(0)]
        public Int32 Value;
        /// <summary>
        /// B0 to B3 share memory with Value. On a little-endian machine B0 is its least significant
        /// byte and B3 its most significant.
        /// </summary>
        [FieldOffset(0)]
        private byte B0;
        [FieldOffset(1)]
        private byte B1;
        [FieldOffset(2)]
        private byte B2;
        [FieldOffset(3)]
        private byte B3;

        /// <summary>
        /// Maps any byte into the printable range. Bytes above 0x7f lose their top bit, control
        /// bytes below 0x20 move up by 0x20, and 0x7f becomes 0x21. For example, 0x85 becomes 0x05
        /// and then 0x25, and 0xff becomes 0x7f and then 0x21.
        /// </summary>
        private static byte asPrintableAscii(byte c)
        {
            if (0 > c)
            {
                c += 0xff;
            }

            if (0x7f < c)
            {
                c -= 0x80;
            }

            if (0x20 > c)
            {
                c += 0x20;
            }

            if (0x7f == c)
            {
                c = 0x21;
            }

            return c;
        }

        /// <summary>
        /// An instance of the structure using the specified value.
        /// </summary>
        /// <param name="value">The unique ID as 'Int32' value stored as a 'UInt32' value.</param>
        public UID(Int32 value = 0) : this()
        {
            this.Value = value;
        }

        /// <summary>
        /// An instance of the structure created from the specified byte array.
        /// </summary>
        /// <param name="byteArray4">The byte array from which the instance of the structure is built.</param>
        /// <exception cref="ArgumentException">Thrown when the specified byte array doesn't contain exactly 4 bytes.</exception>
        public UID(byte[] byteArray4) : this()
        {
            const int kNumBytesInArray = 4;
            if (kNumBytesInArray != byteArray4.Length)
            {
                throw new ArgumentException("The byte array passed in to the 'UID' constructor "
                    + "must have exactly the length "
                    + kNumBytesInArray
                    + "! And it should be in the 'readable' sequence.",
                    nameof(byteArray4));
            }
            // Stores the bytes in reverse, so for "ABCD" B3 gets 'A'. Value then becomes
            // 0x41424344, and AsPrintableAscii gives "ABCD" back.
            this.B0 = byteArray4[3];
            this.B1 = byteArray4[2];
            this.B2 = byteArray4[1];
            this.B3 = byteArray4[0];
        }

        /// <summary>
        /// An instance of the structure created from the specified 4 ASCII characters string.
        /// </summary>
        /// <param name="string4AsciiBytes">The 4 ASCII characters string from which the instance of the structure is built.</param>
        /// <exception cref="ArgumentException">Thrown when the specified byte array doesn't contain exactly 4 bytes.</exception>
        public UID(string string4AsciiBytes) : this(Encoding.ASCII.GetBytes(string4AsciiBytes))
        {
        }

        /// <summary>
        /// Gets the ID as a 4 character string with all unprintable ASCII characters replaced by printable ASCII ones.
        /// </summary>
        /// <returns>The string.</returns>
        public string AsPrintableAscii()
        {
            // Reads B3 first so the most significant byte becomes the first character, the same
            // order the array constructor stores.
            byte[] four = new byte[4];
            four[0] = asPrintableAscii(B3);
            four[1] = asPrintableAscii(B2);
            four[2] = asPrintableAscii(B1);
            four[3] = asPrintableAscii(B0);

            return Encoding.ASCII.GetString(four);
        }
    }
}

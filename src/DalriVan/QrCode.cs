using System;
using System.Collections.Generic;
using System.Text;

namespace DalriVan
{
    /// <summary>
    /// QR code encoder for the PromptPay payloads: byte mode, error correction level M, the
    /// smallest of versions 1–10 that holds the text, mask pattern 0. Encode gives the modules,
    /// true for dark, [row, column].
    /// </summary>
    public static class QrCode
    {
        // Level M: EC codewords per block, then the blocks' data codeword counts, for versions 1–10.
        static readonly int[] EcPerBlock = { 10, 16, 26, 18, 24, 16, 18, 22, 22, 26 };
        static readonly int[][] Blocks = {
            new[] { 16 }, new[] { 28 }, new[] { 44 }, new[] { 32, 32 }, new[] { 43, 43 }, new[] { 27, 27, 27, 27 }, new[] { 31, 31, 31, 31 },
            new[] { 38, 38, 39, 39 }, new[] { 36, 36, 36, 37, 37 }, new[] { 43, 43, 43, 43, 44 } };
        static readonly int[][] Alignment = {
            new int[0], new[] { 6, 18 }, new[] { 6, 22 }, new[] { 6, 26 }, new[] { 6, 30 }, new[] { 6, 34 }, new[] { 6, 22, 38 },
            new[] { 6, 24, 42 }, new[] { 6, 26, 46 }, new[] { 6, 28, 50 } };

        public static bool[,] Encode(string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(text ?? "");
            int version = 1;
            while (version <= 10 && Capacity(version) * 8 < 4 + (version < 10 ? 8 : 16) + data.Length * 8) version++;
            if (version > 10) throw new ArgumentException("QR payload too long");
            var codewords = Interleave(version, DataCodewords(version, data));
            // Version 1 gives 21×21 modules and version 10 gives 57×57.
            int size = 17 + 4 * version;
            var dark = new bool[size, size];
            var reserved = new bool[size, size];
            DrawFunctionPatterns(version, dark, reserved);
            PlaceData(codewords, dark, reserved);
            DrawFormat(dark, 0);
            return dark;
        }

        /// <summary>
        /// Total data codewords of a version, the sum of its blocks.
        /// </summary>
        static int Capacity(int version) { int total = 0; foreach (int n in Blocks[version - 1]) total += n; return total; }

        static byte[] DataCodewords(int version, byte[] data)
        {
            var bits = new List<bool>();
            Action<int, int> put = (value, length) => { for (int i = length - 1; i >= 0; i--) bits.Add(((value >> i) & 1) != 0); };
            // Mode indicator 0100, byte mode.
            put(4, 4);
            put(data.Length, version < 10 ? 8 : 16);
            foreach (byte b in data) put(b, 8);
            int capacity = Capacity(version) * 8;
            // Terminator of up to four zero bits, shortened when fewer bits are left before
            // capacity.
            put(0, Math.Min(4, capacity - bits.Count));
            while (bits.Count % 8 != 0) bits.Add(false);
            // XOR with 0xEC ^ 0x11 swaps pad between 0xEC and 0x11, so the pad bytes alternate,
            // starting with 0xEC.
            for (int pad = 0xEC; bits.Count < capacity; pad ^= 0xEC ^ 0x11) put(pad, 8);
            var result = new byte[bits.Count / 8];
            for (int i = 0; i < bits.Count; i++) if (bits[i]) result[i / 8] |= (byte)(0x80 >> (i % 8));
            return result;
        }

        static List<byte> Interleave(int version, byte[] data)
        {
            int[] sizes = Blocks[version - 1]; int ec = EcPerBlock[version - 1];
            var blocks = new List<byte[]>(); var checks = new List<byte[]>();
            int offset = 0;
            foreach (int n in sizes) { var block = new byte[n]; Array.Copy(data, offset, block, 0, n); offset += n; blocks.Add(block); checks.Add(ReedSolomon(block, ec)); }
            var result = new List<byte>();
            // Blocks differ in length by at most one and the longest are last, so the last size
            // bounds the loop and shorter blocks are skipped at their missing final index.
            for (int i = 0; i < sizes[sizes.Length - 1]; i++) foreach (var block in blocks) if (i < block.Length) result.Add(block[i]);
            // Every block has ec check bytes, so these interleave without gaps.
            for (int i = 0; i < ec; i++) foreach (var check in checks) result.Add(check[i]);
            return result;
        }

        static int Multiply(int a, int b)
        {
            int product = 0;
            // Multiplication in GF(256) reduced by 0x11D, one bit of b at a time from the highest.
            // The shift and reduce step comes before adding a, so the result stays below 256.
            for (int i = 7; i >= 0; i--) { product = (product << 1) ^ ((product >> 7) * 0x11D); product ^= ((b >> i) & 1) * a; }
            return product;
        }

        static byte[] ReedSolomon(byte[] data, int degree)
        {
            // The generator is kept without its leading 1: degree coefficients, starting as the
            // constant 1 in the last slot.
            var generator = new int[degree]; generator[degree - 1] = 1; int root = 1;
            for (int i = 0; i < degree; i++)
            {
                for (int j = 0; j < degree; j++) { generator[j] = Multiply(generator[j], root); if (j + 1 < degree) generator[j] ^= generator[j + 1]; }
                root = Multiply(root, 2);
            }
            var remainder = new int[degree];
            foreach (byte b in data)
            {
                // Long division of the data by the generator. The remainder left after the last
                // byte is the check bytes.
                int factor = b ^ remainder[0];
                Array.Copy(remainder, 1, remainder, 0, degree - 1); remainder[degree - 1] = 0;
                for (int j = 0; j < degree; j++) remainder[j] ^= Multiply(generator[j], factor);
            }
            var result = new byte[degree]; for (int i = 0; i < degree; i++) result[i] = (byte)remainder[i];
            return result;
        }

        static void Set(bool[,] dark, bool[,] reserved, int row, int column, bool value) { dark[row, column] = value; reserved[row, column] = true; }

        static void DrawFunctionPatterns(int version, bool[,] dark, bool[,] reserved)
        {
            int size = dark.GetLength(0);
            // Timing patterns on row 6 and column 6, dark on even indexes. They are drawn first so
            // the finders below overwrite their ends.
            for (int i = 0; i < size; i++) { Set(dark, reserved, 6, i, i % 2 == 0); Set(dark, reserved, i, 6, i % 2 == 0); }
            // Each finder is centred three modules in from its corner. The 9×9 square includes the
            // separator. Distance 2 and distance 4 from the centre are the light rings.
            foreach (var corner in new[] { new[] { 3, 3 }, new[] { 3, size - 4 }, new[] { size - 4, 3 } })
                for (int dy = -4; dy <= 4; dy++) for (int dx = -4; dx <= 4; dx++)
                {
                    int row = corner[0] + dy, column = corner[1] + dx;
                    // Separator cells that would fall off the symbol's edge are skipped.
                    if (row < 0 || row >= size || column < 0 || column >= size) continue;
                    int distance = Math.Max(Math.Abs(dx), Math.Abs(dy));
                    Set(dark, reserved, row, column, distance != 2 && distance != 4);
                }
            int[] positions = Alignment[version - 1];
            for (int i = 0; i < positions.Length; i++) for (int j = 0; j < positions.Length; j++)
                {
                    // The three corners that the finder patterns hold get none.
                    int last = positions.Length - 1, row = positions[i], column = positions[j];
                    if (i == 0 && j == 0 || i == 0 && j == last || i == last && j == 0) continue;
                    // 5×5 alignment pattern: dark centre, light ring at distance 1, dark outer
                    // ring.
                    for (int dy = -2; dy <= 2; dy++) for (int dx = -2; dx <= 2; dx++) Set(dark, reserved, row + dy, column + dx, Math.Max(Math.Abs(dx), Math.Abs(dy)) != 1);
                }
            // Reserves the format areas before data placement, so PlaceData skips them.
            DrawFormat(dark, 0, reserved);
            if (version >= 7)
            {
                // 18-bit version info: 6 version bits and a 12-bit BCH remainder by 0x1F25. Only
                // versions 7–10 reach this branch.
                int bits = version; for (int i = 0; i < 12; i++) bits = (bits << 1) ^ ((bits >> 11) * 0x1F25);
                bits = version << 12 | bits;
                for (int i = 0; i < 18; i++)
                {
                    // Bit i goes to a 3×6 block by the bottom-left corner and its transposed copy
                    // by the top-right.
                    bool bit = ((bits >> i) & 1) != 0; int a = size - 11 + i % 3, b = i / 3;
                    Set(dark, reserved, a, b, bit); Set(dark, reserved, b, a, bit);
                }
            }
        }

        /// <summary>Format bits for level M and the mask, in both copies; with reserved, marks them too.</summary>
        static void DrawFormat(bool[,] dark, int mask, bool[,] reserved = null)
        {
            int size = dark.GetLength(0);
            // Level M's two format bits are 00, so the five data bits are just the mask.
            int data = 0 << 3 | mask, bits = data;
            for (int i = 0; i < 10; i++) bits = (bits << 1) ^ ((bits >> 9) * 0x537);
            // 10-bit BCH remainder by 0x537, then the 15 bits are XORed with 0x5412.
            bits = (data << 10 | bits) ^ 0x5412;
            // Without reserved, the marks go to a throwaway array, and dark still gets the bits.
            var fake = reserved ?? new bool[size, size];
            for (int i = 0; i <= 5; i++) Set(dark, fake, i, 8, ((bits >> i) & 1) != 0);
            Set(dark, fake, 7, 8, ((bits >> 6) & 1) != 0);
            Set(dark, fake, 8, 8, ((bits >> 7) & 1) != 0);
            Set(dark, fake, 8, 7, ((bits >> 8) & 1) != 0);
            for (int i = 9; i < 15; i++) Set(dark, fake, 8, 14 - i, ((bits >> i) & 1) != 0);
            for (int i = 0; i < 8; i++) Set(dark, fake, 8, size - 1 - i, ((bits >> i) & 1) != 0);
            for (int i = 8; i < 15; i++) Set(dark, fake, size - 15 + i, 8, ((bits >> i) & 1) != 0);
            // The single module that is always dark beside the bottom-left format copy.
            Set(dark, fake, size - 8, 8, true);
        }

        /// <summary>Places the codewords in the zigzag order, applying mask 0 ((row + column) even).</summary>
        static void PlaceData(List<byte> codewords, bool[,] dark, bool[,] reserved)
        {
            int size = dark.GetLength(0), index = 0;
            for (int right = size - 1; right >= 1; right -= 2)
            {
                // Column 6 holds the vertical timing pattern. The pair shifts left by one, and the
                // later pairs are 3–4 and 1–2.
                if (right == 6) right = 5;
                for (int vertical = 0; vertical < size; vertical++)
                    for (int j = 0; j < 2; j++)
                    {
                        int column = right - j;
                        // Direction alternates with each column pair. The first pair, at the right
                        // edge, runs upward.
                        bool upward = ((right + 1) & 2) == 0;
                        int row = upward ? size - 1 - vertical : vertical;
                        if (reserved[row, column]) continue;
                        // Cells left after the last codeword get a 0 bit, which the mask may still
                        // turn dark.
                        bool bit = index < codewords.Count * 8 && ((codewords[index >> 3] >> (7 - (index & 7))) & 1) != 0;
                        index++;
                        // Mask 0 inverts every cell where row + column is even.
                        dark[row, column] = bit ^ ((row + column) % 2 == 0);
                    }
            }
        }
    }
}

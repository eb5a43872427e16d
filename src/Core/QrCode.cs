/*
 * Encodes text as a QR Code symbol and can draw it to a bitmap. Encode picks the smallest version
 * from 1 to 10 whose data capacity at the chosen level fits the UTF-8 bytes in byte mode. It
 * builds and pads the bit stream, splits it into blocks, adds Reed-Solomon check bytes computed
 * with GF(256) tables filled by the static constructor, and interleaves the result. It then lays
 * out function patterns, marking them in a parallel used grid so that zigzag placement and masking
 * skip them. Each of the eight masks is tried with format and version information written, and the
 * lowest-penalty matrix is kept; the internal helpers expose pieces for diagnostics and tests.
 */
using System;
using System.Drawing;

namespace ChanAlert.Core
{
    /// <summary>
    /// Minimal, dependency-free QR Code encoder: byte mode, versions
    /// 1..10, all four error-correction levels, all eight masks.
    /// </summary>
    public static class QrCode
    {
        /// <summary>{version, eclIndex(0=L,1=M,2=Q,3=H), g1 blocks,
        /// g1 dataWords, g2 blocks, g2 dataWords, ecWords/block}</summary>
        private static readonly int[][] EcTable = new int[][] {
            new int[] {1, 0, 1, 19, 0, 0, 7}, new int[] {1, 1, 1, 16, 0, 0, 10},
            new int[] {1, 2, 1, 13, 0, 0, 13}, new int[] {1, 3, 1, 9, 0, 0, 17},
            new int[] {2, 0, 1, 34, 0, 0, 10}, new int[] {2, 1, 1, 28, 0, 0, 16},
            new int[] {2, 2, 1, 22, 0, 0, 22}, new int[] {2, 3, 1, 16, 0, 0, 28},
            new int[] {3, 0, 1, 55, 0, 0, 15}, new int[] {3, 1, 1, 44, 0, 0, 26},
            new int[] {3, 2, 2, 17, 0, 0, 18}, new int[] {3, 3, 2, 13, 0, 0, 22},
            new int[] {4, 0, 1, 80, 0, 0, 20}, new int[] {4, 1, 2, 32, 0, 0, 18},
            new int[] {4, 2, 2, 24, 0, 0, 26}, new int[] {4, 3, 4, 9, 0, 0, 16},
            new int[] {5, 0, 1, 108, 0, 0, 26}, new int[] {5, 1, 2, 43, 0, 0, 24},
            new int[] {5, 2, 2, 15, 2, 16, 18}, new int[] {5, 3, 2, 11, 2, 12, 22},
            new int[] {6, 0, 2, 68, 0, 0, 18}, new int[] {6, 1, 4, 27, 0, 0, 16},
            new int[] {6, 2, 4, 19, 0, 0, 24}, new int[] {6, 3, 4, 15, 0, 0, 28},
            new int[] {7, 0, 2, 78, 0, 0, 20}, new int[] {7, 1, 4, 31, 0, 0, 18},
            new int[] {7, 2, 2, 14, 4, 15, 18}, new int[] {7, 3, 4, 13, 1, 14, 26},
            new int[] {8, 0, 2, 97, 0, 0, 24}, new int[] {8, 1, 2, 38, 2, 39, 22},
            new int[] {8, 2, 4, 18, 2, 19, 22}, new int[] {8, 3, 4, 14, 2, 15, 26},
            new int[] {9, 0, 2, 116, 0, 0, 30}, new int[] {9, 1, 3, 36, 2, 37, 22},
            new int[] {9, 2, 4, 16, 4, 17, 20}, new int[] {9, 3, 4, 12, 4, 13, 24},
            new int[] {10, 0, 2, 68, 2, 69, 18}, new int[] {10, 1, 4, 43, 1, 44, 26},
            new int[] {10, 2, 6, 19, 2, 20, 24}, new int[] {10, 3, 6, 15, 2, 16, 28}
        };

        /// <summary>Alignment-pattern centre coords by version.</summary>
        private static readonly int[][] AlignPos = new int[][] {
            new int[0], new int[] {6,18}, new int[] {6,22}, new int[] {6,26},
            new int[] {6,30}, new int[] {6,34}, new int[] {6,22,38},
            new int[] {6,24,42}, new int[] {6,26,46}, new int[] {6,28,50}
        };

        /// <summary>BCH version-information constants, versions 7..10.</summary>
        private static readonly int[] VerInfo = new int[] {
            0, 0, 0, 0, 0, 0, 31892, 34236, 39577, 42195
        };

        /// <summary>
        /// GfExp is doubled to 512 entries so that GfMul can index with the sum of two logs (at
        /// most 508) without reducing it modulo 255.
        /// </summary>
        private static readonly byte[] GfExp = new byte[512];
        private static readonly byte[] GfLog = new byte[256];

        static QrCode()
        {
            // GF(256) with the QR field polynomial 0x11d
            int x = 1;
            // Repeated doubling with reduction visits each of the 255 nonzero field elements once;
            // GfLog[0] is left unset, and GfMul and DebugGen check for zero before reading GfLog.
            for (int i = 0; i < 255; i++)
            {
                GfExp[i] = (byte)x;
                GfLog[x] = (byte)i;
                x <<= 1;
                if (x >= 256) x ^= 0x11d;
            }
            for (int i = 255; i < 512; i++)
                GfExp[i] = GfExp[i - 255];
        }

        /// <summary>
        /// Any character other than L, Q or H, in either case, selects M; the indices match column
        /// 1 of EcTable.
        /// </summary>
        public static int EcIndex(char c)
        {
            if (c == 'L' || c == 'l') return 0;
            if (c == 'Q' || c == 'q') return 2;
            if (c == 'H' || c == 'h') return 3;
            return 1; // default M
        }

        private static byte GfMul(byte a, byte b)
        {
            if (a == 0 || b == 0) return 0;
            return GfExp[GfLog[a] + GfLog[b]];
        }

        /// <summary>
        /// Encode text into a square bool matrix; null when the text
        /// does not fit in version 10.
        /// </summary>
        public static bool[][] Encode(string text, char ecLevel)
        {
            // Null or empty text returns null, the same result as text that is too long.
            if (string.IsNullOrEmpty(text)) return null;
            byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
            int ecl = EcIndex(ecLevel);

            int ver = -1;
            int[] vRow = null;
            for (int v = 1; v <= 10; v++)
            {
                int[] row = FindEc(v, ecl);
                if (row == null) continue;
                // Capacity counts data codewords only. Example: "hello" is 5 bytes; at level M,
                // version 1 has one block of 16 data words, so capBits is 128 and needBits is 4 +
                // 8 + 40 = 52, and version 1 is chosen.
                int capBits = (row[2] * row[3] + row[4] * row[5]) * 8;
                // The count field is 8 bits up to version 9 and 16 bits for version 10; the
                // terminator is not counted because it may be cut short.
                int needBits = 4 + (v <= 9 ? 8 : 16) + data.Length * 8;
                if (needBits <= capBits) { ver = v; vRow = row; break; }
            }
            if (ver < 0) return null;

            // bit stream
            var bits = new System.Collections.Generic.List<bool>();
            AppendBits(bits, 4, 4);                         // byte mode
            AppendBits(bits, data.Length, ver <= 9 ? 8 : 16);
            foreach (byte b in data) AppendBits(bits, b, 8);
            int dataCap = vRow[2] * vRow[3] + vRow[4] * vRow[5];
            int totalBits = dataCap * 8;
            // Up to four zero terminator bits are added (fewer if capacity is reached), then zeros
            // up to a byte boundary.
            for (int t = 0; t < 4 && bits.Count < totalBits; t++)
                bits.Add(false);
            while (bits.Count % 8 != 0) bits.Add(false);
            bool pad = true;
            // Pad bytes alternate, starting with 0xEC.
            while (bits.Count < totalBits)
            {
                AppendBits(bits, pad ? 0xEC : 0x11, 8);
                pad = !pad;
            }
            byte[] codewords = new byte[dataCap];
            // Bits are packed most significant first; for example, bit 10 lands in codeword 1 as
            // 0x20.
            for (int i = 0; i < totalBits; i++)
                if (bits[i]) codewords[i >> 3] |= (byte)(1 << (7 - (i & 7)));

            // split into blocks + Reed-Solomon
            byte[][] dataBlocks = SplitBlocks(codewords, vRow);
            // Every block gets vRow[6] check bytes, whichever group it belongs to.
            byte[][] ecBlocks = new byte[dataBlocks.Length][];
            for (int i = 0; i < dataBlocks.Length; i++)
                ecBlocks[i] = RsEncode(dataBlocks[i], vRow[6]);

            // Interleaving takes byte i from each block in order before byte i+1, and shorter
            // blocks drop out of the later rounds.
            int maxD = 0, maxE = 0;
            foreach (var b in dataBlocks) if (b.Length > maxD) maxD = b.Length;
            foreach (var b in ecBlocks) if (b.Length > maxE) maxE = b.Length;
            var final = new System.Collections.Generic.List<byte>();
            for (int i = 0; i < maxD; i++)
                foreach (var b in dataBlocks)
                    if (i < b.Length) final.Add(b[i]);
            for (int i = 0; i < maxE; i++)
                foreach (var b in ecBlocks)
                    if (i < b.Length) final.Add(b[i]);
            byte[] market = final.ToArray();

            // Side length is 17 + 4v: 21 modules for version 1 and 57 for version 10.
            int size = 17 + ver * 4;
            var matrix = new bool[size][];
            var used = new bool[size][];
            for (int i = 0; i < size; i++)
            {
                matrix[i] = new bool[size];
                used[i] = new bool[size];
            }
            // The matrix is indexed [row][col], so these are the top-left, bottom-left and
            // top-right finders.
            PlaceFinder(matrix, used, 0, 0, size);
            PlaceFinder(matrix, used, size - 7, 0, size);
            PlaceFinder(matrix, used, 0, size - 7, size);
            // The timing patterns run along row 6 and column 6 between the separators, dark on
            // even indices.
            for (int i = 8; i < size - 8; i++)
            {
                matrix[6][i] = (i % 2 == 0);
                used[6][i] = true;
                matrix[i][6] = (i % 2 == 0);
                used[i][6] = true;
            }
            // AlignPos is indexed by version - 1, so version 1 places none; every ordered pair of
            // listed coordinates is a candidate centre.
            int[] ap = AlignPos[ver - 1];
            foreach (int r in ap)
                foreach (int c in ap)
                    if (!InFinderCorner(r, c, size)) PlaceAlign(matrix, used, r, c, size);
            // WriteFormat sets this module dark again on every trial.
            matrix[size - 8][8] = true; // dark module
            used[size - 8][8] = true;
            // Reservation only marks cells in used; these modules stay light until each mask trial
            // writes them.
            ReserveFormat(used, size);
            if (ver >= 7) ReserveVersion(used, size);

            // zigzag data placement
            int bitIdx = 0;
            bool upward = true;
            // Column pairs are walked from the right edge, alternating up and down; column 6 holds
            // vertical timing, so the pairs after it become (5,4), (3,2) and (1,0).
            for (int right = size - 1; right > 0; right -= 2)
            {
                if (right == 6) right = 5;
                for (int i = 0; i < size; i++)
                {
                    int row = upward ? size - 1 - i : i;
                    for (int j = 0; j < 2; j++)
                    {
                        int col = right - j;
                        if (used[row][col]) continue;
                        bool bit = false;
                        // Free modules left after all codewords are placed are filled light.
                        if (bitIdx < market.Length * 8)
                            bit = ((market[bitIdx >> 3] >> (7 - (bitIdx & 7))) & 1) == 1;
                        bitIdx++;
                        matrix[row][col] = bit;
                    }
                }
                upward = !upward;
            }

            // best mask
            int best = int.MaxValue;
            bool[][] bestM = null;
            // Each mask works on a fresh copy; the first trial always beats int.MaxValue, and ties
            // keep the earlier mask because the comparison is strict.
            for (int mask = 0; mask < 8; mask++)
            {
                var trial = Clone(matrix, size);
                ApplyMask(trial, used, size, mask);
                WriteFormat(trial, size, ecl, mask);
                if (ver >= 7) WriteVersion(trial, size, ver);
                int pen = Penalty(trial, size);
                if (pen < best) { best = pen; bestM = trial; }
            }
            return bestM;
        }

        /// <summary>
        /// A null result makes Encode skip that version.
        /// </summary>
        private static int[] FindEc(int v, int ecl)
        {
            foreach (var row in EcTable)
                if (row[0] == v && row[1] == ecl) return row;
            return null;
        }

        private static void AppendBits(System.Collections.Generic.List<bool> b,
            int val, int len)
        {
            // Writes the low len bits of val, most significant first; any higher bits are ignored.
            for (int i = len - 1; i >= 0; i--)
                b.Add(((val >> i) & 1) == 1);
        }

        /// <summary>
        /// Group-1 blocks are filled first, then group 2, consuming codewords in order; cw must
        /// hold at least ec[2]*ec[3] + ec[4]*ec[5] bytes or Array.Copy throws.
        /// </summary>
        private static byte[][] SplitBlocks(byte[] cw, int[] ec)
        {
            var blocks = new System.Collections.Generic.List<byte[]>();
            int pos = 0;
            for (int b = 0; b < ec[2]; b++)
            {
                var blk = new byte[ec[3]];
                Array.Copy(cw, pos, blk, 0, ec[3]);
                pos += ec[3];
                blocks.Add(blk);
            }
            for (int b = 0; b < ec[4]; b++)
            {
                var blk = new byte[ec[5]];
                Array.Copy(cw, pos, blk, 0, ec[5]);
                pos += ec[5];
                blocks.Add(blk);
            }
            return blocks.ToArray();
        }

        /// <summary>
        /// Long division by the generator: each data byte is XORed with the leading remainder byte,
        /// the remainder shifts one place, and a nonzero factor scales gen[1..ecLen] into it;
        /// gen[0] is 1 and only cancels the shifted-out term. The result is ecLen bytes, high order
        /// first.
        /// </summary>
        private static byte[] RsEncode(byte[] data, int ecLen)
        {
            byte[] gen = BuildGen(ecLen);
            var rem = new byte[ecLen];
            foreach (byte d in data)
            {
                byte factor = (byte)(d ^ rem[0]);
                for (int i = 0; i < ecLen - 1; i++) rem[i] = rem[i + 1];
                rem[ecLen - 1] = 0;
                if (factor != 0)
                    for (int i = 0; i < ecLen; i++)
                        rem[i] ^= GfMul(gen[i + 1], factor);
            }
            return rem;
        }

        /// <summary>
        /// Draws the 7x7 finder (dark ring, light ring, 3x3 dark core) plus its one-module light
        /// separator; separator cells outside the symbol are clipped.
        /// </summary>
        private static void PlaceFinder(bool[][] m, bool[][] used,
            int r, int c, int size)
        {
            for (int dr = -1; dr <= 7; dr++)
                for (int dc = -1; dc <= 7; dc++)
                {
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= size || cc >= size) continue;
                    bool dark = dr >= 0 && dr <= 6 && (dc == 0 || dc == 6)
                        || dc >= 0 && dc <= 6 && (dr == 0 || dr == 6)
                        || (dr >= 2 && dr <= 4 && dc >= 2 && dc <= 4);
                    m[rr][cc] = dark;
                    used[rr][cc] = true;
                }
        }

        // Only alignment centres inside a finder corner are skipped; those on the timing lines are placed.
        private static bool InFinderCorner(int r, int c, int size)
        {
            // Example for version 7 (size 45): centres (6,6), (6,38) and (38,6) are skipped
            // because 38 > 36, while (6,22) and (22,6) are drawn.
            return r < 9 && (c < 9 || c > size - 9) || r > size - 9 && c < 9;
        }

        private static void PlaceAlign(bool[][] m, bool[][] used,
            int r, int c, int size)
        {
            for (int dr = -2; dr <= 2; dr++)
                for (int dc = -2; dc <= 2; dc++)
                {
                    int rr = r + dr, cc = c + dc;
                    if (rr < 0 || cc < 0 || rr >= size || cc >= size) continue;
                    // Modules at Chebyshev distance 0 or 2 from the centre are dark and those at
                    // distance 1 are light.
                    m[rr][cc] = Math.Max(Math.Abs(dr), Math.Abs(dc)) != 1;
                    used[rr][cc] = true;
                }
        }

        /// <summary>
        /// Covers row 8 and column 8 up to index 8 at the top-left, plus the last eight cells of
        /// row 8 and of column 8.
        /// </summary>
        private static void ReserveFormat(bool[][] used, int size)
        {
            for (int i = 0; i < 9; i++)
            {
                used[8][i] = true;
                used[i][8] = true;
            }
            for (int i = 0; i < 8; i++)
            {
                used[8][size - 1 - i] = true;
                used[size - 1 - i][8] = true;
            }
        }

        /// <summary>
        /// Two 6x3 areas: rows size-11..size-9 in columns 0..5, and the transposed area at the top
        /// right.
        /// </summary>
        private static void ReserveVersion(bool[][] used, int size)
        {
            for (int i = 0; i < 6; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    used[size - 11 + j][i] = true;
                    used[i][size - 11 + j] = true;
                }
            }
        }

        private static bool[][] Clone(bool[][] m, int size)
        {
            var r = new bool[size][];
            for (int i = 0; i < size; i++)
            {
                r[i] = new bool[size];
                Array.Copy(m[i], r[i], size);
            }
            return r;
        }

        /// <summary>
        /// Only unreserved modules toggle, so function patterns and the format and version areas
        /// keep their placed values; any mask above 6 uses the last formula.
        /// </summary>
        private static void ApplyMask(bool[][] m, bool[][] used,
            int size, int mask)
        {
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++)
                {
                    if (used[r][c]) continue;
                    bool flip;
                    switch (mask)
                    {
                        case 0: flip = (r + c) % 2 == 0; break;
                        case 1: flip = r % 2 == 0; break;
                        case 2: flip = c % 3 == 0; break;
                        case 3: flip = (r + c) % 3 == 0; break;
                        case 4: flip = (r / 2 + c / 3) % 2 == 0; break;
                        case 5: flip = (r * c % 2 + r * c % 3) == 0; break;
                        case 6: flip = ((r * c % 2 + r * c % 3) % 2) == 0; break;
                        default: flip = (((r + c) % 2) + (r * c % 3)) % 2 == 0; break;
                    }
                    if (flip) m[r][c] = !m[r][c];
                }
        }

        /// <summary>Format bits: BCH(15,5) code word XOR 0x5412.</summary>
        internal static int FormatBits(int ecl, int mask)
        {
            int[] eclBits = new int[] { 1, 0, 3, 2 };
            // The five data bits are the 2-bit level code from eclBits (L, M, Q, H map to 1, 0, 3,
            // 2) followed by three mask bits. Shifted copies of 0x537 clear bits 14..10, leaving a
            // 10-bit remainder. Example: level M with mask 0 gives data 0 and remainder 0, so the
            // result is 0x5412 itself.
            int data = (eclBits[ecl] << 3) | mask;
            int rem = data << 10;
            for (int i = 14; i >= 10; i--)
                if (((rem >> i) & 1) == 1)
                    rem ^= 0x537 << (i - 10);
            return ((data << 10) | rem) ^ 0x5412;
        }

        /// <summary>Format word for diagnostics.</summary>
        internal static int DebugFormat(int ecl, int mask)
        {
            return FormatBits(ecl, mask);
        }

        /// <summary>Reed-Solomon remainder for diagnostics.</summary>
        internal static byte[] DebugRs(byte[] data, int ecLen)
        {
            return RsEncode(data, ecLen);
        }

        /// <summary>GF(256) multiply for test vectors.</summary>
        internal static byte DebugMul(byte a, byte b) { return GfMul(a, b); }

        /// <summary>alpha^i from the GF(256) table, for test vectors.</summary>
        internal static byte DebugExp(int i) { return GfExp[i]; }

        /// <summary>Generator polynomial coefficients as alpha exponents.</summary>
        internal static string DebugGen(int ecLen)
        {
            // Prints each coefficient's log, with '-' for zero; for example, ecLen 1 gives "0 0"
            // because the generator is x + 1.
            byte[] gen = BuildGen(ecLen);
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i <= ecLen; i++)
            {
                if (i > 0) sb.Append(' ');
                if (gen[i] == 0) sb.Append('-');
                else sb.Append((int)GfLog[gen[i]]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Standard generator polynomial product(x - alpha^i) for
        /// i in [0, ecLen), high order first.
        /// </summary>
        private static byte[] BuildGen(int ecLen)
        {
            // Starts from 1 and multiplies by (x + alpha^i) for each i; subtraction is XOR in this
            // field, so each new coefficient is the old one XOR the previous coefficient times
            // alpha^i.
            var gen = new byte[ecLen + 1];
            gen[0] = 1;
            for (int i = 0; i < ecLen; i++)
            {
                var next = new byte[ecLen + 1];
                for (int k = 0; k <= i + 1; k++)
                {
                    byte a = k <= i ? gen[k] : (byte)0;
                    byte b = k > 0 ? gen[k - 1] : (byte)0;
                    next[k] = (byte)(a ^ GfMul(b, GfExp[i]));
                }
                gen = next;
            }
            return gen;
        }

        private static void WriteFormat(bool[][] m, int size, int ecl, int mask)
        {
            // Bits 0-5 go down column 8 in rows 0-5, bit 6 skips timing row 6, bits 7 and 8 fill
            // (8,8) and (8,7), and bits 9-14 run along row 8 in columns 5..0. The second copy puts
            // bits 0-7 leftward from the right edge of row 8 and bits 8-14 into column 8 at rows
            // size-7..size-1.
            int bits = FormatBits(ecl, mask);

            for (int i = 0; i <= 5; i++)
                m[i][8] = ((bits >> i) & 1) == 1;
            m[7][8] = ((bits >> 6) & 1) == 1;
            m[8][8] = ((bits >> 7) & 1) == 1;
            m[8][7] = ((bits >> 8) & 1) == 1;
            for (int i = 9; i <= 14; i++)
                m[8][14 - i] = ((bits >> i) & 1) == 1;
            for (int i = 0; i <= 7; i++)
                m[8][size - 1 - i] = ((bits >> i) & 1) == 1;
            for (int i = 8; i <= 14; i++)
                m[size - 15 + i][8] = ((bits >> i) & 1) == 1;
            m[size - 8][8] = true;
        }

        /// <summary>BCH version word, versions 7..10, 6x3 block footprint.</summary>
        private static void WriteVersion(bool[][] m, int size, int version)
        {
            // Bit i goes to cell (i/3, i%3) of the 6x3 area and to its transpose; only the entries
            // for versions 7..10 are nonzero.
            int bits = VerInfo[version - 1];
            for (int i = 0; i < 18; i++)
            {
                bool bit = ((bits >> i) & 1) == 1;
                int a = i / 3, b = i % 3;
                m[size - 11 + b][a] = bit;
                m[a][size - 11 + b] = bit;
            }
        }

        /// <summary>Read the 15 format bits, strip the XOR, return the mask.</summary>
        internal static int ReadMask(bool[][] m, int version)
        {
            // Reads the top-left copy at the same positions WriteFormat uses; after the XOR, bits
            // 10..12 hold the mask.
            int bits = 0;
            for (int i = 0; i <= 5; i++) if (m[i][8]) bits |= 1 << i;
            if (m[7][8]) bits |= 1 << 6;
            if (m[8][8]) bits |= 1 << 7;
            if (m[8][7]) bits |= 1 << 8;
            for (int i = 9; i <= 14; i++) if (m[8][14 - i]) bits |= 1 << i;
            int clean = bits ^ 0x5412;
            return (clean >> 10) & 7;
        }

        /// <summary>Module map after function-pattern placement.</summary>
        internal static bool[][] BuildUsed(int version)
        {
            // Repeats Encode's function-pattern layout and reservations without data and returns
            // only the used map; the scratch module matrix is dropped.
            int size = 17 + version * 4;
            bool[][] m = new bool[size][];
            bool[][] used = new bool[size][];
            for (int i = 0; i < size; i++)
            {
                m[i] = new bool[size];
                used[i] = new bool[size];
            }
            PlaceFinder(m, used, 0, 0, size);
            PlaceFinder(m, used, size - 7, 0, size);
            PlaceFinder(m, used, 0, size - 7, size);
            for (int i = 8; i < size - 8; i++)
            {
                used[6][i] = true;
                used[i][6] = true;
            }
            int[] ap = AlignPos[version - 1];
            foreach (int ar in ap)
                foreach (int ac in ap)
                    if (!InFinderCorner(ar, ac, size)) PlaceAlign(m, used, ar, ac, size);
            used[size - 8][8] = true;
            ReserveFormat(used, size);
            if (version >= 7) ReserveVersion(used, size);
            return used;
        }

        /// <summary>Run-length, 2x2-block and dark-proportion penalty.</summary>
        private static int Penalty(bool[][] m, int size)
        {
            int pen = 0;
            // rows
            for (int r = 0; r < size; r++)
            {
                // Each run of five or more same-coloured modules adds its length minus 2, so a run
                // of 7 adds 5.
                int run = 1;
                for (int c = 1; c < size; c++)
                {
                    if (m[r][c] == m[r][c - 1]) run++;
                    else { if (run >= 5) pen += run - 2; run = 1; }
                }
                if (run >= 5) pen += run - 2;
            }
            // columns
            for (int c = 0; c < size; c++)
            {
                int run = 1;
                for (int r = 1; r < size; r++)
                {
                    if (m[r][c] == m[r - 1][c]) run++;
                    else { if (run >= 5) pen += run - 2; run = 1; }
                }
                if (run >= 5) pen += run - 2;
            }
            // 2x2 blocks
            for (int r = 0; r < size - 1; r++)
                for (int c = 0; c < size - 1; c++)
                    if (m[r][c] == m[r][c + 1] && m[r][c] == m[r + 1][c]
                        && m[r][c] == m[r + 1][c + 1])
                        pen += 3;
            // proportion of dark modules
            int dark = 0;
            for (int r = 0; r < size; r++)
                for (int c = 0; c < size; c++)
                    if (m[r][c]) dark++;
            // Each full 5 points the dark share (integer percent) lies away from 50 adds 10; for
            // example, 62% adds 20.
            int pct = dark * 100 / (size * size);
            pen += (Math.Abs(pct - 50) / 5) * 10;
            return pen;
        }

        /// <summary>
        /// Render text to a bitmap with a quiet zone of the given number
        /// of modules; null when the text does not fit.
        /// </summary>
        public static Bitmap Render(string text, char ecLevel, int module, int quiet)
        {
            bool[][] m = Encode(text, ecLevel);
            if (m == null) return null;
            int size = m.Length;
            // Example: version 1 with module 4 and quiet 4 gives (21 + 8) * 4 = 116 pixels per
            // side; the caller owns the returned Bitmap.
            int dim = (size + quiet * 2) * module;
            var bmp = new Bitmap(dim, dim);
            using (var g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);
                using (var black = new SolidBrush(Color.Black))
                    for (int r = 0; r < size; r++)
                        for (int c = 0; c < size; c++)
                            if (m[r][c])
                                g.FillRectangle(black,
                                    (c + quiet) * module, (r + quiet) * module,
                                    module, module);
            }
            return bmp;
        }
    }
}

/*
 * Managed MD5 that UpdateManager.CalculateMD5 falls back on when creating the platform MD5 fails
 * with a FIPS-policy error. ComputeHash feeds the whole array to a fresh Md5Core in one
 * TransformBlock call, then pads and finishes with TransformFinalBlock. Md5Core keeps the four
 * 32-bit chaining words, a 64-byte carry buffer and a running byte count. TransformBlock may run
 * any number of times before a single TransformFinalBlock. Reset must run before an instance is
 * reused, because finishing leaves the chaining words and count advanced.
 */
using System;

namespace T_prog
{
    public partial class UpdateManager
    {
        private static partial class Md5Fallback
        {
            /// <summary>
            /// A null array fails at data.Length here with NullReferenceException before
            /// TransformBlock's own check runs. An empty array is valid and hashes as a single
            /// padding-only block.
            /// </summary>
            public static byte[] ComputeHash(byte[] data)
            {
                var core = new Md5Core();
                core.TransformBlock(data, 0, data.Length);
                return core.TransformFinalBlock();
            }

            private sealed partial class Md5Core
            {
                /// <summary>
                /// Holds input that has not yet filled a 64-byte block; _bufferLen counts its valid
                /// bytes and stays below 64 between calls.
                /// </summary>
                private readonly byte[] _buffer = new byte[64];
                private int _bufferLen;
                /// <summary>
                /// Total bytes fed so far, used for the length field at finalization; multiplying
                /// by 8 later wraps modulo 2^64, which is what MD5's 64-bit length field records.
                /// </summary>
                private ulong _totalBytes;
                private uint _a, _b, _c, _d;

                public Md5Core()
                {
                    Reset();
                }

                /// <summary>
                /// Loads MD5's standard initial chaining words and clears the carry buffer and
                /// count, so the instance can hash a new message.
                /// </summary>
                public void Reset()
                {
                    _a = 0x67452301U;
                    _b = 0xefcdab89U;
                    _c = 0x98badcfeU;
                    _d = 0x10325476U;
                    _bufferLen = 0;
                    _totalBytes = 0UL;
                    Array.Clear(_buffer, 0, _buffer.Length);
                }

                /// <summary>
                /// Tops up a partly filled carry buffer first, then compresses whole 64-byte blocks
                /// straight from input, then stores any remainder. Example: with 10 bytes buffered
                /// and count 150, 54 bytes complete the buffer (one block), the loop takes 64 more,
                /// and the last 32 are buffered, leaving _bufferLen 32.
                /// </summary>
                public void TransformBlock(byte[] input, int offset, int count)
                {
                    if (input == null) throw new ArgumentException("input");
                    // Negative values or a range running past the end of input throw
                    // ArgumentException before any state changes.
                    if (offset < 0 || count < 0 || offset + count > input.Length) throw new ArgumentException("offset");
                    int cursor = offset;
                    int available = count;
                    // Counted up front, so the length covers every byte even while some are still
                    // waiting in the buffer.
                    _totalBytes += (ulong)available;
                    if (_bufferLen > 0)
                    {
                        int fill = Math.Min(64 - _bufferLen, available);
                        Buffer.BlockCopy(input, cursor, _buffer, _bufferLen, fill);
                        _bufferLen += fill;
                        cursor += fill;
                        available -= fill;
                        // If the buffer was topped up without filling, available is already 0, so
                        // the block loop below cannot process input ahead of buffered bytes.
                        if (_bufferLen == 64)
                        {
                            Process(_buffer, 0);
                            _bufferLen = 0;
                        }
                    }

                    // Whole blocks are read in place from input with no copy into _buffer.
                    while (available >= 64)
                    {
                        Process(input, cursor);
                        cursor += 64;
                        available -= 64;
                    }

                    if (available > 0)
                    {
                        Buffer.BlockCopy(input, cursor, _buffer, _bufferLen, available);
                        _bufferLen += available;
                    }
                }

                /// <summary>
                /// Applies MD5 padding: a 0x80 byte, zeros up to offset 56, then the message length
                /// in bits as 8 little-endian bytes. It returns the chaining words a, b, c, d as 16
                /// bytes, each word low byte first.
                /// </summary>
                public byte[] TransformFinalBlock()
                {
                    ulong bitLength = _totalBytes * 8UL;
                    // space is measured before the 0x80 byte goes in. Fewer than 9 free bytes
                    // means the marker and the 8-byte length cannot share this block. Example: 56
                    // buffered bytes leave space 8, so this block is zero-filled and compressed
                    // and a second block holds zeros and the length. 55 bytes leave space 9 and
                    // everything fits in one block.
                    int space = 64 - _bufferLen;
                    _buffer[_bufferLen++] = 0x80;
                    if ((uint)space < 9U)
                    {
                        // With 63 bytes buffered, the marker fills the block to 64 and there is
                        // nothing left to clear.
                        if (_bufferLen < 64)
                            Array.Clear(_buffer, _bufferLen, 64 - _bufferLen);
                        Process(_buffer, 0);
                        _bufferLen = 0;
                        space = 64;
                    }

                    // Zeros the gap between the marker and the length field; after a flush this
                    // clears bytes 0 to 55.
                    if (_bufferLen < 56)
                        Array.Clear(_buffer, _bufferLen, 56 - _bufferLen);
                    // Bit length low byte first. Example: 3 input bytes give 24, so byte 56 is
                    // 0x18 and bytes 57 to 63 are 0.
                    _buffer[56] = (byte)bitLength;
                    _buffer[57] = (byte)(bitLength >> 8);
                    _buffer[58] = (byte)(bitLength >> 16);
                    _buffer[59] = (byte)(bitLength >> 24);
                    _buffer[60] = (byte)(bitLength >> 32);
                    _buffer[61] = (byte)(bitLength >> 40);
                    _buffer[62] = (byte)(bitLength >> 48);
                    _buffer[63] = (byte)(bitLength >> 56);
                    Process(_buffer, 0);
                    _bufferLen = 0;
                    return new[]
                    {
                        (byte)_a, (byte)(_a >> 8), (byte)(_a >> 16), (byte)(_a >> 24),
                        (byte)_b, (byte)(_b >> 8), (byte)(_b >> 16), (byte)(_b >> 24),
                        (byte)_c, (byte)(_c >> 8), (byte)(_c >> 16), (byte)(_c >> 24),
                        (byte)_d, (byte)(_d >> 8), (byte)(_d >> 16), (byte)(_d >> 24)
                    };
                }

                /// <summary>
                /// Compresses one 64-byte block at offset. It loads the block as sixteen
                /// little-endian 32-bit words, runs four rounds of 16 steps on working copies, then
                /// adds the results into the chaining words.
                /// </summary>
                private void Process(byte[] block, int offset)
                {
                    var x = new uint[16];
                    for (int index = 0; index < 16; index++)
                        x[index] = (uint)block[offset + index * 4]
                                 | ((uint)block[offset + index * 4 + 1] << 8)
                                 | ((uint)block[offset + index * 4 + 2] << 16)
                                 | ((uint)block[offset + index * 4 + 3] << 24);
                    // The rounds work on copies, and the chaining words change only in the closing
                    // additions, which wrap modulo 2^32 under C#'s default unchecked arithmetic.
                    uint a = _a;
                    uint b = _b;
                    uint c = _c;
                    uint d = _d;

                    // Round 1 uses F, which takes c where b has a 1 bit and d elsewhere, written d
                    // ^ (b & (c ^ d)). Each lambda ignores its argument and reads the captured
                    // locals, which C# captures by reference, so it sees their values at that
                    // step. The roles rotate a, d, c, b, and each lambda names the variables in
                    // its step's order.
                    a = Step(a, b, c, d, x[0], 7U, 0xd76aa478U, _ => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[1], 12U, 0xe8c7b756U, _ => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[2], 17U, 0x242070dbU, _ => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[3], 22U, 0xc1bdceeeU, _ => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[4], 7U, 0xf57c0fafU, _ => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[5], 12U, 0x4787c62aU, _ => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[6], 17U, 0xa8304613U, _ => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[7], 22U, 0xfd469501U, _ => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[8], 7U, 0x698098d8U, _ => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[9], 12U, 0x8b44f7afU, _ => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[10], 17U, 0xffff5bb1U, _ => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[11], 22U, 0x895cd7beU, _ => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[12], 7U, 0x6b901122U, _ => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[13], 12U, 0xfd987193U, _ => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[14], 17U, 0xa679438eU, _ => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[15], 22U, 0x49b40821U, _ => (a ^ (c & (d ^ a))));

                    // Round 2 uses G, which takes the second variable where the fourth has a 1 bit
                    // and the third elsewhere. Message words are taken as (1 + 5i) mod 16: 1, 6,
                    // 11, 0 and so on.
                    a = Step(a, b, c, d, x[1], 5U, 0xf61e2562U, _ => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[6], 9U, 0xc040b340U, _ => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[11], 14U, 0x265e5a51U, _ => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[0], 20U, 0xe9b6c7aaU, _ => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[5], 5U, 0xd62f105dU, _ => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[10], 9U, 0x02441453U, _ => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[15], 14U, 0xd8a1e681U, _ => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[4], 20U, 0xe7d3fbc8U, _ => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[9], 5U, 0x21e1cde6U, _ => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[14], 9U, 0xc33707d6U, _ => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[3], 14U, 0xf4d50d87U, _ => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[8], 20U, 0x455a14edU, _ => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[13], 5U, 0xa9e3e905U, _ => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[2], 9U, 0xfcefa3f8U, _ => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[7], 14U, 0x676f02d9U, _ => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[12], 20U, 0x8d2a4c8aU, _ => (d ^ (a & (c ^ d))));

                    // Round 3 uses H, the XOR of the three other variables, with message words
                    // taken as (5 + 3i) mod 16: 5, 8, 11, 14 and so on.
                    a = Step(a, b, c, d, x[5], 4U, 0xfffa3942U, _ => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[8], 11U, 0x8771f681U, _ => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[11], 16U, 0x6d9d6122U, _ => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[14], 23U, 0xfde5380cU, _ => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[1], 4U, 0xa4beea44U, _ => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[4], 11U, 0x4bdecfa9U, _ => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[7], 16U, 0xf6bb4b60U, _ => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[10], 23U, 0xbebfbc70U, _ => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[13], 4U, 0x289b7ec6U, _ => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[0], 11U, 0xeaa127faU, _ => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[3], 16U, 0xd4ef3085U, _ => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[6], 23U, 0x04881d05U, _ => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[9], 4U, 0xd9d4d039U, _ => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[12], 11U, 0xe6db99e5U, _ => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[15], 16U, 0x1fa27cf8U, _ => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[2], 23U, 0xc4ac5665U, _ => (c ^ d ^ a));

                    // Round 4 uses I = c ^ (b | ~d) in step-relative terms, with message words
                    // taken as 7i mod 16: 0, 7, 14, 5 and so on.
                    a = Step(a, b, c, d, x[0], 6U, 0xf4292244U, _ => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[7], 10U, 0x432aff97U, _ => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[14], 15U, 0xab9423a7U, _ => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[5], 21U, 0xfc93a039U, _ => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[12], 6U, 0x655b59c3U, _ => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[3], 10U, 0x8f0ccc92U, _ => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[10], 15U, 0xffeff47dU, _ => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[1], 21U, 0x85845dd1U, _ => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[8], 6U, 0x6fa87e4fU, _ => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[15], 10U, 0xfe2ce6e0U, _ => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[6], 15U, 0xa3014314U, _ => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[13], 21U, 0x4e0811a1U, _ => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[4], 6U, 0xf7537e82U, _ => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[11], 10U, 0xbd3af235U, _ => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[2], 15U, 0x2ad7d2bbU, _ => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[9], 21U, 0xeb86d391U, _ => (d ^ (c | ~a)));

                    // Adding the block result to the chaining words chains this block into the
                    // next; TransformFinalBlock reads them as the digest.
                    _a += a;
                    _b += b;
                    _c += c;
                    _d += d;
                }

                /// <summary>
                /// MD5 的一步: b + ((a + F(b, c, d) + x + t) <<< s). 轮函数 F 是调用处的 lambda, 它按本步的 a/b/c/d 轮换读取工作变量.
                /// </summary>
                private static uint Step(uint a, uint b, uint c, uint d, uint x, uint s, uint t, Func<uint, uint> round)
                {
                    uint v = a + round(b) + x + t;
                    // Rotates left by s. The s values passed are all between 4 and 23, so both
                    // shift counts stay within 1 to 31.
                    return b + ((v << (int)s) | (v >> (32 - (int)s)));
                }
            }
        }
    }
}

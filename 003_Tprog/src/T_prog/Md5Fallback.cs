using System;

namespace T_prog
{
    public partial class UpdateManager
    {
        private static partial class Md5Fallback
        {
            public static byte[] ComputeHash(byte[] data)
            {
                var core = new Md5Core();
                core.TransformBlock(data, 0, data.Length);
                return core.TransformFinalBlock();
            }

            private sealed partial class Md5Core
            {
                private readonly byte[] _buffer = new byte[64];
                private int _bufferLen;
                private ulong _totalBytes;
                private uint _a, _b, _c, _d;

                public Md5Core()
                {
                    Reset();
                }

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

                public void TransformBlock(byte[] input, int offset, int count)
                {
                    if (input == null) throw new ArgumentException("input");
                    if (offset < 0 || count < 0 || offset + count > input.Length) throw new ArgumentException("offset");
                    int cursor = offset;
                    int available = count;
                    _totalBytes += (ulong)available;
                    if (_bufferLen > 0)
                    {
                        int fill = Math.Min(64 - _bufferLen, available);
                        Buffer.BlockCopy(input, cursor, _buffer, _bufferLen, fill);
                        _bufferLen += fill;
                        cursor += fill;
                        available -= fill;
                        if (_bufferLen == 64)
                        {
                            Process(_buffer, 0);
                            _bufferLen = 0;
                        }
                    }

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

                public byte[] TransformFinalBlock()
                {
                    ulong bitLength = _totalBytes * 8UL;
                    int space = 64 - _bufferLen;
                    _buffer[_bufferLen++] = 0x80;
                    if ((uint)space < 9U)
                    {
                        if (_bufferLen < 64)
                            Array.Clear(_buffer, _bufferLen, 64 - _bufferLen);
                        Process(_buffer, 0);
                        _bufferLen = 0;
                        space = 64;
                    }

                    if (_bufferLen < 56)
                        Array.Clear(_buffer, _bufferLen, 56 - _bufferLen);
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

                private void Process(byte[] block, int offset)
                {
                    var x = new uint[16];
                    for (int index = 0; index < 16; index++)
                        x[index] = (uint)block[offset + index * 4]
                                 | ((uint)block[offset + index * 4 + 1] << 8)
                                 | ((uint)block[offset + index * 4 + 2] << 16)
                                 | ((uint)block[offset + index * 4 + 3] << 24);
                    uint a = _a;
                    uint b = _b;
                    uint c = _c;
                    uint d = _d;

                    a = Step(a, b, c, d, x[0], 7U, 0xd76aa478U, P => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[1], 12U, 0xe8c7b756U, P => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[2], 17U, 0x242070dbU, P => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[3], 22U, 0xc1bdceeeU, P => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[4], 7U, 0xf57c0fafU, P => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[5], 12U, 0x4787c62aU, P => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[6], 17U, 0xa8304613U, P => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[7], 22U, 0xfd469501U, P => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[8], 7U, 0x698098d8U, P => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[9], 12U, 0x8b44f7afU, P => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[10], 17U, 0xffff5bb1U, P => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[11], 22U, 0x895cd7beU, P => (a ^ (c & (d ^ a))));
                    a = Step(a, b, c, d, x[12], 7U, 0x6b901122U, P => (d ^ (b & (c ^ d))));
                    d = Step(d, a, b, c, x[13], 12U, 0xfd987193U, P => (c ^ (a & (b ^ c))));
                    c = Step(c, d, a, b, x[14], 17U, 0xa679438eU, P => (b ^ (d & (a ^ b))));
                    b = Step(b, c, d, a, x[15], 22U, 0x49b40821U, P => (a ^ (c & (d ^ a))));

                    a = Step(a, b, c, d, x[1], 5U, 0xf61e2562U, P => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[6], 9U, 0xc040b340U, P => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[11], 14U, 0x265e5a51U, P => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[0], 20U, 0xe9b6c7aaU, P => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[5], 5U, 0xd62f105dU, P => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[10], 9U, 0x02441453U, P => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[15], 14U, 0xd8a1e681U, P => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[4], 20U, 0xe7d3fbc8U, P => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[9], 5U, 0x21e1cde6U, P => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[14], 9U, 0xc33707d6U, P => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[3], 14U, 0xf4d50d87U, P => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[8], 20U, 0x455a14edU, P => (d ^ (a & (c ^ d))));
                    a = Step(a, b, c, d, x[13], 5U, 0xa9e3e905U, P => (c ^ (d & (b ^ c))));
                    d = Step(d, a, b, c, x[2], 9U, 0xfcefa3f8U, P => (b ^ (c & (a ^ b))));
                    c = Step(c, d, a, b, x[7], 14U, 0x676f02d9U, P => (a ^ (b & (d ^ a))));
                    b = Step(b, c, d, a, x[12], 20U, 0x8d2a4c8aU, P => (d ^ (a & (c ^ d))));

                    a = Step(a, b, c, d, x[5], 4U, 0xfffa3942U, P => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[8], 11U, 0x8771f681U, P => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[11], 16U, 0x6d9d6122U, P => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[14], 23U, 0xfde5380cU, P => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[1], 4U, 0xa4beea44U, P => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[4], 11U, 0x4bdecfa9U, P => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[7], 16U, 0xf6bb4b60U, P => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[10], 23U, 0xbebfbc70U, P => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[13], 4U, 0x289b7ec6U, P => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[0], 11U, 0xeaa127faU, P => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[3], 16U, 0xd4ef3085U, P => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[6], 23U, 0x04881d05U, P => (c ^ d ^ a));
                    a = Step(a, b, c, d, x[9], 4U, 0xd9d4d039U, P => (b ^ c ^ d));
                    d = Step(d, a, b, c, x[12], 11U, 0xe6db99e5U, P => (a ^ b ^ c));
                    c = Step(c, d, a, b, x[15], 16U, 0x1fa27cf8U, P => (d ^ a ^ b));
                    b = Step(b, c, d, a, x[2], 23U, 0xc4ac5665U, P => (c ^ d ^ a));

                    a = Step(a, b, c, d, x[0], 6U, 0xf4292244U, P => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[7], 10U, 0x432aff97U, P => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[14], 15U, 0xab9423a7U, P => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[5], 21U, 0xfc93a039U, P => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[12], 6U, 0x655b59c3U, P => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[3], 10U, 0x8f0ccc92U, P => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[10], 15U, 0xffeff47dU, P => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[1], 21U, 0x85845dd1U, P => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[8], 6U, 0x6fa87e4fU, P => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[15], 10U, 0xfe2ce6e0U, P => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[6], 15U, 0xa3014314U, P => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[13], 21U, 0x4e0811a1U, P => (d ^ (c | ~a)));
                    a = Step(a, b, c, d, x[4], 6U, 0xf7537e82U, P => (c ^ (b | ~d)));
                    d = Step(d, a, b, c, x[11], 10U, 0xbd3af235U, P => (b ^ (a | ~c)));
                    c = Step(c, d, a, b, x[2], 15U, 0x2ad7d2bbU, P => (a ^ (d | ~b)));
                    b = Step(b, c, d, a, x[9], 21U, 0xeb86d391U, P => (d ^ (c | ~a)));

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
                    return b + ((v << (int)s) | (v >> (32 - (int)s)));
                }
            }
        }
    }
}

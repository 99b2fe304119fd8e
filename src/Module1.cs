/*
 * Implements SHA-1, MD5 and AES-128 (ECB and CBC) over raw pointers, plus hex-digit helpers and
 * kernel32 imports. Each hash is incremental: initialize the context, call Update any number of
 * times to buffer partial 64-byte blocks and compress full ones, then call Final to pad and
 * produce the digest, which SHA-1 copies out through Sha1GetHash. AES keeps its working block,
 * key, chaining block and round keys in static fields shared by all calls. Each AES entry point
 * aims aesState at the caller's output and transforms it in place, and CBC calls given a null key
 * or iv reuse what the previous call left.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Incremental MD5 state for Md5Init, Md5Update and Md5Final; Md5Final wipes all sizeof(MD5_CTX)
/// bytes, so the struct must be reinitialized before reuse.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct MD5_CTX {
    /// <summary>
    /// Bytes hashed so far, modulo 2^29 because Md5Update masks it, so that lo &lt;&lt; 3 in
    /// Md5Final still fits 32 bits as the low word of the bit count.
    /// </summary>
    public uint lo;
    /// <summary>
    /// Bits of the byte count from bit 29 up, which makes hi exactly the high 32 bits of the 64-bit
    /// bit count.
    /// </summary>
    public uint hi;
    /// <summary>
    /// Chaining words a to d, updated by Md5Body after each run of blocks and written out
    /// little-endian as the digest.
    /// </summary>
    public uint a;
    public uint b;
    public uint c;
    public uint d;
    /// <summary>
    /// Bytes of a block not yet full; lo &amp; 63 of them are valid between calls.
    /// </summary>
    public fixed byte buffer[64];
    /// <summary>
    /// Scratch for the current block as 16 little-endian words, rewritten by Md5Body for each
    /// block.
    /// </summary>
    public fixed uint block[16];
}

/// <summary>
/// Incremental SHA-1 state driven by Sha1Reset, Sha1Update, Sha1Final and Sha1GetHash in that
/// order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct CSHA1 {
    /// <summary>
    /// Five chaining words, added into by Sha1Transform once per 64-byte block.
    /// </summary>
    public fixed uint m_state[5];
    /// <summary>
    /// 64-bit count of bits hashed, m_count[0] the low word and m_count[1] the high word; bits 3 to
    /// 8 of m_count[0] give how many bytes of m_buffer are filled.
    /// </summary>
    public fixed uint m_count[2];
    public fixed byte m_buffer[64];
    public fixed byte m_digest[20];
}

internal static unsafe partial class Module1 {
    /// <summary>
    /// CloseHandle, DeviceIoControl and GetVolumeInformationA return a Win32 BOOL, zero on failure;
    /// with SetLastError the cause can then be read from Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int CloseHandle(void* handle);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int DeviceIoControl(void* device, uint ioControlCode, void* inBuffer, uint inBufferSize, void* outBuffer, uint outBufferSize, uint* bytesReturned, IntPtr overlapped);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int GetVolumeInformationA(sbyte* rootPathName, sbyte* volumeNameBuffer, uint volumeNameSize, uint* volumeSerialNumber, uint* maximumComponentLength, uint* fileSystemFlags, sbyte* fileSystemNameBuffer, uint fileSystemNameSize);

    /// <summary>
    /// Failure returns INVALID_HANDLE_VALUE, all bits set, not null, so the result must be compared
    /// against that value.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void* CreateFileA(sbyte* fileName, uint desiredAccess, uint shareMode, IntPtr securityAttributes, uint creationDisposition, uint flagsAndAttributes, void* templateFile);

    /// <summary>
    /// Both conversions return the number of bytes or characters written, or zero on failure; a
    /// source count of -1 includes the terminating null.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int WideCharToMultiByte(uint codePage, uint flags, char* wideCharStr, int wideCharCount, sbyte* multiByteStr, int multiByteCount, sbyte* defaultChar, int* usedDefaultChar);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern int MultiByteToWideChar(uint codePage, uint flags, sbyte* multiByteStr, int multiByteCount, char* wideCharStr, int wideCharCount);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern void Sleep(uint milliseconds);

    private static void CopyBytes(byte* dest, byte* src, uint count) {
        for (uint i = 0; i < count; i++) dest[i] = src[i];
    }

    /// <summary>
    /// Used to zero-pad partial AES blocks and the MD5 final block, and to wipe the MD5 context.
    /// </summary>
    private static void ZeroBytes(byte* dest, uint count) {
        for (uint i = 0; i < count; i++) dest[i] = 0;
    }

    // ---------- hex helpers ----------
    internal static int ToUpperChar(sbyte ch) {
        // Shifts only ASCII a to z down by 32, so 'f' (102) becomes 'F' (70); every other value is
        // returned unchanged.
        return ch >= 'a' && ch <= 'z' ? ch - 32 : ch;
    }

    /// <summary>
    /// Expects '0' to '9' or uppercase 'A' to 'F', for example 'C' gives 67 - 65 + 10 = 12;
    /// lowercase input must go through ToUpperChar first, since it would otherwise fall to the
    /// digit branch.
    /// </summary>
    internal static byte HexCharToByte(sbyte ch) {
        if (ch >= 'A' && ch <= 'F') {
            return (byte)(ch - 'A' + 10);
        }
        return (byte)(ch - '0');
    }

    /// <summary>
    /// Uses only the low four bits and emits lowercase, so 0x3C gives 12 and then 12 - 10 + 'a' =
    /// 'c'.
    /// </summary>
    internal static sbyte ToHexDigit(byte value) {
        value = (byte)(value & 15);
        return (sbyte)(value < 10 ? value + '0' : value - 10 + 'a');
    }

    // ---------- SHA-1 ----------
    internal static void Sha1Reset(CSHA1* sha) {
        // Loads the SHA-1 initial chaining values and clears the count; m_buffer needs no clearing
        // because a zero count marks none of it as filled.
        sha->m_state[0] = 0x67452301;
        sha->m_state[1] = 0xEFCDAB89;
        sha->m_state[2] = 0x98BADCFE;
        sha->m_state[3] = 0x10325476;
        sha->m_state[4] = 0xC3D2E1F0;
        sha->m_count[0] = 0;
        sha->m_count[1] = 0;
    }

    /// <summary>
    /// j is the number of bytes already waiting in m_buffer. When they and the new data reach 64
    /// bytes, the buffer is topped up and compressed, whole blocks are compressed straight from
    /// data, and the rest is copied to the buffer's start. For j = 60 and len = 10, 4 bytes
    /// complete the buffer, no whole block follows and 6 bytes are buffered.
    /// </summary>
    internal static void Sha1Update(CSHA1* sha, byte* data, uint len) {
        uint j = (sha->m_count[0] >> 3) & 63;
        // If adding len * 8 wraps the low word, the sum ends below the amount added, which signals
        // the carry into m_count[1]. For m_count[0] = 0xFFFFFFF8 and len = 2 the sum wraps to 8,
        // which is below 16.
        uint bits = sha->m_count[0] + (len << 3);
        sha->m_count[0] = bits;
        if (bits < (len << 3)) {
            sha->m_count[1]++;
        }
        // len * 8 can exceed 32 bits; its top three bits, len >> 29, go to the high word.
        sha->m_count[1] += len >> 29;
        uint i;
        if (j + len > 63) {
            i = 64 - j;
            CopyBytes(sha->m_buffer + j, data, i);
            Sha1Transform(sha, sha->m_state, sha->m_buffer);
            // Stops when fewer than 64 bytes remain after offset i, leaving them for the copy
            // below.
            for (; i + 63 < len; i += 64) {
                Sha1Transform(sha, sha->m_state, data + i);
            }
            j = 0;
        } else {
            i = 0;
        }
        // Also runs when nothing was compressed, appending the whole input at offset j; the copy
        // is empty when data ended on a block boundary.
        CopyBytes(sha->m_buffer + j, data + i, len - i);
    }

    /// <summary>
    /// Hashes one 64-byte block, read big-endian, into state[0..4]. CSHA1 has no workspace field,
    /// so the 80-word message schedule is local.
    /// </summary>
    private static void Sha1Transform(CSHA1* sha, uint* state, byte* buffer) {
        uint* w = stackalloc uint[80];
        for (int n = 0; n < 16; n++) {
            w[n] = (uint)buffer[n * 4] << 24 | (uint)buffer[n * 4 + 1] << 16 | (uint)buffer[n * 4 + 2] << 8 | buffer[n * 4 + 3];
        }
        // Words 16 to 79 are the XOR of words n-3, n-8, n-14 and n-16, rotated left by one bit.
        for (int n = 16; n < 80; n++) {
            uint t = w[n - 3] ^ w[n - 8] ^ w[n - 14] ^ w[n - 16];
            w[n] = (t << 1) | (t >> 31);
        }
        uint a = state[0], b = state[1], c = state[2], d = state[3], e = state[4];
        // Rounds 0 to 19 take c where b has a 1 bit and d elsewhere, 20 to 39 and 60 to 79 the
        // parity, 40 to 59 the majority of b, c and d; each quarter has its own constant k.
        for (int n = 0; n < 80; n++) {
            uint f, k;
            if (n < 20) {
                f = d ^ (b & (c ^ d));
                k = 0x5A827999;
            } else if (n < 40) {
                f = b ^ c ^ d;
                k = 0x6ED9EBA1;
            } else if (n < 60) {
                f = (b & c) | (d & (b | c));
                k = 0x8F1BBCDC;
            } else {
                f = b ^ c ^ d;
                k = 0xCA62C1D6;
            }
            // Each round rotates a left by 5 and adds f, e, k and the schedule word; the other
            // registers shift down, with b rotated left by 30 on its way into c.
            uint temp = ((a << 5) | (a >> 27)) + f + e + k + w[n];
            e = d;
            d = c;
            c = (b << 30) | (b >> 2);
            b = a;
            a = temp;
        }
        state[0] += a;
        state[1] += b;
        state[2] += c;
        state[3] += d;
        state[4] += e;
    }

    /// <summary>
    /// Pads with 0x80 and zeros up to byte 56 of a block, appends the bit count m_count[1]:m_count[0]
    /// big-endian and writes the 20 digest bytes of m_state, big-endian, into m_digest.
    /// </summary>
    internal static void Sha1Final(CSHA1* sha) {
        // The count is taken before padding, since Sha1Update adds to it.
        byte* count = stackalloc byte[8];
        // Bytes 0 to 3 are m_count[1] and 4 to 7 are m_count[0], each most significant byte first,
        // giving the 64-bit bit count in big-endian order.
        for (int n = 0; n < 8; n++) {
            count[n] = (byte)(sha->m_count[n < 4 ? 1 : 0] >> ((3 - (n & 3)) * 8));
        }
        byte pad = 0x80;
        Sha1Update(sha, &pad, 1);
        pad = 0;
        // Zeros go in one at a time until the block holds 56 bytes, leaving 8 for the count. For a
        // 3-byte message the 0x80 lands at offset 3 and 52 zeros fill offsets 4 to 55; if the 0x80
        // lands past offset 55, the loop runs on through a compressed block into the next.
        while (((sha->m_count[0] >> 3) & 63) != 56) {
            Sha1Update(sha, &pad, 1);
        }
        // These 8 bytes bring the fill to 64, so Sha1Update compresses the last block.
        Sha1Update(sha, count, 8);
        // n >> 2 picks the state word and (3 - n % 4) * 8 its byte, most significant first.
        for (int n = 0; n < 20; n++) {
            sha->m_digest[n] = (byte)(sha->m_state[n >> 2] >> ((3 - (n & 3)) * 8));
        }
    }

    /// <summary>
    /// Valid only after Sha1Final; dest must hold 20 bytes.
    /// </summary>
    internal static void Sha1GetHash(CSHA1* sha, byte* dest) {
        CopyBytes(dest, sha->m_digest, 20);
    }

    // ---------- MD5 ----------
    private static uint Md5F(uint x, uint y, uint z) { return z ^ (x & (y ^ z)); }
    /// <summary>
    /// Md5F above takes y where x has a 1 bit and z elsewhere; Md5G takes x where z has a 1 bit and
    /// y elsewhere; Md5H is the parity of all three.
    /// </summary>
    private static uint Md5G(uint x, uint y, uint z) { return y ^ (z & (x ^ y)); }
    private static uint Md5H(uint x, uint y, uint z) { return x ^ y ^ z; }
    private static uint Md5I(uint x, uint y, uint z) { return y ^ (x | ~z); }

    /// <summary>
    /// Adds the round function, message word and constant to a, rotates left by s and adds b.
    /// Callers pass s between 4 and 23, so both shift counts stay within 1 to 31.
    /// </summary>
    private static uint Md5Step(uint f, uint a, uint b, uint x, uint t, int s) {
        a += f + x + t;
        a = (a << s) | (a >> (32 - s));
        return a + b;
    }

    /// <summary>
    /// Compresses consecutive 64-byte blocks into a to d and returns a pointer just past the last
    /// one. size must be a nonzero multiple of 64: the do-while runs before testing and ends only
    /// when size reaches exactly zero, and its callers pass 64 or a size already rounded down with
    /// at least one block.
    /// </summary>
    internal static void* Md5Body(MD5_CTX* ctx, void* data, uint size) {
        byte* ptr = (byte*)data;
        uint a = ctx->a, b = ctx->b, c = ctx->c, d = ctx->d;
        uint* x = ctx->block;
        do {
            // The values each block starts from are kept to be added back after its four rounds.
            uint savedA = a, savedB = b, savedC = c, savedD = d;
            for (int n = 0; n < 16; n++) {
                x[n] = (uint)ptr[n * 4] | (uint)ptr[n * 4 + 1] << 8 | (uint)ptr[n * 4 + 2] << 16 | (uint)ptr[n * 4 + 3] << 24;
            }

            // Round one uses Md5F with message words 0 to 15 in order; each step updates one
            // register, taking turns a, d, c, b, which is why the arguments rotate from step to
            // step.
            a = Md5Step(Md5F(b, c, d), a, b, x[0], 0xd76aa478, 7);
            d = Md5Step(Md5F(a, b, c), d, a, x[1], 0xe8c7b756, 12);
            c = Md5Step(Md5F(d, a, b), c, d, x[2], 0x242070db, 17);
            b = Md5Step(Md5F(c, d, a), b, c, x[3], 0xc1bdceee, 22);
            a = Md5Step(Md5F(b, c, d), a, b, x[4], 0xf57c0faf, 7);
            d = Md5Step(Md5F(a, b, c), d, a, x[5], 0x4787c62a, 12);
            c = Md5Step(Md5F(d, a, b), c, d, x[6], 0xa8304613, 17);
            b = Md5Step(Md5F(c, d, a), b, c, x[7], 0xfd469501, 22);
            a = Md5Step(Md5F(b, c, d), a, b, x[8], 0x698098d8, 7);
            d = Md5Step(Md5F(a, b, c), d, a, x[9], 0x8b44f7af, 12);
            c = Md5Step(Md5F(d, a, b), c, d, x[10], 0xffff5bb1, 17);
            b = Md5Step(Md5F(c, d, a), b, c, x[11], 0x895cd7be, 22);
            a = Md5Step(Md5F(b, c, d), a, b, x[12], 0x6b901122, 7);
            d = Md5Step(Md5F(a, b, c), d, a, x[13], 0xfd987193, 12);
            c = Md5Step(Md5F(d, a, b), c, d, x[14], 0xa679438e, 17);
            b = Md5Step(Md5F(c, d, a), b, c, x[15], 0x49b40821, 22);

            // Round two uses Md5G and takes words 1, 6, 11, 0 and so on, adding 5 modulo 16 each
            // step.
            a = Md5Step(Md5G(b, c, d), a, b, x[1], 0xf61e2562, 5);
            d = Md5Step(Md5G(a, b, c), d, a, x[6], 0xc040b340, 9);
            c = Md5Step(Md5G(d, a, b), c, d, x[11], 0x265e5a51, 14);
            b = Md5Step(Md5G(c, d, a), b, c, x[0], 0xe9b6c7aa, 20);
            a = Md5Step(Md5G(b, c, d), a, b, x[5], 0xd62f105d, 5);
            d = Md5Step(Md5G(a, b, c), d, a, x[10], 0x02441453, 9);
            c = Md5Step(Md5G(d, a, b), c, d, x[15], 0xd8a1e681, 14);
            b = Md5Step(Md5G(c, d, a), b, c, x[4], 0xe7d3fbc8, 20);
            a = Md5Step(Md5G(b, c, d), a, b, x[9], 0x21e1cde6, 5);
            d = Md5Step(Md5G(a, b, c), d, a, x[14], 0xc33707d6, 9);
            c = Md5Step(Md5G(d, a, b), c, d, x[3], 0xf4d50d87, 14);
            b = Md5Step(Md5G(c, d, a), b, c, x[8], 0x455a14ed, 20);
            a = Md5Step(Md5G(b, c, d), a, b, x[13], 0xa9e3e905, 5);
            d = Md5Step(Md5G(a, b, c), d, a, x[2], 0xfcefa3f8, 9);
            c = Md5Step(Md5G(d, a, b), c, d, x[7], 0x676f02d9, 14);
            b = Md5Step(Md5G(c, d, a), b, c, x[12], 0x8d2a4c8a, 20);

            // Round three uses Md5H, starting at word 5 and adding 3 modulo 16.
            a = Md5Step(Md5H(b, c, d), a, b, x[5], 0xfffa3942, 4);
            d = Md5Step(Md5H(a, b, c), d, a, x[8], 0x8771f681, 11);
            c = Md5Step(Md5H(d, a, b), c, d, x[11], 0x6d9d6122, 16);
            b = Md5Step(Md5H(c, d, a), b, c, x[14], 0xfde5380c, 23);
            a = Md5Step(Md5H(b, c, d), a, b, x[1], 0xa4beea44, 4);
            d = Md5Step(Md5H(a, b, c), d, a, x[4], 0x4bdecfa9, 11);
            c = Md5Step(Md5H(d, a, b), c, d, x[7], 0xf6bb4b60, 16);
            b = Md5Step(Md5H(c, d, a), b, c, x[10], 0xbebfbc70, 23);
            a = Md5Step(Md5H(b, c, d), a, b, x[13], 0x289b7ec6, 4);
            d = Md5Step(Md5H(a, b, c), d, a, x[0], 0xeaa127fa, 11);
            c = Md5Step(Md5H(d, a, b), c, d, x[3], 0xd4ef3085, 16);
            b = Md5Step(Md5H(c, d, a), b, c, x[6], 0x04881d05, 23);
            a = Md5Step(Md5H(b, c, d), a, b, x[9], 0xd9d4d039, 4);
            d = Md5Step(Md5H(a, b, c), d, a, x[12], 0xe6db99e5, 11);
            c = Md5Step(Md5H(d, a, b), c, d, x[15], 0x1fa27cf8, 16);
            b = Md5Step(Md5H(c, d, a), b, c, x[2], 0xc4ac5665, 23);

            // Round four uses Md5I, starting at word 0 and adding 7 modulo 16.
            a = Md5Step(Md5I(b, c, d), a, b, x[0], 0xf4292244, 6);
            d = Md5Step(Md5I(a, b, c), d, a, x[7], 0x432aff97, 10);
            c = Md5Step(Md5I(d, a, b), c, d, x[14], 0xab9423a7, 15);
            b = Md5Step(Md5I(c, d, a), b, c, x[5], 0xfc93a039, 21);
            a = Md5Step(Md5I(b, c, d), a, b, x[12], 0x655b59c3, 6);
            d = Md5Step(Md5I(a, b, c), d, a, x[3], 0x8f0ccc92, 10);
            c = Md5Step(Md5I(d, a, b), c, d, x[10], 0xffeff47d, 15);
            b = Md5Step(Md5I(c, d, a), b, c, x[1], 0x85845dd1, 21);
            a = Md5Step(Md5I(b, c, d), a, b, x[8], 0x6fa87e4f, 6);
            d = Md5Step(Md5I(a, b, c), d, a, x[15], 0xfe2ce6e0, 10);
            c = Md5Step(Md5I(d, a, b), c, d, x[6], 0xa3014314, 15);
            b = Md5Step(Md5I(c, d, a), b, c, x[13], 0x4e0811a1, 21);
            a = Md5Step(Md5I(b, c, d), a, b, x[4], 0xf7537e82, 6);
            d = Md5Step(Md5I(a, b, c), d, a, x[11], 0xbd3af235, 10);
            c = Md5Step(Md5I(d, a, b), c, d, x[2], 0x2ad7d2bb, 15);
            b = Md5Step(Md5I(c, d, a), b, c, x[9], 0xeb86d391, 21);

            a += savedA;
            b += savedB;
            c += savedC;
            d += savedD;
            ptr += 64;
            size -= 64;
        } while (size != 0);
        // Chaining words are written back once, after all blocks of this call.
        ctx->a = a;
        ctx->b = b;
        ctx->c = c;
        ctx->d = d;
        return ptr;
    }

    internal static void Md5Init(MD5_CTX* ctx) {
        // The MD5 initial chaining values; buffer needs no clearing since lo = 0 marks it empty.
        ctx->a = 0x67452301;
        ctx->b = 0xefcdab89;
        ctx->c = 0x98badcfe;
        ctx->d = 0x10325476;
        ctx->lo = 0;
        ctx->hi = 0;
    }

    /// <summary>
    /// Tops up a partly filled block, compresses all whole blocks straight from data in one Md5Body
    /// call, and buffers the leftover. For 50 buffered bytes and size = 100, 14 bytes complete the
    /// buffer, the next 64 are compressed from data and the last 22 are buffered, matching the new
    /// lo &amp; 63 = 150 &amp; 63 = 22.
    /// </summary>
    internal static void Md5Update(MD5_CTX* ctx, void* data, uint size) {
        uint savedLo = ctx->lo;
        // When the masked sum comes out smaller than before, it crossed 2^29 and hi takes the
        // carry. For lo = 0x1FFFFFF0 and size = 0x20 the sum 0x20000010 masks to 0x10, so hi
        // becomes 1.
        ctx->lo = (savedLo + size) & 0x1fffffff;
        if (ctx->lo < savedLo) {
            ctx->hi++;
        }
        ctx->hi += size >> 29;
        uint used = savedLo & 0x3f;
        if (used != 0) {
            uint available = 64 - used;
            // Not enough to finish the block: it is buffered and nothing is compressed.
            if (size < available) {
                CopyBytes(ctx->buffer + used, (byte*)data, size);
                return;
            }
            CopyBytes(ctx->buffer + used, (byte*)data, available);
            data = (byte*)data + available;
            size -= available;
            Md5Body(ctx, ctx->buffer, 64);
        }
        if (size >= 64) {
            // size & 0xFFFFFFC0 rounds down to whole blocks; the returned pointer is where the
            // leftover starts.
            data = Md5Body(ctx, data, size & 0xffffffc0);
            size &= 0x3f;
        }
        // The leftover always goes to offset 0, since the buffer was either just compressed or
        // empty to begin with.
        CopyBytes(ctx->buffer, (byte*)data, size);
    }

    internal static void Md5Final(byte* result, MD5_CTX* ctx) {
        // A 0x80 byte follows the message, then zeros up to offset 56 and the 64-bit bit count
        // little-endian. When fewer than 8 bytes remain after the 0x80, this block is zero-filled
        // and compressed and the count goes into a fresh one: 56 buffered bytes leave 7 and need
        // the extra block, 55 leave exactly 8 and do not.
        uint used = ctx->lo & 0x3f;
        ctx->buffer[used++] = 0x80;
        uint available = 64 - used;
        if (available < 8) {
            ZeroBytes(ctx->buffer + used, available);
            Md5Body(ctx, ctx->buffer, 64);
            used = 0;
            available = 64;
        }
        ZeroBytes(ctx->buffer + used, available - 8);
        // Turns the byte count into bits; lo below 2^29 means the shift loses nothing, and hi
        // already holds bits 32 and up.
        ctx->lo <<= 3;
        ctx->buffer[56] = (byte)ctx->lo;
        ctx->buffer[57] = (byte)(ctx->lo >> 8);
        ctx->buffer[58] = (byte)(ctx->lo >> 16);
        ctx->buffer[59] = (byte)(ctx->lo >> 24);
        ctx->buffer[60] = (byte)ctx->hi;
        ctx->buffer[61] = (byte)(ctx->hi >> 8);
        ctx->buffer[62] = (byte)(ctx->hi >> 16);
        ctx->buffer[63] = (byte)(ctx->hi >> 24);
        Md5Body(ctx, ctx->buffer, 64);
        // The digest is a, b, c, d, each least significant byte first; result must hold 16 bytes.
        result[0] = (byte)ctx->a;
        result[1] = (byte)(ctx->a >> 8);
        result[2] = (byte)(ctx->a >> 16);
        result[3] = (byte)(ctx->a >> 24);
        result[4] = (byte)ctx->b;
        result[5] = (byte)(ctx->b >> 8);
        result[6] = (byte)(ctx->b >> 16);
        result[7] = (byte)(ctx->b >> 24);
        result[8] = (byte)ctx->c;
        result[9] = (byte)(ctx->c >> 8);
        result[10] = (byte)(ctx->c >> 16);
        result[11] = (byte)(ctx->c >> 24);
        result[12] = (byte)ctx->d;
        result[13] = (byte)(ctx->d >> 8);
        result[14] = (byte)(ctx->d >> 16);
        result[15] = (byte)(ctx->d >> 24);
        ZeroBytes((byte*)ctx, (uint)sizeof(MD5_CTX));
    }

    // ---------- AES ----------
    private static byte* aesState;
    /// <summary>
    /// aesState above points at the 16-byte block being transformed in place, always inside the
    /// caller's output; aesKey is the caller's 16-byte key, read only by KeyExpansion.
    /// </summary>
    private static byte* aesKey;
    /// <summary>
    /// Block XORed into the next plaintext block when encrypting or the next decrypted block when
    /// decrypting; after a CBC call it points into the caller's buffers, which must still be valid
    /// if a later call passes a null iv.
    /// </summary>
    private static byte* aesIv;

    /// <summary>
    /// The 11 round keys of the last KeyExpansion. Round key r is the 16 bytes at offset r * 16.
    /// </summary>
    private static readonly byte[] aesRoundKey = new byte[176];

    /// <summary>
    /// Substitution table indexed by a byte value, used by SubBytes and KeyExpansion.
    /// </summary>
    private static readonly byte[] aesSBox = {
        0x63, 0x7c, 0x77, 0x7b, 0xf2, 0x6b, 0x6f, 0xc5, 0x30, 0x01, 0x67, 0x2b, 0xfe, 0xd7, 0xab, 0x76,
        0xca, 0x82, 0xc9, 0x7d, 0xfa, 0x59, 0x47, 0xf0, 0xad, 0xd4, 0xa2, 0xaf, 0x9c, 0xa4, 0x72, 0xc0,
        0xb7, 0xfd, 0x93, 0x26, 0x36, 0x3f, 0xf7, 0xcc, 0x34, 0xa5, 0xe5, 0xf1, 0x71, 0xd8, 0x31, 0x15,
        0x04, 0xc7, 0x23, 0xc3, 0x18, 0x96, 0x05, 0x9a, 0x07, 0x12, 0x80, 0xe2, 0xeb, 0x27, 0xb2, 0x75,
        0x09, 0x83, 0x2c, 0x1a, 0x1b, 0x6e, 0x5a, 0xa0, 0x52, 0x3b, 0xd6, 0xb3, 0x29, 0xe3, 0x2f, 0x84,
        0x53, 0xd1, 0x00, 0xed, 0x20, 0xfc, 0xb1, 0x5b, 0x6a, 0xcb, 0xbe, 0x39, 0x4a, 0x4c, 0x58, 0xcf,
        0xd0, 0xef, 0xaa, 0xfb, 0x43, 0x4d, 0x33, 0x85, 0x45, 0xf9, 0x02, 0x7f, 0x50, 0x3c, 0x9f, 0xa8,
        0x51, 0xa3, 0x40, 0x8f, 0x92, 0x9d, 0x38, 0xf5, 0xbc, 0xb6, 0xda, 0x21, 0x10, 0xff, 0xf3, 0xd2,
        0xcd, 0x0c, 0x13, 0xec, 0x5f, 0x97, 0x44, 0x17, 0xc4, 0xa7, 0x7e, 0x3d, 0x64, 0x5d, 0x19, 0x73,
        0x60, 0x81, 0x4f, 0xdc, 0x22, 0x2a, 0x90, 0x88, 0x46, 0xee, 0xb8, 0x14, 0xde, 0x5e, 0x0b, 0xdb,
        0xe0, 0x32, 0x3a, 0x0a, 0x49, 0x06, 0x24, 0x5c, 0xc2, 0xd3, 0xac, 0x62, 0x91, 0x95, 0xe4, 0x79,
        0xe7, 0xc8, 0x37, 0x6d, 0x8d, 0xd5, 0x4e, 0xa9, 0x6c, 0x56, 0xf4, 0xea, 0x65, 0x7a, 0xae, 0x08,
        0xba, 0x78, 0x25, 0x2e, 0x1c, 0xa6, 0xb4, 0xc6, 0xe8, 0xdd, 0x74, 0x1f, 0x4b, 0xbd, 0x8b, 0x8a,
        0x70, 0x3e, 0xb5, 0x66, 0x48, 0x03, 0xf6, 0x0e, 0x61, 0x35, 0x57, 0xb9, 0x86, 0xc1, 0x1d, 0x9e,
        0xe1, 0xf8, 0x98, 0x11, 0x69, 0xd9, 0x8e, 0x94, 0x9b, 0x1e, 0x87, 0xe9, 0xce, 0x55, 0x28, 0xdf,
        0x8c, 0xa1, 0x89, 0x0d, 0xbf, 0xe6, 0x42, 0x68, 0x41, 0x99, 0x2d, 0x0f, 0xb0, 0x54, 0xbb, 0x16
    };

    /// <summary>
    /// Used by InvSubBytes to undo SubBytes during decryption.
    /// </summary>
    private static readonly byte[] aesSBoxInvert = {
        0x52, 0x09, 0x6a, 0xd5, 0x30, 0x36, 0xa5, 0x38, 0xbf, 0x40, 0xa3, 0x9e, 0x81, 0xf3, 0xd7, 0xfb,
        0x7c, 0xe3, 0x39, 0x82, 0x9b, 0x2f, 0xff, 0x87, 0x34, 0x8e, 0x43, 0x44, 0xc4, 0xde, 0xe9, 0xcb,
        0x54, 0x7b, 0x94, 0x32, 0xa6, 0xc2, 0x23, 0x3d, 0xee, 0x4c, 0x95, 0x0b, 0x42, 0xfa, 0xc3, 0x4e,
        0x08, 0x2e, 0xa1, 0x66, 0x28, 0xd9, 0x24, 0xb2, 0x76, 0x5b, 0xa2, 0x49, 0x6d, 0x8b, 0xd1, 0x25,
        0x72, 0xf8, 0xf6, 0x64, 0x86, 0x68, 0x98, 0x16, 0xd4, 0xa4, 0x5c, 0xcc, 0x5d, 0x65, 0xb6, 0x92,
        0x6c, 0x70, 0x48, 0x50, 0xfd, 0xed, 0xb9, 0xda, 0x5e, 0x15, 0x46, 0x57, 0xa7, 0x8d, 0x9d, 0x84,
        0x90, 0xd8, 0xab, 0x00, 0x8c, 0xbc, 0xd3, 0x0a, 0xf7, 0xe4, 0x58, 0x05, 0xb8, 0xb3, 0x45, 0x06,
        0xd0, 0x2c, 0x1e, 0x8f, 0xca, 0x3f, 0x0f, 0x02, 0xc1, 0xaf, 0xbd, 0x03, 0x01, 0x13, 0x8a, 0x6b,
        0x3a, 0x91, 0x11, 0x41, 0x4f, 0x67, 0xdc, 0xea, 0x97, 0xf2, 0xcf, 0xce, 0xf0, 0xb4, 0xe6, 0x73,
        0x96, 0xac, 0x74, 0x22, 0xe7, 0xad, 0x35, 0x85, 0xe2, 0xf9, 0x37, 0xe8, 0x1c, 0x75, 0xdf, 0x6e,
        0x47, 0xf1, 0x1a, 0x71, 0x1d, 0x29, 0xc5, 0x89, 0x6f, 0xb7, 0x62, 0x0e, 0xaa, 0x18, 0xbe, 0x1b,
        0xfc, 0x56, 0x3e, 0x4b, 0xc6, 0xd2, 0x79, 0x20, 0x9a, 0xdb, 0xc0, 0xfe, 0x78, 0xcd, 0x5a, 0xf4,
        0x1f, 0xdd, 0xa8, 0x33, 0x88, 0x07, 0xc7, 0x31, 0xb1, 0x12, 0x10, 0x59, 0x27, 0x80, 0xec, 0x5f,
        0x60, 0x51, 0x7f, 0xa9, 0x19, 0xb5, 0x4a, 0x0d, 0x2d, 0xe5, 0x7a, 0x9f, 0x93, 0xc9, 0x9c, 0xef,
        0xa0, 0xe0, 0x3b, 0x4d, 0xae, 0x2a, 0xf5, 0xb0, 0xc8, 0xeb, 0xbb, 0x3c, 0x83, 0x53, 0x99, 0x61,
        0x17, 0x2b, 0x04, 0x7e, 0xba, 0x77, 0xd6, 0x26, 0xe1, 0x69, 0x14, 0x63, 0x55, 0x21, 0x0c, 0x7d
    };

    private static byte GetSBoxValue(byte value) {
        return aesSBox[value];
    }

    private static byte GetSBoxInvert(byte value) {
        return aesSBoxInvert[value];
    }

    /// <summary>
    /// FIPS 197 section 5.2: each 4-byte word is the word before it XOR the word 16 bytes back; at
    /// the start of every round key the word before is first rotated, substituted and XORed with the
    /// round constant, which starts at 1 and doubles in GF(2^8).
    /// </summary>
    private static void KeyExpansion() {
        for (int i = 0; i < 16; i++) {
            aesRoundKey[i] = aesKey[i];
        }
        // rcon runs 1, 2, 4 up to 0x80, after which XTime reduces it to 0x1B and then 0x36, one
        // value for each of round keys 1 to 10.
        byte rcon = 1;
        byte* t = stackalloc byte[4];
        for (int i = 16; i < 176; i += 4) {
            for (int j = 0; j < 4; j++) {
                t[j] = aesRoundKey[i - 4 + j];
            }
            // At the start of each round key the previous word [t0 t1 t2 t3] becomes [S(t1)^rcon,
            // S(t2), S(t3), S(t0)]; first keeps t0, which is overwritten before it is needed.
            if (i % 16 == 0) {
                byte first = t[0];
                t[0] = (byte)(GetSBoxValue(t[1]) ^ rcon);
                t[1] = GetSBoxValue(t[2]);
                t[2] = GetSBoxValue(t[3]);
                t[3] = GetSBoxValue(first);
                rcon = XTime(rcon);
            }
            for (int j = 0; j < 4; j++) {
                aesRoundKey[i + j] = (byte)(aesRoundKey[i - 16 + j] ^ t[j]);
            }
        }
    }

    /// <summary>
    /// round picks one 16-byte slice of aesRoundKey, so round 10 uses bytes 160 to 175.
    /// </summary>
    private static void AddRoundKey(byte round) {
        for (int i = 0; i < 16; i++) {
            aesState[i] ^= aesRoundKey[round * 16 + i];
        }
    }

    private static void SubBytes() {
        for (int i = 0; i < 4; i++) {
            for (int j = 0; j < 4; j++) {
                aesState[j * 4 + i] = GetSBoxValue(aesState[j * 4 + i]);
            }
        }
    }

    /// <summary>
    /// The state is column-major, byte index = column * 4 + row, so row r is bytes r, r + 4, r + 8
    /// and r + 12. Row 1 rotates left by one, row 2 by two as two swaps, row 3 by three, done as a
    /// rotation right by one.
    /// </summary>
    private static void ShiftRows() {
        byte t = aesState[1];
        aesState[1] = aesState[5];
        aesState[5] = aesState[9];
        aesState[9] = aesState[13];
        aesState[13] = t;

        t = aesState[2];
        aesState[2] = aesState[10];
        aesState[10] = t;
        t = aesState[6];
        aesState[6] = aesState[14];
        aesState[14] = t;

        t = aesState[3];
        aesState[3] = aesState[15];
        aesState[15] = aesState[11];
        aesState[11] = aesState[7];
        aesState[7] = t;
    }

    /// <summary>
    /// Multiplies by 2 in GF(2^8): shift left and, if the top bit was set, XOR 0x1B to reduce. For
    /// 0x80 the shift gives 0x100, XOR 0x1B gives 0x11B, and the byte cast keeps 0x1B.
    /// </summary>
    private static byte XTime(byte x) {
        return (byte)((x << 1) ^ (((x >> 7) & 1) * 0x1b));
    }

    /// <summary>
    /// Sums x, 2x, 4x, 8x and 16x as picked by bits 0 to 4 of y, ignoring higher bits; for y = 0x0B
    /// the terms are x, 2x and 8x.
    /// </summary>
    private static byte Multiply(byte x, int y) {
        return (byte)(((y & 1) * x) ^ ((y >> 1 & 1) * XTime(x)) ^ ((y >> 2 & 1) * XTime(XTime(x))) ^ ((y >> 3 & 1) * XTime(XTime(XTime(x)))) ^ ((y >> 4 & 1) * XTime(XTime(XTime(XTime(x))))));
    }

    /// <summary>
    /// Each column becomes 2c0^3c1^c2^c3 and its rotations: col[0] ^= XTime(c0 ^ c1) ^ all yields
    /// c0 ^ 2c0 ^ 2c1 ^ c0 ^ c1 ^ c2 ^ c3 = 2c0 ^ 3c1 ^ c2 ^ c3. first keeps the original c0, which
    /// col[3] still needs after col[0] has changed.
    /// </summary>
    private static void MixColumns() {
        for (int i = 0; i < 4; i++) {
            byte* col = aesState + i * 4;
            byte first = col[0];
            byte all = (byte)(col[0] ^ col[1] ^ col[2] ^ col[3]);
            byte tm = XTime((byte)(col[0] ^ col[1]));
            col[0] ^= (byte)(tm ^ all);
            tm = XTime((byte)(col[1] ^ col[2]));
            col[1] ^= (byte)(tm ^ all);
            tm = XTime((byte)(col[2] ^ col[3]));
            col[2] ^= (byte)(tm ^ all);
            tm = XTime((byte)(col[3] ^ first));
            col[3] ^= (byte)(tm ^ all);
        }
    }

    /// <summary>
    /// All four outputs read the original column, so it is copied into a to d before any byte is
    /// overwritten; the coefficients 0x0E, 0x0B, 0x0D, 0x09 rotate by one per row.
    /// </summary>
    private static void InvMixColumns() {
        for (int i = 0; i < 4; i++) {
            byte* col = aesState + i * 4;
            byte a = col[0], b = col[1], c = col[2], d = col[3];
            col[0] = (byte)(Multiply(a, 0x0e) ^ Multiply(b, 0x0b) ^ Multiply(c, 0x0d) ^ Multiply(d, 0x09));
            col[1] = (byte)(Multiply(a, 0x09) ^ Multiply(b, 0x0e) ^ Multiply(c, 0x0b) ^ Multiply(d, 0x0d));
            col[2] = (byte)(Multiply(a, 0x0d) ^ Multiply(b, 0x09) ^ Multiply(c, 0x0e) ^ Multiply(d, 0x0b));
            col[3] = (byte)(Multiply(a, 0x0b) ^ Multiply(b, 0x0d) ^ Multiply(c, 0x09) ^ Multiply(d, 0x0e));
        }
    }

    private static void InvSubBytes() {
        for (int i = 0; i < 4; i++) {
            for (int j = 0; j < 4; j++) {
                aesState[j * 4 + i] = GetSBoxInvert(aesState[j * 4 + i]);
            }
        }
    }

    /// <summary>
    /// Reverses ShiftRows: row 1 rotates right by one, row 2 takes the same two swaps, row 3
    /// rotates left by one.
    /// </summary>
    private static void InvShiftRows() {
        byte t = aesState[13];
        aesState[13] = aesState[9];
        aesState[9] = aesState[5];
        aesState[5] = aesState[1];
        aesState[1] = t;

        t = aesState[2];
        aesState[2] = aesState[10];
        aesState[10] = t;
        t = aesState[6];
        aesState[6] = aesState[14];
        aesState[14] = t;

        t = aesState[3];
        aesState[3] = aesState[7];
        aesState[7] = aesState[11];
        aesState[11] = aesState[15];
        aesState[15] = t;
    }

    /// <summary>
    /// Ten rounds for a 128-bit key, round keys 0 through 10; the last round leaves out MixColumns.
    /// </summary>
    private static void Cipher() {
        AddRoundKey(0);
        for (byte round = 1; round < 10; round++) {
            SubBytes();
            ShiftRows();
            MixColumns();
            AddRoundKey(round);
        }
        SubBytes();
        ShiftRows();
        AddRoundKey(10);
    }

    /// <summary>
    /// Applies round keys 10 down to 0, each inverse step undoing its counterpart in Cipher;
    /// AddRoundKey comes before InvMixColumns in each middle round, mirroring MixColumns before
    /// AddRoundKey in Cipher.
    /// </summary>
    private static void InvCipher() {
        AddRoundKey(10);
        for (byte round = 9; round > 0; round--) {
            InvShiftRows();
            InvSubBytes();
            AddRoundKey(round);
            InvMixColumns();
        }
        InvShiftRows();
        InvSubBytes();
        AddRoundKey(0);
    }

    private static void BlockCopy(byte* output, byte* input) {
        for (int i = 0; i < 16; i++) {
            output[i] = input[i];
        }
    }

    /// <summary>
    /// Copies input to output and encrypts output in place, so input is unchanged unless both are
    /// the same buffer. The key is expanded on every call, and the round keys and aesKey stay set
    /// for a later CBC call with a null key.
    /// </summary>
    internal static void AES128_ECB_encrypt(byte* input, byte* key, byte* output) {
        BlockCopy(output, input);
        aesState = output;
        aesKey = key;
        KeyExpansion();
        Cipher();
    }

    /// <summary>
    /// Works like the encrypt call, expanding the key again and running the inverse rounds in place
    /// on output.
    /// </summary>
    internal static void AES128_ECB_decrypt(byte* input, byte* key, byte* output) {
        BlockCopy(output, input);
        aesState = output;
        aesKey = key;
        KeyExpansion();
        InvCipher();
    }

    private static void XorWithIv(byte* buf) {
        for (int i = 0; i < 16; i++) {
            buf[i] ^= aesIv[i];
        }
    }

    /// <summary>
    /// Same key and iv rules as decryption. XorWithIv writes into the caller's input, and aesIv is
    /// left pointing at the last whole ciphertext block in output. A partial last block is
    /// zero-padded, chained like the others and written as a whole block of output.
    /// </summary>
    internal static void AES128_CBC_encrypt_buffer(byte* output, byte* input, uint length, byte* key, byte* iv) {
        // remainders is the length of a trailing partial block. For length 40 the loop handles 32
        // bytes in two blocks and the last 8 are padded into a third, so output needs 48 bytes.
        byte remainders = (byte)(length % 16);
        BlockCopy(output, input);
        aesState = output;
        if (key != null) {
            aesKey = key;
            KeyExpansion();
        }
        if (iv != null) {
            aesIv = iv;
        }
        for (uint i = 0; i < length - remainders; i += 16) {
            // The chaining XOR comes before the copy, so output receives plaintext XOR previous
            // block and is then encrypted in place.
            XorWithIv(input);
            BlockCopy(output, input);
            aesState = output;
            Cipher();
            // The ciphertext block just written becomes the chaining value for the next block.
            aesIv = output;
            input += 16;
            output += 16;
        }
        if (remainders != 0) {
            CopyBytes(output, input, remainders);
            ZeroBytes(output + remainders, 16u - remainders);
            XorWithIv(output);
            aesState = output;
            Cipher();
        }
    }

    /// <summary>
    /// Copies each whole ciphertext block to output, decrypts it in place and XORs in the previous
    /// ciphertext block, or iv for the first. output must not overlap input, because aesIv points
    /// into input for the next block's XOR. A partial tail still writes a whole 16-byte block, so
    /// output needs length rounded up to 16.
    /// </summary>
    internal static void AES128_CBC_decrypt_buffer(byte* output, byte* input, uint length, byte* key, byte* iv) {
        byte remainders = (byte)(length % 16);
        BlockCopy(output, input);
        aesState = output;
        // A null key keeps aesKey and the round keys from the previous AES call, so no expansion
        // is repeated.
        if (key != null) {
            aesKey = key;
            KeyExpansion();
        }
        // A null iv keeps aesIv as the previous CBC call left it, continuing that chain.
        if (iv != null) {
            aesIv = iv;
        }
        for (uint i = 0; i < length - remainders; i += 16) {
            BlockCopy(output, input);
            aesState = output;
            InvCipher();
            XorWithIv(output);
            // Advanced only after the XOR, which still needs the previous block; the ciphertext is
            // taken from input, since output now holds plaintext.
            aesIv = input;
            input += 16;
            output += 16;
        }
        if (remainders != 0) {
            CopyBytes(output, input, remainders);
            ZeroBytes(output + remainders, 16u - remainders);
            aesState = output;
            InvCipher();
        }
    }
}

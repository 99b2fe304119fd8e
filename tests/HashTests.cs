/*
 * Checks Module1's MD5 and SHA-1 routines and its hex character helpers. The Md5 and Sha1 helpers
 * call the routines in the order they need: init or reset, updates, final, and for SHA-1 a
 * separate hash read. Both helpers feed the data as two updates, so every digest test also
 * exercises split input. Results are compared with published vectors and, for random data near
 * block edges, with the framework's MD5 and SHA1.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public unsafe class HashTests {
    // Feeds data in two pieces split at cut.
    private static byte[] Md5(byte[] data, int cut) {
        byte[] result = new byte[16];
        fixed (byte* d = data, r = result) {
            MD5_CTX ctx;
            Module1.Md5Init(&ctx);
            // With cut 0 the first update is empty, so the vector tests also show that a
            // zero-length update leaves the digest unchanged.
            Module1.Md5Update(&ctx, d, (uint)cut);
            Module1.Md5Update(&ctx, d + cut, (uint)(data.Length - cut));
            Module1.Md5Final(r, &ctx);
        }
        return result;
    }

    private static byte[] Sha1(byte[] data, int cut) {
        byte[] result = new byte[20];
        fixed (byte* d = data, r = result) {
            CSHA1 ctx;
            Module1.Sha1Reset(&ctx);
            Module1.Sha1Update(&ctx, d, (uint)cut);
            // cut must lie between 0 and data.Length so that both piece lengths are non-negative.
            Module1.Sha1Update(&ctx, d + cut, (uint)(data.Length - cut));
            Module1.Sha1Final(&ctx);
            Module1.Sha1GetHash(&ctx, r);
        }
        return result;
    }

    private static string Hex(byte[] bytes) {
        // Lower-cased because the expected digests in the theories are written in lower case.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    // Lengths around the 55/56/64-byte edges of padding and of the buffer, and over two blocks.
    private static readonly int[] EdgeLengths = { 55, 56, 57, 63, 64, 65, 129, 200 };

    [Fact]
    public void HexDigits() {
        Assert.Equal((sbyte)'c', Module1.ToHexDigit(0x3C));
        Assert.Equal((sbyte)'5', Module1.ToHexDigit(0xA5));
        Assert.Equal((sbyte)'a', Module1.ToHexDigit(0x0A));
        Assert.Equal(0, Module1.HexCharToByte((sbyte)'0'));
        Assert.Equal(9, Module1.HexCharToByte((sbyte)'9'));
        Assert.Equal(10, Module1.HexCharToByte((sbyte)'A'));
        Assert.Equal(15, Module1.HexCharToByte((sbyte)'F'));
        Assert.Equal('A', Module1.ToUpperChar((sbyte)'a'));
        Assert.Equal('Z', Module1.ToUpperChar((sbyte)'z'));
        Assert.Equal('Q', Module1.ToUpperChar((sbyte)'Q'));
        // '`' and '{' sit just outside 'a'..'z' and must come back unchanged.
        Assert.Equal('`', Module1.ToUpperChar((sbyte)'`'));
        Assert.Equal('{', Module1.ToUpperChar((sbyte)'{'));
    }

    [Theory]
    [InlineData("", "d41d8cd98f00b204e9800998ecf8427e")]
    [InlineData("a", "0cc175b9c0f1b6a831c399e269772661")]
    [InlineData("abc", "900150983cd24fb0d6963f7d28e17f72")]
    [InlineData("message digest", "f96b697d7cb7938d525a2f31aaf161d0")]
    [InlineData("abcdefghijklmnopqrstuvwxyz", "c3fcd3d76192e4007dfb496cca67e13b")]
    [InlineData("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", "d16d604df7ca152656fd5eb070dd5976")]
    [InlineData("12345678901234567890123456789012345678901234567890123456789012345678901234567890", "57edf4a22be3c955ac49da2e2107b67a")]
    public void Md5OfRfc1321Vectors(string text, string digest) {
        Assert.Equal(digest, Hex(Md5(Encoding.ASCII.GetBytes(text), 0)));
    }

    [Fact]
    public void Md5InPiecesAcrossBlockEdgesMatchesFramework() {
        foreach (int length in EdgeLengths) {
            // The bytes are fresh random data on each run, so a failing length and cut may not
            // repeat with the same input.
            byte[] data = RandomNumberGenerator.GetBytes(length);
            // The cuts split after one byte, mid-message, near the 64-byte edge and before the
            // last byte; for length 55, Math.Min gives 55 and leaves an empty second update, while
            // for 200 it gives 60.
            foreach (int cut in new[] { 1, length / 2, Math.Min(60, length), length - 1 }) {
                Assert.Equal(MD5.HashData(data), Md5(data, cut));
            }
        }
    }

    [Theory]
    [InlineData("abc", "a9993e364706816aba3e25717850c26c9cd0d89d")]
    [InlineData("abcdbcdecdefdefgefghfghighijhijkijkljklmklmnlmnomnopnopq", "84983e441c3bd26ebaae4aa1f95129e5e54670f1")]
    public void Sha1OfFips180Vectors(string text, string digest) {
        Assert.Equal(digest, Hex(Sha1(Encoding.ASCII.GetBytes(text), 0)));
    }

    [Fact]
    public void Sha1InPiecesAcrossBlockEdgesMatchesFramework() {
        // Same lengths and cuts as the MD5 test, checked against SHA1.HashData.
        foreach (int length in EdgeLengths) {
            byte[] data = RandomNumberGenerator.GetBytes(length);
            foreach (int cut in new[] { 1, length / 2, Math.Min(60, length), length - 1 }) {
                Assert.Equal(SHA1.HashData(data), Sha1(data, cut));
            }
        }
    }
}

/*
 * Runs command-line text through Module1's MD5, SHA-1 and AES-128 routines and prints each result.
 * Main pads the UTF-8 text into whole blocks and pins every buffer once. It then hashes the
 * unpadded text, round-trips the first block in ECB mode and the whole padded buffer in CBC mode,
 * and prints the hex digests and the recovered text. ReadHex, HexValue and ToHex convert between
 * hex and bytes through Module1's character helpers.
 */
using System;
using System.Text;

// Usage: dotnet run --project example -- TEXT KEY IV, with KEY and IV as 32 hex digits each.
internal static unsafe class Example {
    private static void Main(string[] args) {
        // With fewer than three arguments, the args lookups throw IndexOutOfRangeException.
        byte[] text = Encoding.UTF8.GetBytes(args[0]);
        byte[] key = ReadHex(args[1]);
        byte[] iv = ReadHex(args[2]);
        // Zero-padded to whole 16-byte blocks, at least one.
        byte[] plain = new byte[Math.Max(16, (text.Length + 15) / 16 * 16)];
        text.CopyTo(plain, 0);
        // AES128_CBC_encrypt_buffer XORs the iv into its input, so it gets a copy.
        byte[] cbcInput = (byte[])plain.Clone();
        byte[] md5 = new byte[16], sha1 = new byte[20], ecb = new byte[16], ecbBack = new byte[16];
        byte[] cbc = new byte[plain.Length], cbcBack = new byte[plain.Length];
        fixed (byte* t = text, k = key, v = iv, p = plain, m = md5, s = sha1, e = ecb, eb = ecbBack, ci = cbcInput, c = cbc, cb = cbcBack) {
            MD5_CTX md5Ctx;
            Module1.Md5Init(&md5Ctx);
            Module1.Md5Update(&md5Ctx, t, (uint)text.Length);
            Module1.Md5Final(m, &md5Ctx);
            CSHA1 sha1Ctx;
            Module1.Sha1Reset(&sha1Ctx);
            Module1.Sha1Update(&sha1Ctx, t, (uint)text.Length);
            Module1.Sha1Final(&sha1Ctx);
            Module1.Sha1GetHash(&sha1Ctx, s);
            // ECB here covers only the first 16 bytes of plain, so "ecb back" shows at most that
            // much of the text.
            Module1.AES128_ECB_encrypt(p, k, e);
            Module1.AES128_ECB_decrypt(e, k, eb);
            Module1.AES128_CBC_encrypt_buffer(c, ci, (uint)plain.Length, k, v);
            Module1.AES128_CBC_decrypt_buffer(cb, c, (uint)plain.Length, k, v);
        }
        Console.WriteLine("md5: " + ToHex(md5));
        Console.WriteLine("sha1: " + ToHex(sha1));
        Console.WriteLine("ecb: " + ToHex(ecb));
        // TrimEnd drops the zero padding, and also any trailing NUL characters the text itself
        // ended with.
        Console.WriteLine("ecb back: " + Encoding.UTF8.GetString(ecbBack).TrimEnd('\0'));
        Console.WriteLine("cbc: " + ToHex(cbc));
        Console.WriteLine("cbc back: " + Encoding.UTF8.GetString(cbcBack).TrimEnd('\0'));
    }

    private static byte[] ReadHex(string hex) {
        byte[] bytes = new byte[16];
        for (int i = 0; i < 16; i++) {
            // Reads exactly 32 characters as 16 high/low nibble pairs; extra characters are
            // ignored and fewer throw IndexOutOfRangeException.
            bytes[i] = (byte)(HexValue(hex[i * 2]) << 4 | HexValue(hex[i * 2 + 1]));
        }
        return bytes;
    }

    private static byte HexValue(char ch) {
        // Upper-casing first lets lower-case a-f decode the same as A-F.
        return Module1.HexCharToByte((sbyte)Module1.ToUpperChar((sbyte)ch));
    }

    private static string ToHex(byte[] bytes) {
        var hex = new StringBuilder();
        foreach (byte b in bytes) {
            // The high nibble goes first; the tests show ToHexDigit uses only the low four bits,
            // so 0x3C prints as '3' then 'c'.
            hex.Append((char)Module1.ToHexDigit((byte)(b >> 4))).Append((char)Module1.ToHexDigit(b));
        }
        return hex.ToString();
    }
}

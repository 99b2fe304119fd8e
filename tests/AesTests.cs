/*
 * Checks Module1's AES-128 routines against published test vectors and the framework's Aes class.
 * One test round-trips a single ECB block. The CBC tests run a 64-byte buffer in one call and in
 * two chained 32-byte calls, and a 20-byte partial buffer whose padding and write bounds are
 * checked with 0xAA sentinel bytes.
 */
using System;
using System.Security.Cryptography;
using Xunit;

public unsafe class AesTests {
    // NIST SP 800-38A F.2.1 and F.2.2.
    private static readonly byte[] CbcKey = Convert.FromHexString("2b7e151628aed2a6abf7158809cf4f3c");
    private static readonly byte[] CbcIv = Convert.FromHexString("000102030405060708090a0b0c0d0e0f");
    private static readonly byte[] CbcPlain = Convert.FromHexString(
        "6bc1bee22e409f96e93d7e117393172aae2d8a571e03ac9c9eb76fac45af8e51" +
        "30c81c46a35ce411e5fbc1191a0a52eff69f2445df4f9b17ad2b417be66c3710");
    private static readonly byte[] CbcCipher = Convert.FromHexString(
        "7649abac8119b246cee98e9b12e9197d5086cb9b507219ee95db113a917678b2" +
        "73bed6b8e3c1743b7116e69e222295163ff1caa1681fac09120eca307586e1a7");

    [Fact]
    public void EcbEncryptsAndDecryptsFips197Block() {
        byte[] key = Convert.FromHexString("000102030405060708090a0b0c0d0e0f");
        byte[] plain = Convert.FromHexString("00112233445566778899aabbccddeeff");
        byte[] cipher = new byte[16], back = new byte[16];
        fixed (byte* k = key, p = plain, c = cipher, b = back) {
            Module1.AES128_ECB_encrypt(p, k, c);
            Module1.AES128_ECB_decrypt(c, k, b);
        }
        Assert.Equal(Convert.FromHexString("69c4e0d86a7b0430d8cdb78070b4c55a"), cipher);
        Assert.Equal(plain, back);
    }

    [Fact]
    public void CbcEncryptsAndDecryptsSp80038aBuffer() {
        // Encryption XORs the iv into its input, so it gets a copy.
        byte[] input = (byte[])CbcPlain.Clone();
        byte[] cipher = new byte[64], back = new byte[64];
        fixed (byte* k = CbcKey, v = CbcIv, i = input, c = cipher, b = back) {
            Module1.AES128_CBC_encrypt_buffer(c, i, 64, k, v);
            Module1.AES128_CBC_decrypt_buffer(b, c, 64, k, v);
        }
        Assert.Equal(CbcCipher, cipher);
        Assert.Equal(CbcPlain, back);
    }

    [Fact]
    public void CbcWithNullKeyAndIvContinuesTheChain() {
        // Cloned as in the previous test, so CbcPlain stays intact for the final comparison.
        byte[] input = (byte[])CbcPlain.Clone();
        byte[] cipher = new byte[64], back = new byte[64];
        // The buffers stay fixed across both calls, since aesIv points into them.
        fixed (byte* k = CbcKey, v = CbcIv, i = input, c = cipher, b = back) {
            Module1.AES128_CBC_encrypt_buffer(c, i, 32, k, v);
            // Null key and iv make this call continue from the chain state left by the previous
            // call, so the two 32-byte halves together must equal the single 64-byte result.
            Module1.AES128_CBC_encrypt_buffer(c + 32, i + 32, 32, null, null);
            // Decryption restarts its own chain with the key and iv, and its second half likewise
            // continues with nulls.
            Module1.AES128_CBC_decrypt_buffer(b, c, 32, k, v);
            Module1.AES128_CBC_decrypt_buffer(b + 32, c + 32, 32, null, null);
        }
        Assert.Equal(CbcCipher, cipher);
        Assert.Equal(CbcPlain, back);
    }

    [Fact]
    public void CbcPartialBlockIsZeroPaddedChainedAndStaysInsideWholeBlocks() {
        // 20 bytes of 48-byte buffers: nothing past the 20 input bytes or the first two output blocks
        // may be written.
        byte[] input = new byte[48], cipher = new byte[48], back = new byte[48];
        Array.Copy(CbcPlain, input, 20);
        // Sentinels after the 20 real input bytes reveal any write into input past the given
        // length.
        Array.Fill(input, (byte)0xAA, 20, 28);
        // Output bytes 0..31 start as zero; bytes 32..47 get sentinels, because 20 bytes round up
        // to exactly two 16-byte blocks.
        Array.Fill(cipher, (byte)0xAA, 32, 16);
        Array.Fill(back, (byte)0xAA, 32, 16);
        fixed (byte* k = CbcKey, v = CbcIv, i = input, c = cipher, b = back) {
            Module1.AES128_CBC_encrypt_buffer(c, i, 20, k, v);
            Module1.AES128_CBC_decrypt_buffer(b, c, 20, k, v);
        }
        using Aes aes = Aes.Create();
        aes.Key = CbcKey;
        // PaddingMode.Zeros pads the 20 bytes to 32 with zeros, so a match shows the partial block
        // is zero-padded and chained from the first block.
        Assert.Equal(aes.EncryptCbc(CbcPlain[..20], CbcIv, PaddingMode.Zeros), cipher[..32]);
        // Only the first whole block is compared after decryption; what the second block holds
        // past the 20 bytes is not asserted.
        Assert.Equal(CbcPlain[..16], back[..16]);
        Assert.All(input[20..], x => Assert.Equal(0xAA, x));
        Assert.All(cipher[32..], x => Assert.Equal(0xAA, x));
        Assert.All(back[32..], x => Assert.Equal(0xAA, x));
    }
}

using System;
using System.Security.Cryptography;

internal sealed class XorSymmetricAlgorithm : SymmetricAlgorithm, ICryptoTransform, IDisposable
{
    public XorSymmetricAlgorithm()
    {
        LegalKeySizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        KeySize = 128;
        LegalBlockSizesValue = new KeySizes[] { new KeySizes(128, 128, 0) };
        BlockSize = 128;
    }

    /// <summary>
    /// Copies over the current 16-byte arrays: longer input throws, shorter keeps trailing old
    /// bytes; returns this instance.
    /// </summary>
    public override ICryptoTransform CreateEncryptor(byte[] rgbKey, byte[] rgbIV)
    {
        byte[] key = Key;
        rgbKey.CopyTo(key, 0);
        Key = key;
        byte[] iv = IV;
        rgbIV.CopyTo(iv, 0);
        IV = iv;
        return this;
    }

    /// <summary>
    /// Matches CreateEncryptor, since XOR with the same bytes undoes itself.
    /// </summary>
    public override ICryptoTransform CreateDecryptor(byte[] rgbKey, byte[] rgbIV)
    {
        byte[] key = Key;
        rgbKey.CopyTo(key, 0);
        Key = key;
        byte[] iv = IV;
        rgbIV.CopyTo(iv, 0);
        IV = iv;
        return this;
    }

    public override void GenerateIV()
    {
        byte[] iv = new byte[16];
        RandomNumberGenerator.Fill(iv);
        IV = iv;
    }

    public override void GenerateKey()
    {
        byte[] key = new byte[16];
        RandomNumberGenerator.Fill(key);
        Key = key;
    }

    public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
    {
        int keyLength = Key.Length;
        int ivLength = IV.Length;
        for (int i = 0; i < inputCount; i++)
        {
            // An IV byte picks the key byte, e.g. IV byte 20 with 16 key bytes uses Key[4]; i
            // restarts every call.
            int ivByte = IV[i % ivLength];
            outputBuffer[i + outputOffset] = (byte)(inputBuffer[i + inputOffset] ^ Key[ivByte % keyLength]);
        }

        return inputCount;
    }

    public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount)
    {
        byte[] output = new byte[inputCount];
        TransformBlock(inputBuffer, inputOffset, inputCount, output, 0);
        return output;
    }

    public bool CanReuseTransform => true;

    public bool CanTransformMultipleBlocks => true;

    public int InputBlockSize => 16;

    public int OutputBlockSize => 16;
}

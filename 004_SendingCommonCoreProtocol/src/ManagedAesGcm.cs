using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Sending.Common.Core.Protocol;

/// <summary>
/// AES-GCM for platforms where AesGcm.IsSupported is false. It mirrors AesGcm's calls and output
/// byte for byte, so a key wrapped on one side unwraps on the other.
/// </summary>
public sealed class ManagedAesGcm : IDisposable
{
    private readonly byte[] _key;
    private readonly int _tagSizeInBytes;

    public ManagedAesGcm(byte[] key, int tagSizeInBytes)
    {
        _key = (byte[])key.Clone();
        _tagSizeInBytes = tagSizeInBytes;
    }

    public void Encrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> plaintext, Span<byte> ciphertext, Span<byte> tag)
    {
        // GCM writes ciphertext followed by the tag; the two are split into the caller's spans.
        var output = new byte[plaintext.Length + _tagSizeInBytes];
        var cipher = CreateCipher(true, nonce);
        var written = cipher.ProcessBytes(plaintext, output);
        cipher.DoFinal(output.AsSpan(written));
        output.AsSpan(0, plaintext.Length).CopyTo(ciphertext);
        output.AsSpan(plaintext.Length).CopyTo(tag);
        CryptographicOperations.ZeroMemory(output);
    }

    public void Decrypt(ReadOnlySpan<byte> nonce, ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> tag, Span<byte> plaintext)
    {
        var input = new byte[ciphertext.Length + tag.Length];
        ciphertext.CopyTo(input);
        tag.CopyTo(input.AsSpan(ciphertext.Length));
        var output = new byte[ciphertext.Length];
        var cipher = CreateCipher(false, nonce);
        try
        {
            var written = cipher.ProcessBytes(input, output);
            cipher.DoFinal(output.AsSpan(written));
        }
        catch (InvalidCipherTextException ex)
        {
            // Same exception type as AesGcm, so callers handle a bad blob one way on every platform.
            throw new CryptographicException("The computed authentication tag did not match the input authentication tag.", ex);
        }
        output.CopyTo(plaintext);
        CryptographicOperations.ZeroMemory(output);
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(_key);

    private GcmBlockCipher CreateCipher(bool forEncryption, ReadOnlySpan<byte> nonce)
    {
        var cipher = new GcmBlockCipher(new AesEngine());
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(_key), _tagSizeInBytes * 8, nonce.ToArray()));
        return cipher;
    }
}

/*
 * Lets two peers agree on a per-channel voice key. Each side generates an ephemeral P-256 pair and
 * sends its 65-byte uncompressed public point. Each side then derives the same 32-byte wrapping
 * key through ECDH plus HKDF-SHA256. The channel key is sealed with AES-GCM into a fixed 60-byte
 * blob of nonce, tag and ciphertext. Wrap and unwrap need the same wrapping key, and
 * DeriveWrappingKeyFromSecret applies the identical HKDF to a secret the caller supplies.
 */
using System.Security.Cryptography;

namespace Sending.Common.Core.Protocol;

/// <summary>
/// Ephemeral ECDH (P-256) key agreement for voice channel keys.
/// </summary>
public static class E2EEKeyExchange
{
    private const int WrapNonceSize = 12;
    private const int WrapTagSize = 16;
    private const int ChannelKeySize = 32;
    /// <summary>
    /// Blob layout is nonce[12] | tag[16] | ciphertext[32], giving 12 + 16 + 32 = 60 bytes, since
    /// AES-GCM ciphertext is as long as its plaintext.
    /// </summary>
    public const int WrappedKeySize = WrapNonceSize + WrapTagSize + ChannelKeySize;

    /// <summary>
    /// Both sides must use these exact bytes as the HKDF info, or their derived wrapping keys
    /// differ and unwrapping fails.
    /// </summary>
    private static readonly byte[] HkdfInfo = "Sending-VoiceE2EE-KeyWrap-v1"u8.ToArray();

    /// <summary>
    /// WrapChannelKey only accepts a 32-byte key, so the key returned here must be that length.
    /// </summary>
    public static byte[] GenerateChannelKey() => VoiceEncryption.GenerateKey();

    /// <summary>
    /// Generates an ephemeral P-256 key pair. Returns the keypair and public key (65-byte uncompressed).
    /// </summary>
    public static (ECDiffieHellman KeyPair, byte[] PublicKey) GenerateEphemeralKeyPair()
    {
        // The returned key pair is disposable and owned by the caller, who must keep it until
        // DeriveWrappingKey has run.
        var keyPair = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);

        // Export as uncompressed point (0x04 || X[32] || Y[32])
        var parameters = keyPair.ExportParameters(false);
        // For P-256, X and Y are 32 bytes each, so the point is 1 + 32 + 32 = 65 bytes, the length
        // ImportAsEcdh checks for.
        var uncompressed = new byte[1 + parameters.Q.X!.Length + parameters.Q.Y!.Length];
        uncompressed[0] = 0x04;
        parameters.Q.X.CopyTo(uncompressed, 1);
        parameters.Q.Y.CopyTo(uncompressed, 1 + parameters.Q.X.Length);

        return (keyPair, uncompressed);
    }

    /// <summary>
    /// Derives a wrapping key from our keypair and the peer's ephemeral public key.
    /// </summary>
    public static byte[] DeriveWrappingKey(ECDiffieHellman myKeyPair, byte[] peerPublicKeyRaw)
    {
        // A peer key that is not 65 bytes starting with 0x04 throws ArgumentException before any
        // agreement is attempted.
        using var peerEcdh = ImportAsEcdh(peerPublicKeyRaw);
        // Both peers get the same secret bytes with their key roles swapped, so each derives the
        // same wrapping key.
        var shared = myKeyPair.DeriveRawSecretAgreement(peerEcdh.PublicKey);

        try
        {
            // HKDF: derive a 32-byte wrapping key from the shared secret
            return HKDF.DeriveKey(
                HashAlgorithmName.SHA256,
                shared,
                outputLength: ChannelKeySize,
                salt: null,
                info: HkdfInfo);
        }
        finally
        {
            // The secret is zeroed whether HKDF returns or throws.
            CryptographicOperations.ZeroMemory(shared);
        }
    }

    /// <summary>
    /// Uses the same HKDF parameters as DeriveWrappingKey, so the same secret yields the same key;
    /// sharedSecret stays with the caller and is not zeroed here.
    /// </summary>
    public static byte[] DeriveWrappingKeyFromSecret(byte[] sharedSecret)
    {
        return HKDF.DeriveKey(
            HashAlgorithmName.SHA256,
            sharedSecret,
            outputLength: ChannelKeySize,
            salt: null,
            info: HkdfInfo);
    }

    public static byte[] WrapChannelKey(byte[] wrappingKey, byte[] channelKey)
    {
        if (wrappingKey.Length != ChannelKeySize)
            throw new ArgumentException("Wrapping key must be 256 bits.", nameof(wrappingKey));
        if (channelKey.Length != ChannelKeySize)
            throw new ArgumentException("Channel key must be 256 bits.", nameof(channelKey));

        // Nonce, tag and ciphertext are views into one array, so Encrypt writes straight into the
        // returned blob.
        var blob = new byte[WrappedKeySize];
        var nonce = blob.AsSpan(0, WrapNonceSize);
        var tag = blob.AsSpan(WrapNonceSize, WrapTagSize);
        var ciphertext = blob.AsSpan(WrapNonceSize + WrapTagSize, ChannelKeySize);

        // A single channel key is wrapped once per recipient, so a random
        // 96-bit nonce is safe and keeps the persisted blob compact.
        RandomNumberGenerator.Fill(nonce);

        // Both branches pass the same key, tag size and arguments, so the blob layout does not
        // depend on which path runs.
        if (AesGcm.IsSupported)
        {
            using var gcmNet = new AesGcm(wrappingKey, WrapTagSize);
            gcmNet.Encrypt(nonce, channelKey, ciphertext, tag);
        }
        else
        {
            using var gcm = new ManagedAesGcm(wrappingKey, WrapTagSize);
            gcm.Encrypt(nonce, channelKey, ciphertext, tag);
        }

        return blob;
    }

    public static byte[] UnwrapChannelKey(byte[] wrappingKey, byte[] wrappedKey)
    {
        if (wrappingKey.Length != ChannelKeySize)
            throw new ArgumentException("Wrapping key must be 256 bits.", nameof(wrappingKey));
        // The length is checked before slicing, and the error type is the base of the one AesGcm
        // raises on a tag mismatch.
        if (wrappedKey.Length != WrappedKeySize)
            throw new CryptographicException("Wrapped key blob has invalid length.");

        var nonce = wrappedKey.AsSpan(0, WrapNonceSize);
        var tag = wrappedKey.AsSpan(WrapNonceSize, WrapTagSize);
        var ciphertext = wrappedKey.AsSpan(WrapNonceSize + WrapTagSize, ChannelKeySize);

        // If the tag check fails, Decrypt throws and this buffer is never returned.
        var channelKey = new byte[ChannelKeySize];

        if (AesGcm.IsSupported)
        {
            using var gcmNet = new AesGcm(wrappingKey, WrapTagSize);
            gcmNet.Decrypt(nonce, ciphertext, tag, channelKey);
        }
        else
        {
            using var gcm = new ManagedAesGcm(wrappingKey, WrapTagSize);
            gcm.Decrypt(nonce, ciphertext, tag, channelKey);
        }

        return channelKey;
    }

    private static ECDiffieHellman ImportAsEcdh(byte[] rawPublicKey)
    {
        // Only the uncompressed form is accepted; compressed points or any other length throw.
        if (rawPublicKey.Length != 65 || rawPublicKey[0] != 0x04)
            throw new ArgumentException("Expected a 65-byte uncompressed P-256 public key.", nameof(rawPublicKey));

        // Bytes 1–32 are X and bytes 33–64 are Y, and the caller disposes the returned object.
        return ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint
            {
                X = rawPublicKey.AsSpan(1, 32).ToArray(),
                Y = rawPublicKey.AsSpan(33, 32).ToArray()
            }
        });
    }
}

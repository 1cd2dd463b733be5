using System.Security.Cryptography;

namespace Sending.Common.Core.Protocol;

/// <summary>
/// Voice channel keys; E2EEKeyExchange hands out its fresh channel keys from here.
/// </summary>
public static class VoiceEncryption
{
    private const int KeySize = 32;

    /// <summary>
    /// A fresh random 256-bit key from the system's cryptographic generator.
    /// </summary>
    public static byte[] GenerateKey() => RandomNumberGenerator.GetBytes(KeySize);
}

/*
 * Checks the protocol layer: ephemeral key agreement and channel key wrapping, the managed AES-GCM
 * against the platform one, loose version parsing with major-version compatibility, and JSON round
 * trips of protocol messages. Crypto tests use fresh random keys, so they check agreement and
 * rejection rather than fixed outputs.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Sending.Common.Core.Models;
using Sending.Common.Core.Protocol;

namespace Sending.Tests;

public sealed class ProtocolTests
{
    [Fact]
    public void OfferAndAnswerAgreeOnWrappingKeyAndChannelKeyUnwraps()
    {
        var (offerer, offerKey) = E2EEKeyExchange.GenerateEphemeralKeyPair();
        var (answerer, answerKey) = E2EEKeyExchange.GenerateEphemeralKeyPair();
        using (offerer)
        using (answerer)
        {
            // Each side combines its own private key with the other's public key, and both must
            // reach the same wrapping key.
            var answerWrap = E2EEKeyExchange.DeriveWrappingKey(answerer, offerKey);
            var offerWrap = E2EEKeyExchange.DeriveWrappingKey(offerer, answerKey);
            Assert.Equal(offerWrap, answerWrap);

            var channelKey = E2EEKeyExchange.GenerateChannelKey();
            Assert.Equal(32, channelKey.Length);
            var blob = E2EEKeyExchange.WrapChannelKey(answerWrap, channelKey);
            Assert.Equal(E2EEKeyExchange.WrappedKeySize, blob.Length);
            Assert.Equal(channelKey, E2EEKeyExchange.UnwrapChannelKey(offerWrap, blob));

            // Flipping one bit of the wrapped blob must fail authentication rather than yield a
            // wrong key.
            blob[^1] ^= 1;
            Assert.ThrowsAny<CryptographicException>(() => E2EEKeyExchange.UnwrapChannelKey(offerWrap, blob));
            // A blob one byte short must also be rejected.
            Assert.ThrowsAny<CryptographicException>(() => E2EEKeyExchange.UnwrapChannelKey(offerWrap, blob[..^1]));
        }
    }

    [Fact]
    public void PeerKeyMustBeUncompressedP256Point()
    {
        var (me, peerKey) = E2EEKeyExchange.GenerateEphemeralKeyPair();
        using (me)
        {
            // An uncompressed P-256 point is 65 bytes: the 0x04 prefix, then 32-byte X and Y; 64
            // bytes is refused.
            Assert.Throws<ArgumentException>(() => E2EEKeyExchange.DeriveWrappingKey(me, peerKey[..64]));
            // 0x02 is the compressed-point prefix, which is refused even at full length.
            peerKey[0] = 0x02;
            Assert.Throws<ArgumentException>(() => E2EEKeyExchange.DeriveWrappingKey(me, peerKey));
        }
    }

    [Fact]
    public void ManagedAesGcmMatchesAesGcmAndRejectsWrongTag()
    {
        var key = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plaintext = RandomNumberGenerator.GetBytes(32);
        var expectedCipher = new byte[32];
        var expectedTag = new byte[16];
        // The platform AesGcm with a 32-byte key, 12-byte nonce and 16-byte tag gives the
        // reference output.
        using (var native = new AesGcm(key, 16))
            native.Encrypt(nonce, plaintext, expectedCipher, expectedTag);

        using var managed = new ManagedAesGcm(key, 16);
        var cipher = new byte[32];
        var tag = new byte[16];
        managed.Encrypt(nonce, plaintext, cipher, tag);
        Assert.Equal(expectedCipher, cipher);
        Assert.Equal(expectedTag, tag);

        var decrypted = new byte[32];
        managed.Decrypt(nonce, cipher, tag, decrypted);
        Assert.Equal(plaintext, decrypted);
        tag[0] ^= 1;
        // A changed tag must raise a CryptographicException, as AesGcm does.
        Assert.ThrowsAny<CryptographicException>(() => managed.Decrypt(nonce, cipher, tag, decrypted));
    }

    [Fact]
    public void VersionsParseLooselyAndCompareByMajor()
    {
        // A leading v is accepted and a missing patch becomes 0.
        Assert.Equal("1.2.0", AppVersion.Parse("v1.2").ToString());
        var beta = AppVersion.Parse("1.2.3-beta.1");
        Assert.True(beta.IsPrerelease);
        Assert.Equal("beta.1", beta.Prerelease);
        Assert.Null(AppVersion.TryParse(""));
        Assert.Null(AppVersion.TryParse("not.a.version"));
        // An empty component makes Parse throw, where TryParse returns null for bad input.
        Assert.Throws<FormatException>(() => AppVersion.Parse("1..2"));

        // Only the major number decides compatibility: 1.9.0 accepts 1.0.0-beta, and 2.0.0 rejects
        // 1.9.9.
        Assert.True(AppVersion.Parse("1.9.0").IsCompatibleWith(AppVersion.Parse("1.0.0-beta")));
        Assert.False(AppVersion.Parse("2.0.0").IsCompatibleWith(AppVersion.Parse("1.9.9")));
    }

    [Fact]
    public void ProtocolVersionComesFromCoreAssembly()
    {
        var assembly = typeof(SendingConstants).Assembly;
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion;
        Assert.Equal(AppVersion.Parse(informational), SendingConstants.Version);
        // A default ServerStateDto carries a ProtocolVersion that must be compatible with the
        // assembly's own version.
        var sent = AppVersion.Parse(new ServerStateDto().ProtocolVersion);
        Assert.True(sent.IsCompatibleWith(SendingConstants.Version));
    }

    [Fact]
    public void ProtocolMessagesSurviveJsonRoundTrip()
    {
        var channel = new Channel { Id = Guid.NewGuid(), Name = "Lobby" };
        var user = new User { Id = Guid.NewGuid(), Name = "Ada" };
        var state = new ServerStateDto
        {
            ServerName = "Home",
            Channels = [channel],
            OnlineUsers = [user],
            OfflineUsers = [new User { Id = Guid.NewGuid(), Name = "Bob" }],
            VoiceChannelUsers = { [channel.Id] = [user] },
            UserId = user.Id
        };

        // A round trip through System.Text.Json must keep nested lists and the Guid-keyed
        // dictionary.
        var back = JsonSerializer.Deserialize<ServerStateDto>(JsonSerializer.Serialize(state))!;
        Assert.Equal("Home", back.ServerName);
        Assert.Equal(state.ProtocolVersion, back.ProtocolVersion);
        Assert.Equal((channel.Id, "Lobby"), (back.Channels[0].Id, back.Channels[0].Name));
        Assert.Equal("Bob", back.OfflineUsers[0].Name);
        Assert.Equal(user.Id, Assert.Single(back.VoiceChannelUsers[channel.Id]).Id);

        var answer = new VoiceKeyAnswer
        {
            SenderId = Guid.NewGuid(),
            ChannelId = channel.Id,
            EphemeralPublicKey = E2EEKeyExchange.GenerateEphemeralKeyPair().PublicKey,
            WrappedChannelKey = new byte[E2EEKeyExchange.WrappedKeySize]
        };
        var answerBack = JsonSerializer.Deserialize<VoiceKeyAnswer>(JsonSerializer.Serialize(answer))!;
        // The message kind must survive serialization so a receiver can tell an answer apart.
        Assert.Equal("answer", answerBack.MessageType);
        Assert.Equal(answer.SenderId, answerBack.SenderId);
        Assert.Equal(answer.EphemeralPublicKey, answerBack.EphemeralPublicKey);
        Assert.Equal(answer.WrappedChannelKey, answerBack.WrappedChannelKey);
    }
}

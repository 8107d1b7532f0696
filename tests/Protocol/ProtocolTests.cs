/*
 * Checks the handshake's version gate. A Hello carrying this build's mod version, protocol
 * version, protocol hash and build fingerprint is serialized and parsed back, as the host would
 * receive it. IsCompatible must accept it, and must refuse it when only the hash or only the
 * protocol version is changed.
 */
using Google.Protobuf;
using LanriZo.Net;
using LanriZo.Protocol;
using Xunit;

namespace Tests.Protocol;

public class ProtocolTests
{
    // A joining peer's Hello as the host reads it: built by the peer, sent as bytes, parsed back.
    private static Hello HelloOnWire(uint protocolVersion, string protocolHash)
    {
        var hello = new Hello
        {
            MultiplayerModVersion = MultiplayerModCompatibility.ModVersion,
            MultiplayerProtocolVersion = protocolVersion,
            MultiplayerProtocolHash = protocolHash,
            MultiplayerBuildFingerprint = MultiplayerModCompatibility.BuildFingerprint,
        };
        // The round trip through bytes makes the check see the fields as they survive protobuf
        // serialization.
        return Hello.Parser.ParseFrom(hello.ToByteArray());
    }

    /// <summary>
    /// Uses the same four fields the Hello carries, read back from the parsed message.
    /// </summary>
    private static bool HostAccepts(Hello hello) => MultiplayerModCompatibility.IsCompatible(
        hello.MultiplayerModVersion, hello.MultiplayerProtocolVersion, hello.MultiplayerProtocolHash, hello.MultiplayerBuildFingerprint);

    [Fact]
    public void HelloOfIdenticalPeerIsAccepted()
    {
        // The hash is SHA-256 over all 31 schema descriptors; computing it loads every holder.
        Assert.Matches("^[0-9a-f]{64}$", MultiplayerModCompatibility.ProtocolHash);
        Assert.True(HostAccepts(HelloOnWire(MultiplayerModCompatibility.ProtocolVersion, MultiplayerModCompatibility.ProtocolHash)));
    }

    [Fact]
    public void HelloWithAnotherProtocolHashIsRefused()
    {
        string hash = MultiplayerModCompatibility.ProtocolHash;
        // Swaps the first hex digit for a different digit, so the hash differs in exactly one
        // character and still matches the 64-hex-digit form.
        string other = (hash[0] == '0' ? "1" : "0") + hash.Substring(1);
        Assert.False(HostAccepts(HelloOnWire(MultiplayerModCompatibility.ProtocolVersion, other)));
    }

    [Fact]
    public void HelloWithAnotherProtocolVersionIsRefused()
    {
        Assert.False(HostAccepts(HelloOnWire(MultiplayerModCompatibility.ProtocolVersion + 1, MultiplayerModCompatibility.ProtocolHash)));
    }
}

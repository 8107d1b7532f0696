/*
 * Builds the identity that peers compare before they connect: a fixed mod version, a protocol
 * version number, a SHA-256 hash over the serialized protobuf schema files, and a fingerprint of
 * the compiled assembly. The hash and the fingerprint are computed once, in static initializers,
 * and exposed as lowercase hex. IsCompatible demands that all four values match. Describe shortens
 * a peer's values for display. Changing a schema in the descriptor list, or either version
 * constant, changes the protocol hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Google.Protobuf.Reflection;
using LanriZo.Protocol;
using LanriZo.Protocol.Ambient;
using LanriZo.Protocol.Action;
using LanriZo.Protocol.Authority;
using LanriZo.Protocol.Circuit;
using LanriZo.Protocol.Creature;
using LanriZo.Protocol.Effects;
using LanriZo.Protocol.Entities;
using LanriZo.Protocol.Explosion;
using LanriZo.Protocol.Melee;
using LanriZo.Protocol.Transfer;
using LanriZo.Protocol.Telemetry;
using LanriZo.Protocol.Mount;
using LanriZo.Protocol.Piston;
using LanriZo.Protocol.Position;
using LanriZo.Protocol.Remotesound;
using LanriZo.Protocol.Respawn;
using LanriZo.Protocol.SelfDamage;
using LanriZo.Protocol.Terrain;
using LanriZo.Protocol.Vitals;
using LanriZo.Protocol.Voice;
using LanriZo.Protocol.WorldControl;
using LanriZo.Protocol.WorldInfo;

namespace LanriZo.Net;

/// <summary>
/// 服务器与客户端共用的功能兼容闸门。
/// </summary>
public static class MultiplayerModCompatibility
{
    /// <summary>
    /// Both version constants are folded into the protocol hash, so changing either one also
    /// changes ProtocolHash.
    /// </summary>
    public const string ModVersion = "2.3.0";
    public const uint ProtocolVersion = 1u;

    /// <summary>
    /// The order of this array does not matter, because ComputeProtocolHash sorts it by file name.
    /// A schema that is not listed here has no effect on the hash.
    /// </summary>
    private static readonly FileDescriptor[] s_descriptors =
    {
        AmbientReflection.Descriptor,
        ActionReflection.Descriptor,
        AuthorityReflection.Descriptor,
        BlockuseReflection.Descriptor,
        ChatReflection.Descriptor,
        CircuitReflection.Descriptor,
        CreatureReflection.Descriptor,
        EditableReflection.Descriptor,
        EffectsReflection.Descriptor,
        EntitiesReflection.Descriptor,
        ExplosionReflection.Descriptor,
        FurnitureReflection.Descriptor,
        MeleeReflection.Descriptor,
        MountReflection.Descriptor,
        PistonReflection.Descriptor,
        PlayerprofileReflection.Descriptor,
        PositionReflection.Descriptor,
        ProtocolReflection.Descriptor,
        RemotesoundReflection.Descriptor,
        RespawnReflection.Descriptor,
        SelfdamageReflection.Descriptor,
        SignReflection.Descriptor,
        SkinReflection.Descriptor,
        StatsReflection.Descriptor,
        TerrainReflection.Descriptor,
        TelemetryReflection.Descriptor,
        TransferReflection.Descriptor,
        VitalsReflection.Descriptor,
        VoiceReflection.Descriptor,
        WorldcontrolReflection.Descriptor,
        WorldinfoReflection.Descriptor,
    };

    /// <summary>
    /// The bytes hashed are a length-prefixed header string, then each descriptor's name and its
    /// length-prefixed serialized bytes. The prefixes keep field boundaries unambiguous, so
    /// "ab"+"c" and "a"+"bc" hash differently.
    /// </summary>
    static string ComputeProtocolHash()
    {
        List<FileDescriptor> sorted = new(s_descriptors);
        // The ordinal comparison makes the order independent of the culture and of the array's
        // declared order.
        sorted.Sort((left, right) => StringComparer.Ordinal.Compare(left.Name, right.Name));
        using MemoryStream ms = new();
        WriteString(ms, "LanriZo-Wire|" + ModVersion + "|" + ProtocolVersion);
        foreach (FileDescriptor descriptor in sorted)
        {
            WriteString(ms, descriptor.Name);
            byte[] data = descriptor.SerializedData.ToByteArray();
            WriteInt32(ms, data.Length);
            ms.Write(data, 0, data.Length);
        }
        // The 32-byte digest becomes 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(ms.ToArray())).ToLowerInvariant();
    }

    /// <summary>
    /// A null string is written the same way as an empty one, as a zero length prefix and no bytes.
    /// </summary>
    static void WriteString(Stream stream, string value)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(value ?? string.Empty);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Writes the value little-endian on any platform. For example, 300 (0x12C) becomes the bytes
    /// 2C 01 00 00.
    /// </summary>
    static void WriteInt32(Stream stream, int value)
    {
        stream.WriteByte((byte)value);
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 24));
    }

    /// <summary>
    /// Static fields are initialized in textual order. s_descriptors must stay above this line, or
    /// the hash would run while the array is still null.
    /// </summary>
    static readonly string s_protocolHash = ComputeProtocolHash();
    /// <summary>
    /// The module version id is a Guid stamped into the assembly at compile time, so two peers
    /// match only when they run the same compiled assembly.
    /// </summary>
    static readonly string s_buildFingerprint = Convert.ToHexString(
            SHA256.HashData(typeof(MultiplayerModCompatibility).Assembly.ManifestModule.ModuleVersionId.ToByteArray()))
        .ToLowerInvariant();
    
    public static string ProtocolHash => s_protocolHash;

    public static string BuildFingerprint => s_buildFingerprint;

    /// <summary>
    /// The mod version is compared case-sensitively and the two hashes case-insensitively. A null
    /// argument never matches, because the local values are never null.
    /// </summary>
    public static bool IsCompatible(string modVersion, uint protocolVersion, string protocolHash,
        string buildFingerprint)
    {
        return string.Equals(modVersion, ModVersion, StringComparison.Ordinal)
               && protocolVersion == ProtocolVersion
               && string.Equals(protocolHash, ProtocolHash, StringComparison.OrdinalIgnoreCase)
               && string.Equals(buildFingerprint, BuildFingerprint, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The hash and the build fingerprint are cut to their first 12 characters, and a blank value
    /// shows as "missing".
    /// </summary>
    public static string Describe(string modVersion, uint protocolVersion, string protocolHash, string buildFingerprint)
    {
        return "mod " + Normalize(modVersion) + ", protocol v" + protocolVersion + "/" +
               Abbreviate(protocolHash) + ", build " + Abbreviate(buildFingerprint);
    }

    static string Normalize(string value) => string.IsNullOrWhiteSpace(value) ? "missing" : value.Trim();

    static string Abbreviate(string value)
    {
        string normalized = Normalize(value);
        // Values of 12 characters or fewer are returned whole after trimming.
        return normalized.Length <= 12 ? normalized : normalized.Substring(0, 12);
    }
}

/*
 * Builds string keys for player sessions: a hashed key from an identity, a fallback key from a
 * client id, and a shortened identity for display.
 */
using System;

namespace LanriZo.Terrain;

public static class PlayerSessionKeys
{
    public const string HostKey = "host";

    public const string UserKeyPrefix = "u";

    public const string DegradedKeyPrefix = "c";

    public const int ShortIdentityLength = 8;

    /// <summary>
    /// Trims the identity and returns empty for blank input; otherwise it hashes it with 64-bit
    /// FNV-1a and prefixes "u" to 16 lowercase hex digits. Each UTF-16 char is XORed in whole, not
    /// byte by byte.
    /// </summary>
    public static string StableKeyOf(string identity)
    {
        string trimmed = (identity ?? string.Empty).Trim();
        if (trimmed.Length == 0) return string.Empty;
        const ulong OffsetBasis = 14695981039346656037UL;
        const ulong FnvPrime = 1099511628211UL;
        ulong hash = OffsetBasis;
        for (int i = 0; i < trimmed.Length; i++)
        {
            hash ^= trimmed[i];
            hash *= FnvPrime;
        }
        return UserKeyPrefix + hash.ToString("x16", System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string DegradedKeyOf(int clientId)
    {
        return DegradedKeyPrefix + clientId.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public static string ShortIdentity(string identity)
    {
        string trimmed = (identity ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "(empty)";
        // Eight characters or fewer come back unchanged; longer ones keep eight plus "...".
        return trimmed.Length > ShortIdentityLength ? trimmed.Substring(0, ShortIdentityLength) + "..." : trimmed;
    }
}

/*
 * Creates, shortens and checks session ids; NewSessionId fills 16 bytes from the cryptographic
 * random generator and writes them as 32 lowercase hex characters, exactly the form IsWellFormed
 * accepts.
 */
using System;
using System.Security.Cryptography;

namespace LanriZo.Terrain;

public static class SessionIdentity
{
    public const int RandomBytes = 16;

    public const int HexLength = RandomBytes * 2;

    public const int ShortLength = 8;

    public static string NewSessionId()
    {
        Span<byte> random = stackalloc byte[RandomBytes];
        RandomNumberGenerator.Fill(random);
        return Convert.ToHexString(random).ToLowerInvariant();
    }

    public static string Short(string sessionId)
    {
        string trimmed = (sessionId ?? string.Empty).Trim();
        if (trimmed.Length == 0) return "(none)";
        // Same truncation as PlayerSessionKeys.ShortIdentity, but blank input reads "(none)".
        return trimmed.Length > ShortLength ? trimmed.Substring(0, ShortLength) + "..." : trimmed;
    }

    /// <summary>
    /// Trims first, then requires exactly 32 characters of 0-9 or a-f; uppercase hex is rejected.
    /// </summary>
    public static bool IsWellFormed(string sessionId)
    {
        string trimmed = (sessionId ?? string.Empty).Trim();
        if (trimmed.Length != HexLength) return false;
        for (int i = 0; i < trimmed.Length; i++)
        {
            char c = trimmed[i];
            bool digit = c >= '0' && c <= '9';
            bool lowerHex = c >= 'a' && c <= 'f';
            if (!digit && !lowerHex) return false;
        }
        return true;
    }
}

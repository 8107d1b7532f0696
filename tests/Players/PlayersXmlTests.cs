/*
 * Tests the per-world players file. A record that is put and saved must be read back by a fresh
 * loader with its fields, skin bytes, stats and record hash. A skin whose bytes do not match its
 * stored SHA-256 must come back empty, and a file that fails to load must be left byte-for-byte
 * untouched by later saves. Each test instance gets its own temporary world directory, created in
 * the constructor and deleted with all its contents in Dispose.
 */
using System;
using System.IO;
using Engine;
using Game;
using LanriZo.Players;
using Xunit;

namespace Tests.Players;

public sealed class PlayersXmlTests : IDisposable
{
    /// <summary>
    /// A dashless GUID in the name gives each test instance a directory of its own.
    /// </summary>
    private readonly string m_world = Path.Combine(Path.GetTempPath(), "players-test-" + Guid.NewGuid().ToString("N"));

    public PlayersXmlTests() => Directory.CreateDirectory(m_world);

    public void Dispose() => Directory.Delete(m_world, true);

    /// <summary>
    /// Fills every field the round-trip test checks with non-default values. The skin hash is
    /// computed from the same bytes, so the pair is consistent.
    /// </summary>
    private static NetworkPlayerRecord Record()
    {
        byte[] skin = { 1, 2, 3, 4, 5 };
        var record = new NetworkPlayerRecord
        {
            Name = "Alice",
            PlayerClass = PlayerClass.Female,
            SkinName = "alice.scskin",
            SkinAsset = skin,
            SkinSha256 = SkinAssetPolicy.Sha256(skin),
            Position = new Vector3(10.5f, 64f, -3.25f),
            SlotValues = new[] { 0, 7, 0 },
            SlotCounts = new[] { 0, 12, 0 },
            Health = 0.5f,
            Stats = new PlayerStatsSnapshot(),
            Achievements = new AchievementLedger(),
        };
        record.Stats.Values["BlocksDug"] = "42";
        record.Stats.DeathRecords.Add("fell");
        return record;
    }

    private LanriZoPlayersXml Load()
    {
        // Each call builds a new instance, so a reload reads from the file on disk rather than
        // from the saving instance's memory.
        var xml = new LanriZoPlayersXml("test", null);
        xml.EnsureLoaded(m_world, isHost: true);
        return xml;
    }

    [Fact]
    public void PlayersFileIsWrittenAndReadBack()
    {
        LanriZoPlayersXml xml = Load();
        Assert.True(xml.Put("alice-id", Record()));
        Assert.True(xml.SaveIfDirty());
        Assert.True(File.Exists(Path.Combine(m_world, LanriZoPlayersXml.FileName)));

        LanriZoPlayersXml reloaded = Load();
        Assert.True(reloaded.TryGet("alice-id", out NetworkPlayerRecord back));
        Assert.Equal("Alice", back.Name);
        Assert.Equal(PlayerClass.Female, back.PlayerClass);
        Assert.Equal(new Vector3(10.5f, 64f, -3.25f), back.Position);
        Assert.Equal(new[] { 0, 7, 0 }, back.SlotValues);
        Assert.Equal(new[] { 0, 12, 0 }, back.SlotCounts);
        Assert.Equal(0.5f, back.Health);
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, back.SkinAsset);
        Assert.Equal("42", back.Stats.Values["BlocksDug"]);
        Assert.Equal(new[] { "fell" }, back.Stats.DeathRecords);
        // The hash the saving instance reports for the record must equal the RecordHash carried by
        // the reloaded copy.
        Assert.True(xml.TryGetRecordHash("alice-id", out ulong savedHash));
        Assert.Equal(savedHash, back.RecordHash);
    }

    [Fact]
    public void SkinAssetNotMatchingItsHashIsDroppedOnLoad()
    {
        NetworkPlayerRecord record = Record();
        // Storing the hash of other bytes makes the skin bytes no longer match their hash.
        record.SkinSha256 = SkinAssetPolicy.Sha256(new byte[] { 9 });
        LanriZoPlayersXml xml = Load();
        xml.Put("alice-id", record);
        xml.SaveIfDirty();

        Assert.True(Load().TryGet("alice-id", out NetworkPlayerRecord back));
        Assert.Empty(back.SkinAsset);
        // Only the bytes are dropped; the mismatching hash survives as it was written.
        Assert.Equal(record.SkinSha256, back.SkinSha256);
    }

    [Fact]
    public void CorruptFileIsNeverOverwritten()
    {
        string path = Path.Combine(m_world, LanriZoPlayersXml.FileName);
        // Truncated XML that cannot be parsed.
        File.WriteAllText(path, "<LanriZoPlayers><Player Identity=");

        LanriZoPlayersXml xml = Load();
        Assert.True(xml.LoadFailed);
        xml.Put("alice-id", Record());
        // With LoadFailed set, SaveIfDirty returns false even after a Put, and the file keeps its
        // exact original text.
        Assert.False(xml.SaveIfDirty());
        Assert.Equal("<LanriZoPlayers><Player Identity=", File.ReadAllText(path));
    }
}

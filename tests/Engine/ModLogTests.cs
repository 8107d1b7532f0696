/*
 * Points Storage at a temporary data folder and writes files in both the current and the legacy
 * log layouts. It then checks that configuring and flushing ModLog deletes expired logs and trims
 * the legacy ones, and that lines logged before a mode switch still reach today's file.
 */
using System.Globalization;
using Engine;
using LanriZo.Engine;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class ModLogTests : IDisposable
{
    private readonly string m_data = Path.Combine(Path.GetTempPath(), "modlog-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The previous data directory is kept, so Dispose can put it back.
    /// </summary>
    private readonly string m_oldData = Storage.DataDirectory;

    public ModLogTests()
    {
        Storage.DataDirectory = m_data;
        Directory.CreateDirectory(Path.Combine(m_data, "Logs", "Client"));
    }

    public void Dispose()
    {
        // Dispose turns logging off before restoring the directory and deleting the folder.
        ModLog.Configure(false, false);
        Storage.DataDirectory = m_oldData;
        Directory.Delete(m_data, true);
    }

    /// <summary>
    /// Day gives the local date daysAgo days back, formatted as yyyyMMdd with the invariant
    /// culture.
    /// </summary>
    private static string Day(int daysAgo) => DateTime.Now.Date.AddDays(-daysAgo).ToString("yyyyMMdd", CultureInfo.InvariantCulture);

    [Fact]
    public void FlushDeletesLogsPastRetentionAndKeepsCurrentPartFiles()
    {
        string dir = Path.Combine(m_data, "Logs", "Client");
        // Yesterday's main log is within retention and must survive.
        var keep = new List<string> { "LanriZo-" + Day(1) + "-Client.log" };
        // Part files of the current layout: "Client" has the length of a legacy time stamp.
        for (int day = 0; day < 4; day++)
            for (int part = 2; part <= 4; part++)
                keep.Add("LanriZo-" + Day(day) + "-Client-" + part + ".log");
        // Twelve files of the old layout (date-time-n): the two oldest by name go.
        var legacy = new List<string>();
        // These names run from 120000 to 120011 on one day. Sorted by name, the first two are the
        // oldest and are expected to go.
        for (int i = 0; i < 12; i++) legacy.Add("LanriZo-" + Day(2) + "-1200" + i.ToString("00") + "-1.log");
        // A log eight days old is expected to be deleted.
        string expired = "LanriZo-" + Day(8) + "-Client.log";
        foreach (string name in keep.Concat(legacy).Append(expired)) File.WriteAllText(Path.Combine(dir, name), "x");

        ModLog.Configure(false, true);
        ModLog.SetRole("Client");
        ModLog.Info("retention test");
        // FlushAll both writes the logged line and applies the retention rules checked below.
        ModLog.FlushAll();

        Assert.False(File.Exists(Path.Combine(dir, expired)));
        Assert.All(keep, name => Assert.True(File.Exists(Path.Combine(dir, name)), name));
        // The surviving legacy files must be exactly the last ten, in order.
        Assert.Equal(legacy.Skip(2), legacy.Where(name => File.Exists(Path.Combine(dir, name))));
        Assert.Contains("retention test", File.ReadAllText(Path.Combine(dir, "LanriZo-" + Day(0) + "-Client.log")));
    }

    /// <summary>A mode switch (the terrain module's on hosting, or the host's choice on a client) keeps the lines logged before it.</summary>
    [Fact]
    public void SwitchingTheMode_WritesTheLinesLoggedBefore()
    {
        ModLog.Configure(false, true);
        ModLog.SetRole("Client");
        ModLog.Info("before the switch");
        // Configuring again with a different first flag must not lose the line already logged.
        ModLog.Configure(true, true);
        ModLog.FlushAll();

        Assert.Contains("before the switch", File.ReadAllText(Path.Combine(m_data, "Logs", "Client", "LanriZo-" + Day(0) + "-Client.log")));
    }
}

/*
 * Tests SignSyncEngine from both sides. In the first, a switch and a sign electric element sit
 * side by side, the sign has stored text, and CaptureTriggers must report one trigger with that
 * text and colour when the switch voltage rises, and nothing before or after. In the second, a
 * SignSyncModule on a non-hosting FakeNet must ask the host for sign data without uploading the
 * local sign the world already holds.
 */
using Engine;
using Game;
using LanriZo.Engine;
using LanriZo.Modules;
using LanriZo.Protocol;
using SuAPI;
using Tests.Modules;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public sealed class SignSyncEngineTests : IDisposable
{
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void ASignWhoseInputRisesFiresOnceWithItsText()
    {
        var electricity = new SubsystemElectricity();
        var signs = new SubsystemSignBlockBehavior();
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), electricity, signs);
        // The switch is at (1, 64, 1) and the sign element at (2, 64, 1), the same cell whose text
        // is set below.
        var lever = new SwitchElectricElement(electricity, new CellFace(1, 64, 1, 0));
        electricity.AddElectricElement(lever);
        electricity.AddElectricElement(new SignElectricElement(electricity, new CellFace(2, 64, 1, 0)));
        signs.SetSignData(new Point3(2, 64, 1), new[] { "Hello", "from", "alice", "" }, new[] { new Color(255, 0, 0), Color.Black, Color.Black, Color.Black }, "");
        var fields = new ModParentField();
        // The same ModParentField instance goes to the spawner and the engine and is used below to
        // change the switch voltage.
        var engine = new SignSyncEngine(new NetworkAvatarSpawner(fields, new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test"), fields, new EngineTestWorld.Diagnostics());
        engine.Pump();
        var triggers = new List<SignSyncEngine.TriggerData>();

        // With the switch voltage unchanged, nothing has risen yet, so no trigger is captured.
        Assert.Equal(0, engine.CaptureTriggers(triggers));
        // Writes m_voltage of the switch directly, as declared on SwitchElectricElement, to
        // simulate the input rising to 1.
        fields.ModifyParentField(lever, "m_voltage", 1f, typeof(SwitchElectricElement));
        Assert.Equal(1, engine.CaptureTriggers(triggers));
        Assert.Equal(new[] { "Hello", "from", "alice", "" }, triggers[0].Lines);
        // Colours are compared by PackedValue, so the trigger carries packed colours, with red as
        // the first line's colour.
        Assert.Equal(new Color(255, 0, 0).PackedValue, triggers[0].Colors[0]);
        // The voltage stays at 1, so a second capture finds no new rise: each rise fires once.
        Assert.Equal(0, engine.CaptureTriggers(triggers));
    }

    [Fact]
    public void AJoiningClientDoesNotUploadItsOwnSignsBeforeTheHostSnapshotArrives()
    {
        var signs = new SubsystemSignBlockBehavior();
        EngineTestWorld.Open(new SubsystemGameInfo(), new SubsystemTerrain(), signs);
        // The client's world already has a sign with text before any host data has arrived.
        signs.SetSignData(new Point3(2, 64, 1), new[] { "old", "", "", "" }, new[] { Color.Black, Color.Black, Color.Black, Color.Black }, "");
        var fields = new ModParentField();
        var engine = new SignSyncEngine(new NetworkAvatarSpawner(fields, new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test"), fields, new EngineTestWorld.Diagnostics());
        // Hosting = false makes the module act as a joining client.
        var net = new FakeNet { Hosting = false };
        var module = new SignSyncModule(engine);
        module.Attach(net);

        double now = Time.RealTime;
        module.Tick(new ModuleTickContext(1, now, 0.016f, false, true));
        // The second tick comes 0.6 s after the first, giving the module time to send requests.
        module.Tick(new ModuleTickContext(2, now + 0.6, 0.016f, false, true));

        Assert.Contains(net.Sent, s => s.Type == MessageType.SignSyncRequest);
        // The local "old" sign must not be sent as an edit while the host snapshot is still
        // pending.
        Assert.DoesNotContain(net.Sent, s => s.Type == MessageType.SignEditRequest);
    }
}

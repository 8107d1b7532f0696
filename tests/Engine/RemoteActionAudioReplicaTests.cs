/*
 * Builds a small world with one switch block and one player entity, flips the switch through the
 * electric behavior, and checks that the audio relay drains exactly one "Audio/Click" clip for the
 * host to relay. The relay is pumped before host capture is enabled, and time and audio are ticked
 * both before and after the interaction.
 */
using Engine;
using Game;
using GameEntitySystem;
using LanriZo.Engine;
using LanriZo.Net;
using SuAPI;
using TemplatesDatabase;
using Xunit;

namespace Tests.Engine;

[Collection("Host")]
public class RemoteActionAudioReplicaTests : IDisposable
{
    public void Dispose() => EngineTestWorld.Close();

    [Fact]
    public void HostCapturesTheClickOfASwitchForTheRelay()
    {
        var terrain = new SubsystemTerrain();
        var players = new SubsystemPlayers();
        var time = new SubsystemTime();
        var audio = new SuSubsystemAudio();
        var electric = new SubsystemElectricBlockBehavior();
        Project project = EngineTestWorld.Open(new SubsystemGameInfo(), time, terrain, players, audio, new SubsystemElectricity(), electric);
        // The chunk at the origin must exist before the cell write can place the switch at (3, 64,
        // 3).
        terrain.Terrain.AllocateChunk(0, 0);
        terrain.Terrain.SetCellValueFast(3, 64, 3, SwitchBlock.Index);
        DatabaseManager.RegisterEntityTemplate("MalePlayer", GameManager.PlayerComponentTypes.ToArray());
        var data = new PlayerData(project);
        players.AddPlayerData(data);
        // The entity's PlayerIndex comes from the PlayerData already added to the players
        // subsystem, which ties the two together.
        Entity entity = DatabaseManager.CreateEntity(project, data.GetEntityTemplateName(), new ValuesDictionary { { "Player", new ValuesDictionary { { "PlayerIndex", data.PlayerIndex } } } }, true);
        // The player stands two cells along x from the switch.
        entity.FindComponent<ComponentBody>(true).Position = new Vector3(1f, 64f, 3f);
        project.AddEntity(entity);
        var relay = new RemoteActionAudioReplica(new NetworkAvatarSpawner(new ModParentField(), new ModParentMethod(), new EngineTestWorld.Diagnostics(), "test"), new EngineTestWorld.Diagnostics(), "test");
        relay.Pump();
        // Capture is switched on only after the first pump, so the relay records sounds from here
        // on.
        relay.SetHostCaptureEnabled(true);
        time.Update(0.1f);
        ((IUpdateable)audio).Update(0.1f);

        // OnInteract returns true when the switch at that cell accepts the interaction; no
        // interacting component is passed.
        Assert.True(electric.OnInteract(new TerrainRaycastResult { CellFace = new CellFace(3, 64, 3, 4), Value = SwitchBlock.Index }, null!));
        // The click is drained only after a further time and audio update that follows the
        // interaction.
        time.Update(0.1f);
        ((IUpdateable)audio).Update(0.1f);

        var clips = new List<RemoteSoundClipData>();
        Assert.True(relay.TryDrainHostSounds(clips, out _, out string reason), reason);
        // Assert.Single also requires that no other clip was captured.
        Assert.Equal("Audio/Click", Assert.Single(clips).Sound);
    }
}

/*
 * Declares the seams through which engine-side code hands player input, GUI actions, editable
 * block content, skins, audio capture and block drops to the networking layer, plus a few mode
 * enums. The input, drop and GUI sinks return bool, and the ones that can refuse also give an out
 * string reason. Block drops take two steps: TryPrepareBlockDrops yields a HostBlockDropPlan,
 * which TrySpawnPreparedDrops then consumes. The two audio capture calls sit on either side of the
 * native audio update.
 */
using System;
using Game;
using LanriZo.Net;

namespace LanriZo.Engine;

public interface IEntityUseInputSink
{
    bool TryAcceptInteract(ComponentInput input, ComponentPlayer player);
}

public interface IHitInputSink
{
    bool TryAcceptHit(ComponentInput input, ComponentPlayer player);
}

public interface IUiDropSink
{
    bool IsUiDropInterceptionClient { get; }

    bool TrySubmitUiDrop(in PickableDropIntent intent, out string reason);
}

public interface IEntityDropInputSink
{
    bool TryAcceptDrop(ComponentInput input, ComponentPlayer player);
}

public interface IMountGuiSink
{
    bool TryAcceptMount(ComponentGui gui, ComponentPlayer player);
}

public interface IWorldControlGuiSink
{
    bool TryAcceptWorldControl(ComponentGui gui, ComponentPlayer player);
}

/// <summary>
/// Content is addressed by cell coordinates: CaptureContent yields raw bytes, and ApplyContent
/// takes the cell's contents value, those bytes and a hostAuthoritative flag.
/// </summary>
public interface IEditableBlockContentHost
{
    int EditableKind { get; }

    bool CaptureContent(int x, int y, int z, out byte[] data, out string reason);

    bool ApplyContent(int x, int y, int z, int contents, byte[] data, bool hostAuthoritative, out string reason);

    void DropContent(int x, int y, int z);
}

public interface IEditableItemRequestSink
{
    bool TrySubmitItemEdit(in EditableItemEditRequestData request, out string reason);
}

/// <summary>
/// Skins are tied to a PlayerData: Forget takes a single player while ForgetAll takes none, and
/// TryGetSkinHash looks up the hash bytes by skin name alone.
/// </summary>
public interface ISkinMaterializer
{
    void Apply(PlayerData playerData, string skinName, byte[] sha256);

    void Forget(PlayerData playerData);

    void ForgetAll();

    bool TryGetSkinHash(string skinName, out byte[] sha256);
}

/// <summary>
/// Client-only local-player audio window capture.
/// </summary>
internal interface ILocalPlayerAudioWindowSink
{
    void BeginLocalAudioWindow(int slot, int playerIndex, ComponentPlayer player);

    void EndLocalAudioWindow(int slot, int playerIndex);

    /// <summary>Per-window anomaly that never fails the window.</summary>
    void NoteLocalPlayerWindowProblem(string key, string message);
}

/// <summary>
/// Host-side capture of drained engine-audio batches.
/// </summary>
public interface IHostAudioCaptureSink
{
    /// <summary>Seed tracking before the native audio update drains.</summary>
    void CaptureBeforeDrain(SubsystemAudio audio);

    /// <summary>Feed from the just-drained batch.</summary>
    void AfterAudioUpdate(SubsystemAudio audio);

    void NoteCaptureFault(Exception exception);
}

/// <summary>
/// Host-side block-drop seam.
/// </summary>
public interface IHostBlockDropSink
{
    bool TryPrepareBlockDrops(int clientId, int x, int y, int z, int oldValue, int newValue,
        int toolLevel, out HostBlockDropPlan plan, out string reason);

    bool TrySpawnPreparedDrops(HostBlockDropPlan plan, out int spawned, out bool engineSpawned,
        out string reason);
}

/// <summary>
/// Observer notified after the host destroyed a block.
/// </summary>
public interface IBlockEffectSink
{
    void OnHostBlockDestroyed(int x, int y, int z, int oldValue, int newValue, int sourceClientId);
}

internal enum BlockBehaviorDispatch
{
    Modified,

    Removed,

    Added
}

/// <summary>
/// Runtime is 0, so a default or uninitialized ModuleLogMode reads as Runtime; ProxyMode.Default
/// below works the same way.
/// </summary>
public enum ModuleLogMode
{
    Runtime = 0,

    OnlySelf = 1,

    AllPlayers = 2
}

public enum ProxyMode
{
    Default = 0,

    On = 1,

    Off = 2
}

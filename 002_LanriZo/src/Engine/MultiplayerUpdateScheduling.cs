/*
 * Static shortcuts that forward suspend, resume and scope registration for an updateable host,
 * tagged with an owner name, to the update-extension registry of the current mod event bus.
 */
using System;
using SuAPI;
using GameProgram = Game.Program;
namespace LanriZo.Engine;
internal static class MultiplayerUpdateScheduling
{
    /// <summary>
    /// Looked up again on every access, so it follows the current ModManager, and it throws if none
    /// exists.
    /// </summary>
    private static UpdateExtensionRegistry Registry => UpdateExtensionRegistry.For((GameProgram.ModManager ?? throw new InvalidOperationException("[ZalneRex] ModManager is unavailable for feature-aware update scheduling.")).ModEventBus);
    public static void Suspend(string owner, Game.IUpdateable host) => Registry.SuspendHostUpdates(owner, host);
    public static void Resume(string owner, Game.IUpdateable host) => Registry.ResumeHostUpdates(owner, host);
    public static IDisposable RegisterScope(string owner, Game.IUpdateable host, Func<float, IDisposable> enter) => Registry.RegisterHostUpdateScope(owner, host, enter, EventPriority.Normal);
}

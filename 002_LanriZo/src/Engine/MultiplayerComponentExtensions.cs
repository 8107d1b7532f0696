/*
 * Hands out one input extension and one GUI extension per exact ComponentInput or ComponentGui
 * host, and registers factories for them on the mod event bus so the update pipeline can fetch
 * them. Extensions are cached weakly per host and are built with this instance. PrepareInput and
 * PrepareGui run the injected callbacks only while multiplayer is active and the host's entity
 * holds a local player reported by the spawner. Register must succeed once before any extension is
 * produced. Dispose switches everything off, drops both registrations and clears the sinks of
 * every cached extension.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Game;
using GameEntitySystem;
using SuAPI;

namespace LanriZo.Engine;

/// <summary>Component-instance-scoped runtime extensions for the two core update paths. The adapters are per-host mutation endpoints, not generic capability objects, and their lifetime ends with Host binding and Update delivery.</summary>
public sealed class MultiplayerComponentExtensions : IDisposable
{
    private readonly NetworkAvatarSpawner m_spawner;
    private readonly Func<bool> m_isMultiplayerActive;
    private readonly Action<Project> m_prepareInput;
    private readonly Action<Project> m_prepareGui;
    /// <summary>
    /// Weak table keyed by host instance: each host gets at most one extension, and an entry goes
    /// away once its host is collected, so hosts that simply disappear need no explicit cleanup.
    /// </summary>
    private readonly ConditionalWeakTable<ComponentInput, SuComponentInputExtension> m_inputs = new();
    private readonly ConditionalWeakTable<ComponentGui, SuComponentGuiExtension> m_guis = new();
    private readonly ModFieldRef<ComponentInput, PlayerInput> m_input;
    /// <summary>
    /// Scratch list that IsLocalPlayer hands to the spawner on every call, so each check reuses it
    /// instead of allocating.
    /// </summary>
    private readonly List<PlayerData> m_locals = new();
    private UpdateExtensionToken? m_inputToken;
    private UpdateExtensionToken? m_guiToken;
    private bool m_enabled;
    private bool m_disposed;

    public MultiplayerComponentExtensions(NetworkAvatarSpawner spawner, IModParentField parentField, Func<bool> isMultiplayerActive, Action<Project> prepareInput, Action<Project> prepareGui)
    {
        m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
        ArgumentNullException.ThrowIfNull(parentField);
        // Bound once so that ClearFailedInput can write the host's player-input field directly.
        m_input = parentField.BindFieldRef<ComponentInput, PlayerInput>("m_playerInput");
        m_isMultiplayerActive = isMultiplayerActive ?? throw new ArgumentNullException(nameof(isMultiplayerActive));
        m_prepareInput = prepareInput ?? throw new ArgumentNullException(nameof(prepareInput));
        m_prepareGui = prepareGui ?? throw new ArgumentNullException(nameof(prepareGui));
    }

    public void Register(IModEventBus eventBus)
    {
        // Registration is one-shot: a second call, or any call after Dispose, throws instead of
        // registering duplicate extensions.
        if (m_disposed || m_enabled) throw new InvalidOperationException("Multiplayer component extensions already registered or disposed.");
        // The input extension runs at highest priority and the GUI one at lowest. Both factories
        // resolve through TryGetInput or TryGetGui, so an ineligible host makes the factory throw
        // rather than return null.
        m_inputToken = eventBus.RegisterUpdateExtension("LanriZo.Input", (ComponentInput host) => GetInput(host), EventPriority.Highest);
        try
        {
            m_guiToken = eventBus.RegisterUpdateExtension("LanriZo.Gui", (ComponentGui host) => GetGui(host), EventPriority.Lowest);
            m_enabled = true;
        }
        catch
        {
            // If the GUI registration throws, the input registration is undone and m_enabled stays
            // false, so the object is left unregistered and Register can be called again.
            m_inputToken.Dispose();
            m_inputToken = null;
            throw;
        }
    }

    public bool TryGetInput(ComponentInput host, out SuComponentInputExtension? extension)
    {
        extension = null;
        // Only the exact class qualifies: a subclass host, or a host whose entity is missing or
        // not added to a project, gets no extension.
        if (!m_enabled || host is null || host.GetType() != typeof(ComponentInput) || host.Entity is not { IsAddedToProject: true })
            return false;
        // Repeated calls for the same host return the same cached extension; the factory runs only
        // on the first request.
        extension = m_inputs.GetValue(host, (key) => new SuComponentInputExtension(key, this));
        return true;
    }

    public bool TryGetGui(ComponentGui host, out SuComponentGuiExtension? extension)
    {
        extension = null;
        if (!m_enabled || host is null || host.GetType() != typeof(ComponentGui) || host.Entity is not { IsAddedToProject: true })
            return false;
        extension = m_guis.GetValue(host, (key) => new SuComponentGuiExtension(key, this));
        return true;
    }

    private SuComponentInputExtension GetInput(ComponentInput host) => TryGetInput(host, out var extension) ? extension! : throw new InvalidOperationException("The multiplayer input extension is disabled or its exact Host was replaced.");
    private SuComponentGuiExtension GetGui(ComponentGui host) => TryGetGui(host, out var extension) ? extension! : throw new InvalidOperationException("The multiplayer GUI extension is disabled or its exact Host was replaced.");

    public bool IsLocalPlayer(ComponentPlayer player)
    {
        if (!m_enabled || player?.Entity is not { IsAddedToProject: true }) return false;
        // The spawner refills m_locals for the player's project; if it reports failure, the player
        // counts as non-local.
        if (!m_spawner.TryCollectLocalPlayers(player.Entity.Project, m_locals, out _, out _)) return false;
        // Matching is by identity, so only the same ComponentPlayer instance counts; null entries
        // never match.
        foreach (var data in m_locals) if (ReferenceEquals(data?.ComponentPlayer, player)) return true;
        return false;
    }

    internal bool PrepareInput(ComponentInput host)
    {
        // All three checks must pass before the callback runs, and the return value tells the
        // caller whether preparation happened. A host without a ComponentPlayer passes null, and
        // IsLocalPlayer returns false for it.
        if (!m_enabled || !m_isMultiplayerActive() || !IsLocalPlayer(host.Entity?.FindComponent<ComponentPlayer>())) return false;
        m_prepareInput(host.Project); return true;
    }
    internal bool PrepareGui(ComponentGui host)
    {
        if (!m_enabled || !m_isMultiplayerActive() || !IsLocalPlayer(host.Entity?.FindComponent<ComponentPlayer>())) return false;
        m_prepareGui(host.Project); return true;
    }
    /// <summary>
    /// Resets the host's player-input field to its default through the reference bound in the
    /// constructor.
    /// </summary>
    internal void ClearFailedInput(ComponentInput host) => m_input(host) = default;
    /// <summary>
    /// Sinks are always cleared, but the entry is removed only if the table still maps this host to
    /// this exact extension, so releasing a stale extension cannot evict a newer one.
    /// </summary>
    internal void Release(SuComponentInputExtension extension) { extension.ClearSinks(); if (m_inputs.TryGetValue(extension.Host, out var value) && ReferenceEquals(value, extension)) m_inputs.Remove(extension.Host); }
    internal void Release(SuComponentGuiExtension extension) { extension.ClearSinks(); if (m_guis.TryGetValue(extension.Host, out var value) && ReferenceEquals(value, extension)) m_guis.Remove(extension.Host); }

    public void Dispose()
    {
        // Repeat calls return here. Clearing m_enabled first makes TryGetInput, TryGetGui,
        // IsLocalPlayer and the Prepare methods report false from now on.
        if (m_disposed) return;
        m_disposed = true;
        m_enabled = false;
        m_inputToken?.Dispose(); m_guiToken?.Dispose();
        // Cached extensions are only emptied of sinks, not disposed, before the tables are
        // cleared.
        foreach (var item in m_inputs) item.Value.ClearSinks();
        foreach (var item in m_guis) item.Value.ClearSinks();
        m_inputs.Clear(); m_guis.Clear(); m_locals.Clear();
    }
}

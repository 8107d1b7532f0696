/*
 * Exercises ModuleHost with scripted modules. Capability chains resolve once transport is
 * provided, and withdrawn or faulted providers detach their dependents. Three faults in a row trip
 * a breaker, while one clean tick resets the count. Hot-pluggable modules can be disabled and
 * re-enabled. Further cases check that ports are found only by their registered type, that Dispose
 * detaches in reverse registration order and then refuses Resolve, and that an Attach failure
 * faults only its own module and withdraws what it provides.
 */
using System;
using System.Collections.Generic;
using LanriZo.Modules;
using Xunit;

namespace Tests.Modules;

public class ModuleHostTests
{
    private sealed class FakeModule : IMultiplayerModule
    {
        /// <summary>
        /// Null arrays become empty ones; modules are hot-pluggable unless told otherwise.
        /// </summary>
        public FakeModule(string id, string[]? requires = null, string[]? provides = null, bool hotPluggable = true, List<string>? log = null)
        {
            Log = log;
            Descriptor = new ModuleDescriptor(id)
            {
                RequiresCapabilities = requires ?? Array.Empty<string>(),
                ProvidesCapabilities = provides ?? Array.Empty<string>(),
                HotPluggable = hotPluggable,
            };
        }

        public ModuleDescriptor Descriptor { get; }
        /// <summary>
        /// When set, each Tick counts itself and then throws.
        /// </summary>
        public bool Throw;
        public int Ticks;
        /// <summary>
        /// The context given to Attach, kept so a test can look up ports through it.
        /// </summary>
        public IModuleContext? Context;
        public readonly List<ModuleDetachReason> Detaches = new();
        /// <summary>
        /// Shared between modules to record the order of attach and detach calls; null turns
        /// logging off.
        /// </summary>
        public readonly List<string>? Log;

        public void Attach(IModuleContext context) { Context = context; Log?.Add("attach " + Descriptor.Id); }
        public void Tick(in ModuleTickContext tick) { Ticks++; if (Throw) throw new InvalidOperationException("boom"); }
        public void Detach(ModuleDetachReason reason) { Detaches.Add(reason); Log?.Add("detach " + Descriptor.Id); }
    }

    /// <summary>
    /// One tick context reused by every Tick call in these tests.
    /// </summary>
    private static readonly ModuleTickContext Frame = new ModuleTickContext(1, 1.0, 0.016f, true, true);

    [Fact]
    public void ModuleWaitsForTransportAndChainedCapabilitiesResolve()
    {
        var host = new ModuleHost(null!);
        var action = new FakeModule("player-action", requires: new[] { "transport", "player.avatars" });
        var avatars = new FakeModule("player-avatar", requires: new[] { "transport" }, provides: new[] { "player.avatars" });
        host.Register(action);
        host.Register(avatars);

        // Nothing provides transport yet, so both modules stay Unavailable.
        host.Resolve();
        Assert.Equal(ModuleState.Unavailable, host.GetState("player-action"));
        Assert.Equal(ModuleState.Unavailable, host.GetState("player-avatar"));

        // Transport activates avatars, registered second, whose player.avatars then satisfies
        // action.
        host.ProvideCapability("transport");
        Assert.Equal(ModuleState.Active, host.GetState("player-avatar"));
        Assert.Equal(ModuleState.Active, host.GetState("player-action"));
        Assert.True(host.HasCapability("player.avatars"));
    }

    [Fact]
    public void WithdrawnCapabilityDetachesDependentAsDependencyLost()
    {
        var host = new ModuleHost(null!);
        var module = new FakeModule("chat", requires: new[] { "transport" });
        host.Register(module);
        host.ProvideCapability("transport");

        host.WithdrawCapability("transport");

        // Exactly one detach, with the reason DependencyLost.
        Assert.Equal(new[] { ModuleDetachReason.DependencyLost }, module.Detaches);
        Assert.Equal(ModuleState.Unavailable, host.GetState("chat"));
    }

    [Fact]
    public void ThreeFaultsInARowTripTheBreakerAndCascade()
    {
        var host = new ModuleHost(null!);
        // Throws on every tick.
        var provider = new FakeModule("avatars", provides: new[] { "player.avatars" }) { Throw = true };
        var dependent = new FakeModule("skin", requires: new[] { "player.avatars" });
        host.Register(provider);
        host.Register(dependent);
        host.Resolve();

        host.Tick(in Frame);
        host.Tick(in Frame);
        // Two faults in a row still leave the module Active; the third trips it.
        Assert.Equal(ModuleState.Active, host.GetState("avatars"));
        host.Tick(in Frame);

        // Faulting detaches the provider with Faulted and takes player.avatars away, so skin falls
        // back to Unavailable.
        Assert.Equal(ModuleState.Faulted, host.GetState("avatars"));
        Assert.Equal(new[] { ModuleDetachReason.Faulted }, provider.Detaches);
        Assert.Equal(ModuleState.Unavailable, host.GetState("skin"));
        host.Tick(in Frame);
        // The faulted module is no longer ticked: its count stays at 3 after the fourth host tick.
        Assert.Equal(3, provider.Ticks);
    }

    [Fact]
    public void ASuccessfulTickResetsTheFaultStreak()
    {
        var host = new ModuleHost(null!);
        var module = new FakeModule("flaky") { Throw = true };
        host.Register(module);
        host.Resolve();

        // Fault, fault, success, fault, fault: the streak never reaches three because the clean
        // third tick resets it.
        host.Tick(in Frame);
        host.Tick(in Frame);
        module.Throw = false;
        host.Tick(in Frame);
        module.Throw = true;
        host.Tick(in Frame);
        host.Tick(in Frame);

        Assert.Equal(ModuleState.Active, host.GetState("flaky"));
    }

    [Fact]
    public void HotDisableDetachesAndHotEnableReattaches()
    {
        var host = new ModuleHost(null!);
        var module = new FakeModule("voice-chat");
        host.Register(module);
        host.Resolve();

        Assert.True(host.SetEnabled("voice-chat", false));
        Assert.Equal(ModuleState.Disabled, host.GetState("voice-chat"));
        Assert.Equal(new[] { ModuleDetachReason.DisabledByUser }, module.Detaches);
        host.Tick(in Frame);
        // A disabled module is skipped by Tick.
        Assert.Equal(0, module.Ticks);

        Assert.True(host.SetEnabled("voice-chat", true));
        Assert.Equal(ModuleState.Active, host.GetState("voice-chat"));
        host.Tick(in Frame);
        Assert.Equal(1, module.Ticks);
    }

    [Fact]
    public void ModuleThatIsNotHotPluggableCannotBeDisabled()
    {
        var host = new ModuleHost(null!);
        // Not hot-pluggable.
        host.Register(new FakeModule("furniture-sync", hotPluggable: false));
        host.Resolve();

        // SetEnabled refuses, and the state stays Active.
        Assert.False(host.SetEnabled("furniture-sync", false));
        Assert.Equal(ModuleState.Active, host.GetState("furniture-sync"));
    }

    [Fact]
    public void PortsAreFoundOnlyByTheRegisteredType()
    {
        var host = new ModuleHost(null!);
        var module = new FakeModule("m");
        host.Register(module);
        // Registered under IList<int>, which is the key the lookup must use.
        host.RegisterPort<IList<int>>(new List<int> { 7 });
        host.Resolve();

        Assert.True(module.Context!.TryGetPort(out IList<int> list));
        Assert.Equal(7, list[0]);
        // List<int> is the stored object's runtime type but not its registered key, so the lookup
        // fails.
        Assert.False(module.Context.TryGetPort(out List<int> _));
    }

    [Fact]
    public void DisposeDetachesInReverseRegistrationOrder()
    {
        var log = new List<string>();
        var host = new ModuleHost(null!);
        host.Register(new FakeModule("terrain-sync", log: log));
        host.Register(new FakeModule("chat", log: log));
        host.Resolve();
        // The attach entries are cleared so only the detaches from Dispose are compared.
        log.Clear();

        host.Dispose();

        // chat, registered last, detaches first.
        Assert.Equal(new[] { "detach chat", "detach terrain-sync" }, log);
        Assert.Throws<ObjectDisposedException>(() => host.Resolve());
    }

    [Fact]
    public void AttachFailureIsolatesOnlyThatModule()
    {
        var host = new ModuleHost(null!);
        host.Register(new ThrowingAttach());
        host.Register(new FakeModule("chat"));

        ModuleResolution resolution = host.Resolve();

        Assert.Equal(ModuleState.Faulted, host.GetState("bad"));
        Assert.Equal(ModuleState.Active, host.GetState("chat"));
        // The resolution counts the one faulted module.
        Assert.Equal(1, resolution.Faulted);
    }

    [Fact]
    public void AttachFailureWithdrawsTheModulesCapabilities()
    {
        var host = new ModuleHost(null!);
        var bad = new ThrowingAttach();
        // Set before Register, so the host sees this module as the provider of player.avatars.
        bad.Descriptor.ProvidesCapabilities = new[] { "player.avatars" };
        host.Register(bad);
        host.Register(new FakeModule("skin", requires: new[] { "player.avatars" }));

        ModuleResolution resolution = host.Resolve();

        // The failed Attach withdraws player.avatars, so skin stays Unavailable and no module is
        // active.
        Assert.False(host.HasCapability("player.avatars"));
        Assert.Equal(ModuleState.Unavailable, host.GetState("skin"));
        Assert.Equal(0, resolution.Active);
    }

    [Fact]
    public void MissingEssentialCapabilityIsReported()
    {
        var host = new ModuleHost(null!);
        // terrain.sync is declared essential before any module provides it.
        host.RequireEssential("terrain.sync");
        host.Register(new FakeModule("terrain-sync", requires: new[] { "transport" }, provides: new[] { "terrain.sync" }));

        // Without transport its provider can't come up, so terrain.sync is reported missing.
        Assert.Equal(new[] { "terrain.sync" }, host.Resolve().EssentialMissing);
        host.ProvideCapability("transport");
        // A second Resolve after transport arrives finds the essential set complete.
        Assert.True(host.Resolve().EssentialComplete);
    }

    /// <summary>
    /// Module bad, whose Attach always throws InvalidOperationException; Tick and Detach do
    /// nothing.
    /// </summary>
    private sealed class ThrowingAttach : IMultiplayerModule
    {
        public ModuleDescriptor Descriptor { get; } = new ModuleDescriptor("bad");
        public void Attach(IModuleContext context) => throw new InvalidOperationException("no");
        public void Tick(in ModuleTickContext tick) { }
        public void Detach(ModuleDetachReason reason) { }
    }
}

/*
 * Checks the host-side cooldown of PlayerSelfDamageModule with a clock the test controls. HostPort
 * subtracts each applied amount from a health of 1. The test sends three choke requests of 0.1
 * from client 1 at 10.0, 10.1 and 10.25 s. The results the module sends back must read accepted,
 * rejected with reason cooldown, then accepted, leaving health at 0.8 because only two requests
 * reached the port.
 */
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Protocol.SelfDamage;
using Xunit;

namespace Tests.Modules;

public class PlayerSelfDamageModuleTests
{
    /// <summary>The host's port: every request it is asked to apply takes a tenth off.</summary>
    private sealed class HostPort : IPlayerSelfDamagePort
    {
        /// <summary>
        /// Starts at 1; two applied chokes of 0.1 leave 0.8.
        /// </summary>
        public float Health = 1f;
        /// <summary>
        /// No local click is ever pending; apart from the authority apply, the other members do
        /// nothing.
        /// </summary>
        public bool TryPollLocalSelfDamageClick(PlayerKey key, out PlayerSelfDamagePressState state, out string reason) { state = default; reason = null!; return false; }
        public PlayerSelfDamageApplyStatus TryApplyAuthoritySelfDamage(PlayerKey key, float amount, string cause, out float healthAfter, out string reason)
        {
            Health -= amount;
            healthAfter = Health;
            reason = null!;
            return PlayerSelfDamageApplyStatus.Applied;
        }
        public bool TryApplyLocalSelfDamageResult(PlayerKey key, in PlayerSelfDamageResultData result, out bool playedSound, out bool redoutArmed, out string reason) { playedSound = redoutArmed = false; reason = null!; return true; }
        public bool TryRestoreLocalAuthorityHealth(PlayerKey key, out float health, out string reason) { health = 0f; reason = null!; return false; }
        public int RefreshLocalSelfDamagePresentation(float deltaTime, out string reason) { reason = null!; return 0; }
        public void DetachSelfDamage() { }
        public string DescribeSelfDamage() => "fake";
    }

    /// <summary>The host applies a client's choke, refuses the next one within 250 ms of it, and applies one at 250 ms.</summary>
    [Fact]
    public void HostRefusesAChokeWithin250MsOfTheLastOneApplied()
    {
        var net = new FakeNet();
        var port = new HostPort();
        double now = 10.0;
        // The module reads the time through this lambda, so assigning now moves its clock.
        var module = new PlayerSelfDamageModule(port, () => now);
        module.Attach(net);
        // Client 1 joins before any request arrives.
        net.RaiseJoined(1, "bob", "bob-id");

        // 10.1 falls 0.1 s after the applied request, inside the window; 10.25 is exactly 0.25 s
        // after it and is accepted.
        foreach ((long sequence, double at) in new[] { (1L, 10.0), (2L, 10.1), (3L, 10.25) })
        {
            now = at;
            // Each request carries a new sequence number and asks for 0.1.
            net.Receive(1, MessageType.PlayerSelfDamageRequest, PlayerSelfDamageCodec.Encode(new PlayerSelfDamageRequestData(1, 0, sequence, "choked", 0.1f)));
        }

        // The results are parsed back from the recorded sends, in send order.
        var results = net.Sent.Where(s => s.Type == MessageType.PlayerSelfDamageResult).Select(s => PlayerSelfDamageResult.Parser.ParseFrom(s.Payload)).ToList();
        Assert.Equal(new[] { PlayerSelfDamageResultKind.Accepted, PlayerSelfDamageResultKind.Rejected, PlayerSelfDamageResultKind.Accepted }, results.Select(r => r.Kind));
        Assert.Equal("cooldown", results[1].Reason);
        // 1 - 0.1 - 0.1 = 0.8, checked to three decimals; the rejected request never reached the
        // port.
        Assert.Equal(0.8f, port.Health, 3);
    }
}

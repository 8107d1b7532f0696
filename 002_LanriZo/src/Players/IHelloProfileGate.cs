/*
 * Contract for deciding on a client's hello with its claimed profile, and for reading the host's
 * profile with a reason string.
 */
#nullable enable
using System.Numerics;
using Engine;
using Game;
using LanriZo.Net;
using LanriZo.Protocol;

namespace LanriZo.Players
{
	public interface IHelloProfileGate
	{
		HelloProfileDecision AcceptHello(int clientId, string identity, string name, PlayerProfileSnapshot claimedProfile, bool rejoin);
		bool TryGetHostProfile(out PlayerProfileSnapshot profile, out string reason);
	}
}

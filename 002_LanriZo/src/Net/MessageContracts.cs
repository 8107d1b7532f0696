/*
 * Names the secondary channel kinds and the callback shape that handles one typed message with its
 * context.
 */
#nullable enable
using System.Numerics;
using Engine;
using Game;
using Google.Protobuf;
using LanriZo.Players;
using LanriZo.Protocol;
using LanriZo.Voice;

namespace LanriZo.Net
{
	public enum SecondaryChannelKind : uint
	{
		Circuit = 0u,
		Terrain = 1u,
	}

	public delegate void MessageHandlerCallback<T>(MessageContext context, T message);
};

/*
 * Adapts a caller-supplied Resolver delegate to IClientInterestWindowPort. TryGetClientRange
 * passes the client id through and returns the delegate's result and out values unchanged, and a
 * null delegate is rejected at construction.
 */
using System;

namespace LanriZo.Modules;

// 逐玩家端兴趣窗口适配器：以函数委托注入兴趣窗口查询，
// 供 ProjectileHitModule 判断命中点是否在某玩家端的兴趣范围内。
public sealed class ClientInterestWindowAdapter : IClientInterestWindowPort
{
    private readonly Resolver m_resolver;

    public ClientInterestWindowAdapter(Resolver resolver)
    {
        m_resolver = resolver ?? throw new ArgumentNullException(nameof(resolver));
    }

    public bool TryGetClientRange(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks)
    {
        return m_resolver(clientId, out centerChunkX, out centerChunkZ, out radiusChunks);
    }

    public delegate bool Resolver(int clientId, out int centerChunkX, out int centerChunkZ, out int radiusChunks);
}

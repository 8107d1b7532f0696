/*
 * Plain data record for a connected peer: its id, name and identity.
 */
namespace LanriZo.Modules
{
    /// <summary>已连接 peer 的元数据。</summary>
    public sealed class HostPeerInfo
    {
        public int ClientId;
        public string Name = string.Empty;
        public string Identity = string.Empty;
    }
}

/*
 * Holds the local player's confirmed profile as a private copy. Set ignores null or unnamed
 * snapshots and otherwise stores a clone with its source label, while Clear drops it; both changes
 * bump Revision. Profile returns a fresh clone on every read, so callers cannot alter the stored
 * state.
 */
namespace LanriZo.Players
{
    /// <summary>
    /// 客户端确认过的本地身份与外观。
    /// 只接受带名称的资料；每次变更递增 Revision。
    /// </summary>
    public sealed class LocalPlayerProfileStore
    {
        PlayerProfileSnapshot m_profile;

        public long Revision { get; private set; }
        public bool HasProfile => m_profile != null && m_profile.HasName;
        public PlayerProfileSnapshot Profile => m_profile?.Clone();
        public string Source { get; private set; } = string.Empty;

        public void Set( PlayerProfileSnapshot profile, string source )
        {
            if( profile == null || !profile.HasName )
            {
                return;
            }

            m_profile = profile.Clone();
            Source = source ?? string.Empty;
            Revision++;
        }

        public void Clear()
        {
            m_profile = null;
            Source = string.Empty;
            Revision++;
        }
    }
}

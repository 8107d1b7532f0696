/*
 * Pure yes/no rules for voice relay: which listeners get a speaker's packets, and whether a
 * speaker is accepted at all.
 */
using LanriZo.Voice;

namespace LanriZo.Net
{
    /// <summary>
    /// 纯语音转发规则（不碰 ClientConnection / 线上 I/O）。
    ///
    /// 听者转发谓词。调用方给出两个独立维度：能力（听者是否声明 voice）与否决
    /// （听者是否屏蔽了发话者）。
    /// </summary>
    public static class VoiceRelayPolicy
    {
        public static bool ShouldRelayTo(int listenerClientId, int speakerClientId,
            bool listenerSupportsVoice, bool listenerMutedSpeaker)
        {
            // Non-positive listener ids never receive, and a speaker is never sent their own
            // voice. Any single failing check blocks the relay.
            if (listenerClientId <= 0) return false;
            if (listenerClientId == speakerClientId) return false;
            if (!listenerSupportsVoice) return false;
            if (listenerMutedSpeaker) return false;
            return true;
        }

        /// <summary>
        /// 一个发话者是否被接受：必须支持语音且麦克风开着。
        /// </summary>
        public static bool CanAcceptSpeaker(VoicePeerState peer)
        {
            if (!peer.Supported) return false;
            if (!peer.MicEnabled) return false;
            return true;
        }
    }
}

/*
 * Maps the voice on/off flag to a fixed set of icon colors and slash visibility. A tracker records
 * which set is shown, so the caller repaints only when Apply reports a change. The off set shows a
 * slash; the on set hides it and leaves its slash color at 0.
 */
namespace LanriZo.Voice
{
    /// <summary>语音图标状态色值（可单测；用色块替代图片资源）。</summary>
    public readonly struct VoiceIconVisual : System.IEquatable<VoiceIconVisual>
    {
        public readonly bool On;
        public readonly bool ShowSlash;
        public readonly uint CenterRgb;
        public readonly uint BevelRgb;
        public readonly uint GlyphRgb;
        public readonly uint SlashRgb;

        private VoiceIconVisual(bool on, bool showSlash,
            uint centerRgb, uint bevelRgb, uint glyphRgb, uint slashRgb)
        {
            On = on;
            ShowSlash = showSlash;
            CenterRgb = centerRgb;
            BevelRgb = bevelRgb;
            GlyphRgb = glyphRgb;
            SlashRgb = slashRgb;
        }

        public static VoiceIconVisual For(bool on)
        {
            if (!on)
            {
                return new VoiceIconVisual(
                    on: false,
                    showSlash: true,
                    centerRgb: 0x555555,
                    bevelRgb: 0x8A8A8A,
                    glyphRgb: 0xA8A8A8,
                    slashRgb: 0xE06A5A);
            }
            return new VoiceIconVisual(
                on: true,
                showSlash: false,
                centerRgb: 0x2E7D4F,
                bevelRgb: 0x9AD6AE,
                glyphRgb: 0xFFFFFF,
                slashRgb: 0u);
        }

        public string Label { get { return On ? "ON" : "OFF"; } }

        /// <summary>
        /// Equality covers every field, which lets the tracker tell when a newly built visual
        /// matches the current one.
        /// </summary>
        public bool Equals(VoiceIconVisual other)
        {
            return On == other.On
                && ShowSlash == other.ShowSlash
                && CenterRgb == other.CenterRgb
                && BevelRgb == other.BevelRgb
                && GlyphRgb == other.GlyphRgb
                && SlashRgb == other.SlashRgb;
        }

        public override bool Equals(object obj)
        {
            return obj is VoiceIconVisual v && Equals(v);
        }

        public override int GetHashCode()
        {
            // Unchecked lets the multiply-by-397 and XOR mixing wrap on overflow; each uint color
            // is reinterpreted as an int before mixing.
            unchecked
            {
                var h = On.GetHashCode() * 397 ^ ShowSlash.GetHashCode();
                h = h * 397 ^ (int)CenterRgb;
                h = h * 397 ^ (int)BevelRgb;
                h = h * 397 ^ (int)GlyphRgb;
                h = h * 397 ^ (int)SlashRgb;
                return h;
            }
        }
    }

    /// <summary>图标帧间状态：开关状态变化时才换样式。</summary>
    public sealed class VoiceIconStateTracker
    {
        /// <summary>
        /// Starts as the off visual but uninitialized, so the first Apply, even Apply(false),
        /// reports a change and counts as an update.
        /// </summary>
        private VoiceIconVisual m_current = VoiceIconVisual.For(false);
        private bool m_initialized;

        public VoiceIconVisual Current { get { return m_current; } }
        public bool IsInitialized { get { return m_initialized; } }
        /// <summary>样式实际更新次数（含首次初始化）。</summary>
        public long Updates { get; private set; }
        /// <summary>用户点击切换次数（含翻成 off）。</summary>
        public long Toggles { get; private set; }

        /// <summary>根据当前 Enabled 刷新图标色；返回是否变更。</summary>
        public bool Apply(bool on)
        {
            var next = VoiceIconVisual.For(on);
            // After initialization, only a changed visual replaces the current one; repeated calls
            // with the same flag return false and leave Updates unchanged.
            if (m_initialized && next.Equals(m_current))
                return false;
            m_current = next;
            m_initialized = true;
            Updates++;
            return true;
        }

        /// <summary>
        /// Toggles is counted only here and does not depend on Apply, so clicks are recorded
        /// separately from style changes.
        /// </summary>
        public void NoteToggle() { Toggles++; }

        public void Reset()
        {
            // Returns to the starting state, including the uninitialized flag, so the next Apply
            // counts as an update again.
            m_current = VoiceIconVisual.For(false);
            m_initialized = false;
            Updates = 0;
            Toggles = 0;
        }
    }
}

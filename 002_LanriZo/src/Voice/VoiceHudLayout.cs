/*
 * Fixed layout numbers that place the voice icon just above the chat button, measured upward from
 * the bottom edge. A helper checks that placement, and Describe gives a text summary of it.
 */
namespace LanriZo.Voice
{
    /// <summary>语音 HUD 纯数值：与 ChatOverlayState.ChatButtonMarginY / ChatButtonHeight 对齐；图标在聊天按钮上方。</summary>
    public static class VoiceHudLayout
    {
        /// <summary>聊天按钮矩形宽高——见 ChatOverlayState.ChatButtonWidth / ChatButtonHeight（复制值）。</summary>
        public const float ChatButtonWidth = 76f;
        public const float ChatButtonHeight = 56f;
        /// <summary>与 <see cref="LanriZo.Chat.ChatOverlayState.ChatButtonMarginY"/> 相同，供 widget 定位。</summary>
        public const float ChatButtonMarginY = 236f;
        public const float IconWidth = 64f;
        public const float IconHeight = 56f;   // 与聊天按钮同高
        public const float IconGapY = 8f;
        public const float IconMarginX = 0f;
        /// <summary>
        /// 300 leaves a gap of 300 - 292 = 8 above the chat button's top, which is the gap Describe
        /// prints.
        /// </summary>
        public const float IconMarginY = 300f;   // 相对底部；聊天按钮顶（292）之上留 IconGapY
        /// <summary>聊天按钮顶边：ChatButtonMarginY + ChatButtonHeight = 292。</summary>
        public static float ChatButtonTopY { get { return 292f; } }
        /// <summary>IconMarginY 是否落在聊天按钮上方（gap ≤ 24 视为 OK）。</summary>
        public static bool IsDirectlyAboveChat(float iconMarginY)
        {
            // True only from the button's top edge up to 24 units above it: 300 gives a gap of 8
            // and passes, 320 gives 28 and fails, and 290 lies below the top and fails.
            return iconMarginY >= ChatButtonTopY && iconMarginY - ChatButtonTopY <= 24f;
        }
        public static string Describe()
        {
            return "icon=" + IconWidth + "x" + IconHeight + " @far/far marginY=" + IconMarginY
                + "（聊天按钮 y=" + ChatButtonMarginY + " h=" + ChatButtonHeight + " gap=" + (IconMarginY - ChatButtonTopY) + "）";
        }
    }
}

/*
 * Turns the chat overlay's Try-style automation calls into methods that throw on failure. Each
 * method forwards to the matching overlay call; when that call returns false, Failure converts the
 * overlay's error text into a ChatAutomationException. The exception carries a short code taken
 * from the error's prefix, and falls back to a code chosen per operation when no prefix matches.
 * The three properties read overlay state directly and do not throw.
 */
using System;

namespace LanriZo.UI
{
    public sealed class ChatAutomationException : Exception
    {
        public ChatAutomationException(string code, string message) : base(message)
        {
            // A null or empty code becomes "chat_inject_failed", so Code is never empty.
            Code = string.IsNullOrEmpty(code) ? "chat_inject_failed" : code;
        }

        public string Code { get; private set; }
    }

    public sealed class ChatAutomation
    {
        private readonly ChatOverlayAttacher m_overlay;

        internal ChatAutomation(ChatOverlayAttacher overlay)
        {
            // The overlay is required, because every member forwards to it.
            m_overlay = overlay ?? throw new ArgumentNullException("overlay");
        }

        public bool IsInSession { get { return m_overlay.IsInSession; } }
        public bool IsChatInputOpen { get { return m_overlay.HasOpenInput; } }
        public string CurrentChatInputText { get { return m_overlay.AutomationInputText; } }

        public void OpenChatInput()
        {
            string error;
            if (!m_overlay.TryAutomationOpen(out error))
                throw Failure("chat_unavailable", error);
        }

        public void InjectChatText(string text)
        {
            string error;
            if (!m_overlay.TryAutomationInject(text, out error))
                throw Failure("chat_inject_failed", error);
        }

        public void SubmitChatInput()
        {
            string error;
            if (!m_overlay.TryAutomationSubmit(out error))
                throw Failure("chat_inject_failed", error);
        }

        public void CancelChatInput()
        {
            string error;
            if (!m_overlay.TryAutomationCancel(out error))
                throw Failure("chat_not_open", error);
        }

        /// <summary>
        /// Prefixes are compared ordinally and the first match wins; an error with no known prefix
        /// keeps fallbackCode. For example, "not_open: ..." raised from SubmitChatInput yields
        /// "chat_not_open" rather than that method's fallback "chat_inject_failed".
        /// </summary>
        private ChatAutomationException Failure(string fallbackCode, string error)
        {
            string code = fallbackCode;
            if (!string.IsNullOrEmpty(error))
            {
                if (error.StartsWith("not_in_session", StringComparison.Ordinal))
                    code = "chat_not_in_session";
                else if (error.StartsWith("not_open", StringComparison.Ordinal))
                    code = "chat_not_open";
                else if (error.StartsWith("overlay_", StringComparison.Ordinal))
                    code = "chat_unavailable";
                else if (error.StartsWith("send_failed", StringComparison.Ordinal))
                    code = "chat_send_failed";
                else if (error.StartsWith("empty_text", StringComparison.Ordinal)
                    || error.StartsWith("too_long", StringComparison.Ordinal)
                    || error.StartsWith("native_keyboard_open", StringComparison.Ordinal))
                    code = "chat_inject_failed";
            }
            // A null or empty error still produces an exception, with a fixed message, so callers
            // always get a non-empty Message.
            return new ChatAutomationException(code,
                string.IsNullOrEmpty(error) ? "chat automation failed without a reason" : error);
        }
    }
}

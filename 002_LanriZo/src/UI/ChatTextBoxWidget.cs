/*
 * Implements a single-line chat input. While focused, it takes typed text and editing keys from
 * the engine input each frame and draws the text with a blinking caret. Update first settles focus
 * from clicks, then passes printable text to Insert and navigation or commit keys to HandleKey;
 * all of them share the text and caret fields. The length cap is enforced by the Text setter,
 * MaximumLength and Insert through TruncateUtf16, which never leaves a lone high surrogate at the
 * cut, and caret moves and deletions treat a surrogate pair as one unit. Enter and Escape drop
 * focus and raise the matching events, and a click outside both the box and ClickExempt raises
 * Escape as well.
 */
using System;
using System.Text;

using Engine;
using Engine.Graphics;
using Engine.Input;
using Engine.Media;

using Game;

namespace LanriZo.UI
{
    /// <summary>
    /// Focusable text box for <see cref="LanriZo.UI.MultiplayerChatDialog"/> input.
    /// </summary>
    internal sealed class ChatTextBoxWidget : Widget
    {
        private readonly BitmapFont m_font;
        /// <summary>
        /// Caret index in UTF-16 code units, from 0 to the text length. The editing code keeps it
        /// off the middle of a surrogate pair.
        /// </summary>
        private int m_caretPosition;
        private bool m_hasFocus;
        private string m_text = string.Empty;
        /// <summary>
        /// The cap counts UTF-16 code units, not characters, so an emoji uses two of the 200.
        /// </summary>
        private int m_maximumLength = 200;

        /// <summary>
        /// A negative component asks MeasureOverride for its default: 200 wide, or one font line
        /// plus 8 high.
        /// </summary>
        public Vector2 Size { get; set; } = new Vector2(-1f);

        public ChatTextBoxWidget(BitmapFont font)
        {
            this.m_font = font ?? throw new ArgumentNullException(nameof(font));
            ClampToBounds = true;
            IsHitTestVisible = true;
            TextColor = Color.White;
        }

        public Color TextColor { get; set; }

        /// <summary>
        /// Optional subtree to ignore when deciding whether a click hit a different widget.
        /// </summary>
        public Widget ClickExempt { get; set; }

        public string Text
        {
            get => this.m_text;
            set
            {
                // Null becomes empty, and an over-long value is cut to MaximumLength before it is
                // compared or stored.
                string normalized = value ?? string.Empty;
                if (normalized.Length > this.m_maximumLength)
                {
                    normalized = TruncateUtf16(normalized, this.m_maximumLength);
                }

                // An identical value returns early and leaves the caret untouched.
                if (string.Equals(normalized, this.m_text, StringComparison.Ordinal))
                {
                    return;
                }

                this.m_text = normalized;
                // Only a caret past the new end is pulled back. A caret inside the text keeps its
                // index even if the text before it changed.
                if (this.m_caretPosition > this.m_text.Length)
                {
                    this.m_caretPosition = this.m_text.Length;
                }
            }
        }

        public int MaximumLength
        {
            get => this.m_maximumLength;
            set
            {
                // Negative values become 0. A smaller cap cuts the current text through the Text
                // setter, which also clamps the caret.
                this.m_maximumLength = MathUtils.Max(value, 0);
                if (this.m_text.Length > this.m_maximumLength)
                {
                    this.Text = TruncateUtf16(this.m_text, this.m_maximumLength);
                }
            }
        }

        public int CaretPosition
        {
            get => this.m_caretPosition;
            // Values outside the text are clamped: -3 gives 0, and 99 on a 5-unit text gives 5.
            set => this.m_caretPosition = MathUtils.Clamp(value, 0, this.m_text.Length);
        }

        public bool HasFocus
        {
            get => this.m_hasFocus;
            set => this.m_hasFocus = value;
        }

        public event Action<ChatTextBoxWidget> Enter;

        public event Action<ChatTextBoxWidget> Escape;

        public override void Update()
        {
            // Without input there is no focus change and no editing this frame.
            WidgetInput input = this.Input;
            if (input == null)
            {
                return;
            }

            if (!this.m_hasFocus)
            {
                // Clicking the box focuses it; keysets still arrive only while focused.
                if (input.Click.HasValue)
                {
                    // Focus comes only from a click whose start point hit-tests to this widget
                    // itself. The frame then ends, so no text or key is read on the focusing
                    // frame.
                    Widget pressed = this.HitTestGlobal(input.Click.Value.Start);
                    if (pressed == this)
                    {
                        this.m_hasFocus = true;
                    }
                }

                return;
            }

            // Check focus loss before consuming control keys.
            if (input.Click.HasValue)
            {
                Widget pressed = this.HitTestGlobal(input.Click.Value.Start);
                // A click that lands on nothing hit-tests to null, which is never inside the
                // exempt subtree, so it also drops focus.
                if (pressed != this && !this.IsWithinExempt(pressed))
                {
                    this.m_hasFocus = false;
                    this.Escape?.Invoke(this);
                    return;
                }
            }

            // Prefer the per-frame entered-text queue.
            string entered = Keyboard.AcquireEnteredText();
            // When the entered-text queue delivers something, LastChar is cleared so the same
            // keystroke is not inserted a second time below.
            if (!string.IsNullOrEmpty(entered))
            {
                this.InsertPrintable(entered);
                input.LastChar = null;
            }

            // LastChar is only a fallback. Control characters such as backspace or return are
            // dropped here and handled as keys instead.
            if (input.LastChar.HasValue)
            {
                char typed = input.LastChar.Value;
                if (!char.IsControl(typed))
                {
                    this.Insert(typed.ToString());
                }

                input.LastChar = null;
            }

            // At most one key per frame reaches HandleKey, and the widget input is cleared after
            // it.
            if (input.LastKey.HasValue)
            {
                this.HandleKey(input.LastKey.Value);
                input.Clear();
            }

            // Runs on every focused frame, after both text and keys have been read.
            Keyboard.Clear();
        }

        /// <summary>
        /// Walks from the hit widget up through its parents. When ClickExempt is null no node
        /// inside the loop can match it, so the result is false.
        /// </summary>
        private bool IsWithinExempt(Widget hit)
        {
            Widget node = hit;
            while (node != null)
            {
                if (node == this.ClickExempt)
                {
                    return true;
                }

                node = node.ParentWidget;
            }

            return false;
        }

        /// <summary>
        /// Keys not listed here are ignored. Enter and Escape clear focus before invoking their
        /// event, so a handler already sees HasFocus as false.
        /// </summary>
        private void HandleKey(Key key)
        {
            switch (key)
            {
                case Key.BackSpace:
                    if (this.m_caretPosition > 0)
                    {
                        int remove = 1;
                        // Removes a whole surrogate pair when the caret sits right after one. For
                        // example, in "a" plus an emoji (length 3) with the caret at 3, units 2
                        // and 1 are low and high, so both go and the caret lands on 1.
                        if (this.m_caretPosition >= 2
                            && char.IsLowSurrogate(this.m_text[this.m_caretPosition - 1])
                            && char.IsHighSurrogate(this.m_text[this.m_caretPosition - 2]))
                        {
                            remove = 2;
                        }

                        this.m_text = this.m_text.Remove(this.m_caretPosition - remove, remove);
                        this.m_caretPosition -= remove;
                    }

                    break;

                case Key.Delete:
                    if (this.m_caretPosition < this.m_text.Length)
                    {
                        int remove = 1;
                        // Mirrors backspace on the side after the caret. The caret index does not
                        // change because the removed units lay after it.
                        if (this.m_caretPosition + 1 < this.m_text.Length
                            && char.IsHighSurrogate(this.m_text[this.m_caretPosition])
                            && char.IsLowSurrogate(this.m_text[this.m_caretPosition + 1]))
                        {
                            remove = 2;
                        }

                        this.m_text = this.m_text.Remove(this.m_caretPosition, remove);
                    }

                    break;

                case Key.LeftArrow:
                    this.m_caretPosition = MathUtils.Max(0, this.m_caretPosition - 1);
                    // Landing on a low surrogate after stepping left means the caret is inside a
                    // pair, so it steps once more. In "a" plus an emoji with the caret at 3, it
                    // moves to 2 and then to 1.
                    if (this.m_caretPosition > 0 && char.IsLowSurrogate(this.m_text[this.m_caretPosition]))
                    {
                        this.m_caretPosition--;
                    }

                    break;

                case Key.RightArrow:
                    this.m_caretPosition = MathUtils.Min(this.m_text.Length, this.m_caretPosition + 1);
                    // Stepping right past a high surrogate lands inside a pair, so the caret moves
                    // once more, from 1 to 2 and then to 3. At the end of the text, or with empty
                    // text, the bound check stops before the index is read.
                    if (this.m_caretPosition < this.m_text.Length
                        && char.IsHighSurrogate(this.m_text[this.m_caretPosition - 1]))
                    {
                        this.m_caretPosition++;
                    }

                    break;

                case Key.Home:
                    this.m_caretPosition = 0;
                    break;

                case Key.End:
                    this.m_caretPosition = this.m_text.Length;
                    break;

                case Key.Enter:
                    this.m_hasFocus = false;
                    this.Enter?.Invoke(this);
                    break;

                case Key.Escape:
                    this.m_hasFocus = false;
                    this.Escape?.Invoke(this);
                    break;
            }
        }

        /// <summary>
        /// Drops control characters from a whole entered-text string and inserts the rest in one
        /// call. An all-control string inserts nothing.
        /// </summary>
        private void InsertPrintable(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            StringBuilder accepted = new StringBuilder(value.Length);
            foreach (char character in value)
            {
                if (!char.IsControl(character))
                {
                    accepted.Append(character);
                }
            }

            if (accepted.Length == 0)
            {
                return;
            }

            this.Insert(accepted.ToString());
        }

        private void Insert(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // Text already at or over the cap accepts nothing.
            int spaceLeft = this.m_maximumLength - this.m_text.Length;
            if (spaceLeft <= 0)
            {
                return;
            }

            if (value.Length > spaceLeft)
            {
                // Cutting to the room left may drop one more unit to keep a pair whole. With 1
                // unit left, an emoji truncates to an empty string and the next check returns.
                value = TruncateUtf16(value, spaceLeft);
            }

            if (value.Length == 0)
            {
                return;
            }

            // Inserts at the clamped caret, then moves the caret past the inserted units.
            this.m_text = this.m_text.Insert(
                MathUtils.Clamp(this.m_caretPosition, 0, this.m_text.Length),
                value);
            this.m_caretPosition += value.Length;
        }

        /// <summary>
        /// Returns the text unchanged when it fits. Otherwise it keeps the first maximum units,
        /// minus one when the last kept unit is a high surrogate, so "a" plus an emoji with maximum
        /// 2 gives "a". A negative maximum is treated as 0.
        /// </summary>
        private static string TruncateUtf16(string text, int maximum)
        {
            if (text.Length <= maximum)
            {
                return text;
            }

            int result = MathUtils.Max(maximum, 0);
            if (result > 0 && char.IsHighSurrogate(text[result - 1]))
            {
                result--;
            }

            return text.Substring(0, result);
        }

        public override void MeasureOverride(Vector2 parentAvailableSize)
        {
            this.IsDrawRequired = true;
            // Default height is the glyph height times the font scale plus 8 px of padding.
            // IsDrawRequired is set just above so that Draw is called.
            this.DesiredSize = new Vector2(
                this.Size.X < 0f ? 200f : this.Size.X,
                this.Size.Y < 0f ? this.m_font.GlyphHeight * this.m_font.Scale + 8f : this.Size.Y);
        }

        public override void Draw(Widget.DrawContext dc)
        {
            Color color = this.TextColor * this.GlobalColorTransform;
            // Keeps 2 px of padding on each side. A box 4 px wide or narrower draws nothing, not
            // even the caret.
            float available = this.ActualSize.X - 4f;
            if (available <= 0f)
            {
                return;
            }

            string text = this.m_text;

            if (text.Length > 0)
            {
                this.m_font.MeasureText(text, Vector2.One, Vector2.Zero);
            }

            // Caret x offset from the start of the text at scale one. It is used both for
            // scrolling and for placing the caret.
            float caretX = this.m_font.CalculateCharacterPosition(
                text,
                this.m_caretPosition,
                Vector2.One,
                Vector2.Zero);
            float scrollOffset = 0f;
            // Scrolls only when the caret would pass the right edge, and then puts it exactly at x
            // = available. For example, width 204 and caretX 250 give an offset of 52, the text
            // starts at -50 and the caret draws at 200.
            if (caretX > available)
            {
                scrollOffset = caretX - available + 2f;
            }

            Vector2 textPosition = new Vector2(2f - scrollOffset, this.ActualSize.Y / 2f);

            FontBatch2D batch = dc.PrimitivesRenderer2D.FontBatch(
                this.m_font,
                1,
                DepthStencilState.None,
                null,
                null,
                SamplerState.LinearClamp);

            // Only vertices queued after this count are moved by TransformTriangles, which maps
            // widget-local positions to global ones.
            int startVertices = batch.TriangleVertices.Count;
            if (text.Length > 0)
            {
                batch.QueueText(
                    text,
                    textPosition,
                    0f,
                    color,
                    TextAnchor.VerticalCenter,
                    Vector2.One,
                    Vector2.Zero,
                    0f);
            }
            else if (this.m_hasFocus)
            {
                // The placeholder shows only in an empty, focused box, dimmed to 55 percent of the
                // text colour.
                batch.QueueText(
                    "Type a message...",
                    textPosition,
                    0f,
                    color * 0.55f,
                    TextAnchor.VerticalCenter,
                    Vector2.One,
                    Vector2.Zero,
                    0f);
            }

            batch.TransformTriangles(this.GlobalTransform, startVertices, -1);

            if (!this.m_hasFocus)
            {
                return;
            }

            // Blinks with a half-second period: visible for the first 0.25 s of each cycle and
            // hidden for the rest.
            bool isCaretVisible = MathUtils.Remainder(Time.RealTime, 0.5) < 0.25;
            if (!isCaretVisible)
            {
                return;
            }

            float drawnCaret = 2f + caretX - scrollOffset;
            // A caret outside the widget bounds is not drawn.
            if (drawnCaret < 0f || drawnCaret > this.ActualSize.X)
            {
                return;
            }

            FlatBatch2D flatBatch = dc.PrimitivesRenderer2D.FlatBatch(1, DepthStencilState.None, null, null);
            int flatVertices = flatBatch.TriangleVertices.Count;
            // A quad 1 px wide and one glyph height tall, centred vertically like the text.
            flatBatch.QueueQuad(
                new Vector2(drawnCaret, this.ActualSize.Y / 2f - this.m_font.GlyphHeight * 0.5f),
                new Vector2(drawnCaret + 1f, this.ActualSize.Y / 2f + this.m_font.GlyphHeight * 0.5f),
                0f,
                color);
            flatBatch.TransformTriangles(this.GlobalTransform, flatVertices, -1);
        }
    }
}

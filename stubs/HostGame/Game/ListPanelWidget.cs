// Stand-in for the host game's ListPanelWidget (members the mods call): a list of items, one button per item (named "Item0", "Item1", …).
using Engine;

namespace Game;

/// <summary>
/// Items lie in a plain vertical stack of fixed 400-wide buttons with no scrolling, unlike the
/// host's list panel, which scrolls.
/// </summary>
public class ListPanelWidget : StackPanelWidget
{
    private List<object> m_items = new();
    private bool m_widgetsDirty;
    private int? m_selectedItemIndex;

    public ListPanelWidget()
    {
        Direction = LayoutDirection.Vertical;
    }

    public float ItemSize { get; set; } = 48f;
    public Func<object, string> ItemToString { get; set; } = item => item?.ToString() ?? "";
    public ReadOnlyList<object> Items => new(m_items);
    public object? SelectedItem => m_selectedItemIndex.HasValue && m_selectedItemIndex.Value < m_items.Count ? m_items[m_selectedItemIndex.Value] : null;

    public event Action<object>? ItemClicked;

    public void AddItem(object item)
    {
        m_items.Add(item);
        m_widgetsDirty = true;
    }

    public void ClearItems()
    {
        m_items.Clear();
        m_widgetsDirty = true;
    }

    public override void MeasureOverride(Vector2 parentAvailableSize)
    {
        RebuildIfDirty();
        base.MeasureOverride(parentAvailableSize);
    }

    public override void Update()
    {
        RebuildIfDirty();
        for (int i = 0; i < Children.Count && i < m_items.Count; i++)
        {
            if (Children[i] is ButtonWidget button && button.IsClicked)
            {
                m_selectedItemIndex = i;
                ItemClicked?.Invoke(m_items[i]);
                return;
            }
        }
    }

    private void RebuildIfDirty()
    {
        if (!m_widgetsDirty) return;
        m_widgetsDirty = false;
        Children.Clear();
        for (int i = 0; i < m_items.Count; i++)
            Children.Add(new BevelledButtonWidget { Name = "Item" + i, Text = ItemToString(m_items[i]), Size = new Vector2(400f, ItemSize) });
    }
}

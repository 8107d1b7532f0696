// Stand-in for the host game's ListSelectionDialog (members the mods call): a title and a list; clicking an item hides the dialog and reports the item.
using System.Collections;

namespace Game;

public class ListSelectionDialog : Dialog
{
    private readonly Action<object> m_selectionHandler;
    private readonly ListPanelWidget m_list;

    public ListSelectionDialog(string title, IEnumerable items, float itemSize, Func<object, string> itemToString, Action<object> selectionHandler)
    {
        m_selectionHandler = selectionHandler;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "ListSelectionDialog.Title", Text = title ?? "", HorizontalAlignment = WidgetAlignment.Center });
        m_list = new ListPanelWidget { Name = "ListSelectionDialog.List", ItemSize = itemSize, ItemToString = itemToString, HorizontalAlignment = WidgetAlignment.Center };
        foreach (object item in items) m_list.AddItem(item);
        m_list.ItemClicked += item =>
        {
            DialogsManager.HideDialog(this);
            m_selectionHandler?.Invoke(item);
        };
        panel.Children.Add(m_list);
        Children.Add(panel);
    }
}

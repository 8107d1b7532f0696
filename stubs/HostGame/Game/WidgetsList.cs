// Stand-in for the host game's WidgetsList (members the mods call): the children of a container.
using System.Collections;

namespace Game;

public class WidgetsList : IEnumerable<Widget>
{
    private readonly ContainerWidget m_owner;
    private readonly List<Widget> m_widgets = new();

    public WidgetsList(ContainerWidget owner) { m_owner = owner; }

    public int Count => m_widgets.Count;
    public Widget this[int index] => m_widgets[index];

    public void Add(Widget widget) => Insert(m_widgets.Count, widget);

    public void Insert(int index, Widget widget)
    {
        if (widget.ParentWidget != null) throw new InvalidOperationException("Widget is already in a container.");
        m_widgets.Insert(index, widget);
        widget.ParentWidget = m_owner;
    }

    public void Remove(Widget widget)
    {
        if (m_widgets.Remove(widget)) widget.ParentWidget = null;
    }

    public void Clear()
    {
        foreach (Widget widget in m_widgets) widget.ParentWidget = null;
        m_widgets.Clear();
    }

    public bool Contains(Widget widget) => m_widgets.Contains(widget);
    public int IndexOf(Widget widget) => m_widgets.IndexOf(widget);

    /// <summary>Finds a descendant by name (children first, then deeper).</summary>
    public Widget Find(string name, bool throwOnError = true) => Find<Widget>(name, throwOnError);

    public T Find<T>(string name, bool throwOnError = true) where T : class
    {
        foreach (Widget widget in m_widgets)
            if (widget.Name == name && widget is T t) return t;
        foreach (Widget widget in m_widgets)
        {
            if (widget is ContainerWidget container)
            {
                T found = container.Children.Find<T>(name, false);
                if (found != null) return found;
            }
        }
        if (throwOnError) throw new InvalidOperationException("Widget \"" + name + "\" of type " + typeof(T).Name + " not found.");
        return null!;
    }

    public IEnumerator<Widget> GetEnumerator() => m_widgets.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

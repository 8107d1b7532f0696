// Stand-in for the host game's Widget (members the mods call): a node of the UI tree with a plain layout; nothing is drawn.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Engine;

namespace Game;

public partial class Widget
{
    private WidgetInput? m_input;

    public string Name { get; set; } = "";
    public object Tag { get; set; } = null!;
    public bool IsVisible { get; set; } = true;
    public bool IsEnabled { get; set; } = true;
    public bool IsHitTestVisible { get; set; } = true;
    public bool ClampToBounds { get; set; }
    public bool IsDrawRequired { get; set; }
    public Vector2 Margin { get; set; }
    public WidgetAlignment HorizontalAlignment { get; set; }
    public WidgetAlignment VerticalAlignment { get; set; }
    public Matrix LayoutTransform { get; set; } = Matrix.Identity;
    public Matrix RenderTransform { get; set; } = Matrix.Identity;
    public Color ColorTransform { get; set; } = Color.White;

    /// <summary>The size this widget asks for; set by MeasureOverride.</summary>
    public Vector2 DesiredSize { get; set; }
    /// <summary>The size given by the last layout pass.</summary>
    public Vector2 ActualSize { get; internal set; }
    /// <summary>Screen transform from the last layout pass (a translation to the widget's top-left corner).</summary>
    public Matrix GlobalTransform { get; internal set; } = Matrix.Identity;
    public Color GlobalColorTransform => ParentWidget is null ? ColorTransform : ParentWidget.GlobalColorTransform * ColorTransform;
    /// <summary>Product of the scales above; the stand-in lays out at scale 1.</summary>
    public float GlobalScale => ParentWidget?.GlobalScale ?? 1f;

    public ContainerWidget? ParentWidget { get; internal set; }
    internal Widget TreeRoot => ParentWidget?.TreeRoot ?? this;

    /// <summary>The input of the tree this widget is in; null while detached.</summary>
    public WidgetInput Input
    {
        get => m_input ?? ParentWidget?.Input!;
        set => m_input = value;
    }

    /// <summary>True when this widget and all its parents are visible.</summary>
    internal bool IsVisibleGlobally => IsVisible && (ParentWidget?.IsVisibleGlobally ?? true);

    public virtual void Update() { }
    public virtual void Draw(DrawContext dc) { }

    /// <summary>Sets DesiredSize; plain widgets keep what they were given.</summary>
    public virtual void MeasureOverride(Vector2 parentAvailableSize) { }

    /// <summary>Places the children inside ActualSize; plain widgets have none.</summary>
    public virtual void ArrangeOverride() { }

    public Vector2 WidgetToScreen(Vector2 p) => new(p.X + GlobalTransform.M41, p.Y + GlobalTransform.M42);
    public Vector2 ScreenToWidget(Vector2 p) => new(p.X - GlobalTransform.M41, p.Y - GlobalTransform.M42);

    public bool HitTest(Vector2 point)
    {
        Vector2 p = ScreenToWidget(point);
        return p.X >= 0f && p.Y >= 0f && p.X <= ActualSize.X && p.Y <= ActualSize.Y;
    }

    /// <summary>The topmost visible, hit-testable widget under a screen point, searched from the root of this widget's tree.</summary>
    public Widget HitTestGlobal(Vector2 point) => HitTestFrom(TreeRoot, point)!;

    private static Widget? HitTestFrom(Widget widget, Vector2 point)
    {
        if (!widget.IsVisible) return null;
        if (widget is ContainerWidget container)
        {
            for (int i = container.Children.Count - 1; i >= 0; i--)
            {
                Widget? hit = HitTestFrom(container.Children[i], point);
                if (hit != null) return hit;
            }
        }
        return widget.IsHitTestVisible && widget.HitTest(point) ? widget : null;
    }

    /// <summary>Gives this widget a size and position (top-left, in screen units) and arranges its children.</summary>
    internal void Arrange(Vector2 position, Vector2 size)
    {
        ActualSize = size;
        GlobalTransform = Matrix.CreateTranslation(new Vector3(position, 0f));
        ArrangeOverride();
    }

    /// <summary>Measures and arranges a whole tree inside a screen of the given size.</summary>
    internal static void LayoutWidget(Widget widget, Vector2 screenSize)
    {
        widget.MeasureOverride(screenSize);
        widget.Arrange(Vector2.Zero, screenSize);
    }

    /// <summary>Creates the widget an XML element names (its element name is the widget's class name), sets the properties its attributes name, and loads its child elements.</summary>
    public static Widget LoadWidget(object eventsTarget, XElement node, ContainerWidget parentWidget)
    {
        Type type = FindWidgetType(node.Name.LocalName) ?? throw new InvalidOperationException("Widget type \"" + node.Name.LocalName + "\" not found.");
        var widget = (Widget)Activator.CreateInstance(type)!;
        widget.LoadContents(eventsTarget, node);
        return widget;
    }

    /// <summary>Sets the properties the element's attributes name, then (for containers) loads its child elements as children.</summary>
    public virtual void LoadContents(object eventsTarget, XElement node)
    {
        foreach (XAttribute attribute in node.Attributes())
        {
            PropertyInfo? property = GetType().GetProperty(attribute.Name.LocalName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || !property.CanWrite) continue;
            property.SetValue(this, ParseValue(property.PropertyType, attribute.Value));
        }
        if (this is ContainerWidget container) container.LoadChildren(eventsTarget, node);
    }

    private static Type? FindWidgetType(string name)
    {
        Type? own = typeof(Widget).Assembly.GetType("Game." + name);
        if (own != null) return own;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            Type? found = assembly.GetTypes().FirstOrDefault(t => t.Name == name && typeof(Widget).IsAssignableFrom(t));
            if (found != null) return found;
        }
        return null;
    }

    private static object? ParseValue(Type type, string text)
    {
        float[] Floats() => text.Split(',').Select(s => float.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToArray();
        if (type == typeof(string)) return text;
        if (type == typeof(bool)) return bool.Parse(text);
        if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
        if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
        if (type.IsEnum) return Enum.Parse(type, text.Replace('|', ','));
        if (type == typeof(Vector2)) { float[] f = Floats(); return f.Length == 1 ? new Vector2(f[0]) : new Vector2(f[0], f[1]); }
        if (type == typeof(Color)) { float[] f = Floats(); return new Color((int)f[0], (int)f[1], (int)f[2], f.Length > 3 ? (int)f[3] : 255); }
        return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
    }
}

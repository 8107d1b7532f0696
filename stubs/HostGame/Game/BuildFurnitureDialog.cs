// Stand-in for the host game's BuildFurnitureDialog (members the mods call): names a new furniture design; the handler hears whether it was accepted.
using Engine.Input;

namespace Game;

public class BuildFurnitureDialog : Dialog
{
    /// <summary>The longest name the box takes.</summary>
    public const int MaxNameLength = 20;

    private readonly Action<bool> m_handler;
    private readonly TextBoxWidget m_name;
    private readonly ButtonWidget m_ok;
    private readonly ButtonWidget m_cancel;

    public BuildFurnitureDialog(FurnitureDesign design, FurnitureDesign sourceDesign, Action<bool> handler)
    {
        Design = design;
        SourceDesign = sourceDesign;
        m_handler = handler;
        var panel = new StackPanelWidget { Direction = LayoutDirection.Vertical, HorizontalAlignment = WidgetAlignment.Center, VerticalAlignment = WidgetAlignment.Center };
        panel.Children.Add(new LabelWidget { Name = "BuildFurnitureDialog.Title", Text = "Build Furniture", HorizontalAlignment = WidgetAlignment.Center });
        m_name = new TextBoxWidget { Name = "BuildFurnitureDialog.NameBox", Text = design?.Name ?? "", HasFocus = true, MaximumLength = MaxNameLength, HorizontalAlignment = WidgetAlignment.Center, Margin = new Engine.Vector2(0f, 10f) };
        panel.Children.Add(m_name);
        var buttons = new StackPanelWidget { Direction = LayoutDirection.Horizontal, HorizontalAlignment = WidgetAlignment.Center };
        m_ok = new BevelledButtonWidget { Name = "BuildFurnitureDialog.OkButton", Text = "OK", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        m_cancel = new BevelledButtonWidget { Name = "BuildFurnitureDialog.CancelButton", Text = "Cancel", Size = new Engine.Vector2(200f, 60f), Margin = new Engine.Vector2(6f, 0f) };
        buttons.Children.Add(m_ok);
        buttons.Children.Add(m_cancel);
        panel.Children.Add(buttons);
        Children.Add(panel);
    }

    public FurnitureDesign Design { get; }
    public FurnitureDesign SourceDesign { get; }

    /// <summary>The name box's text is the design's name (and the source design's, which it renames) at once.
    /// OK or Enter accepts, Cancel or Escape does not.</summary>
    public override void Update()
    {
        if (Design != null) Design.Name = m_name.Text;
        if (SourceDesign != null) SourceDesign.Name = m_name.Text;
        if (m_ok.IsClicked || Input.LastKey == Key.Enter) Dismiss(true);
        else if (m_cancel.IsClicked || Input.Cancel || Input.LastKey == Key.Escape) Dismiss(false);
    }

    /// <summary>Closes the dialog and reports the choice.</summary>
    public void Dismiss(bool accepted)
    {
        DialogsManager.HideDialog(this);
        m_handler?.Invoke(accepted);
    }
}

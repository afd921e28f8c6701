/*
 * The views bar's construction: the Views button opening the menu, the minimize-all box, and the
 * strip the minimized views' icons go in.
 */
namespace Nucleus.ModelEditor.UI;

public partial class ViewsBar
{
    public ViewsBar(Element parent, ViewHost host) : base(parent)
    {
        this.host = host;
        BorderSize = 0;
        SetPaintBorderEnabled(false);
        views = new ViewsBoxButton(this) { Dock = Dock.Left, Size = new(110, 0) };
        views.OnButtonClick += (_, _) => OpenMenu();
        minimizeAll = new MinimizeAllBox(this, host) { Dock = Dock.Left, Size = new(32, 0) };
        minimizeAll.SetTooltipText("Minimize all");
        minimizeAll.OnButtonClick += (_, _) => host.ToggleMinimizeAll();
        icons = new Panel(this) { Dock = Dock.Left, PaintBorderEnabled = false, PaintBackgroundEnabled = false };
    }

    private partial class MinimizedIcon
    {
        public MinimizedIcon(Element parent, View view) : base(parent) => this.view = view;
    }
}

/*
 * The base of the animation views (the dope sheet and the graph editor): a toolbar on top, a names
 * column on the left, a ruler with the frame numbers and the playhead over the keys area, and an
 * overlay over that area. It holds the horizontal pan and zoom (pixels per frame) and the rows'
 * vertical scroll, and rebuilds the channels when the active animation changes.
 */
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Common.Graphics;
using Nucleus.Types;
using Nucleus.UI;

namespace Nucleus.ModelEditor.UI;

public abstract class BaseTimelineView : View
{
    private const float RULER_HEIGHT = 28f;

    public Panel TopButtonPanel { get; }
    public Panel ButtonsAndNames { get; }
    public Panel KeyframeOverlay { get; }

    private float scrollOffset;
    private EditorAnimation? channelsFor;

    /// <summary>The rows' scroll, in pixels from the first row.</summary>
    public float ScrollOffset
    {
        get => scrollOffset;
        set => scrollOffset = Math.Clamp(value, 0f, MaxScrollOffset);
    }

    /// <summary>The horizontal pan in pixels: frame f is drawn at f * Zoom - FrameOffset + defaultXOffset.</summary>
    public double FrameOffset { get; set; }

    /// <summary>Pixels per frame.</summary>
    public double Zoom { get; set; } = 12;

    protected double defaultXOffset = 12;

    public Color FrameMarkerColor => new(90, 160, 255);

    public virtual bool LockDragDirection => true;
    protected virtual float MaxScrollOffset => 0f;
    protected virtual double ZoomLimit => 200;

    protected BaseTimelineView(Element parent) : base(parent)
    {
        TopButtonPanel = new Panel(this) { Dock = Dock.Top, Size = new Vector2F(0f, 34f) };
        ButtonsAndNames = new Panel(this) { Dock = Dock.Left, Size = new Vector2F(260f, 0f), DockPadding = RectangleF.TLRB(RULER_HEIGHT, 0f, 0f, 0f) };
        new Ruler(this) { Dock = Dock.Top, Size = new Vector2F(0f, RULER_HEIGHT), Clipping = true }.SetMouseInputEnabled(false);
        KeyframeOverlay = new Overlay(this) { Dock = Dock.Fill, Clipping = true };
        KeyframeOverlay.SetMouseInputEnabled(false);
        KeyframeOverlay.SetPaintBackgroundEnabled(false);
    }

    public virtual void CreateChannels() { }

    public double FrameToX(double frame) => frame * Zoom - FrameOffset + defaultXOffset;
    public double XToFrameExact(float x) => (x + FrameOffset - defaultXOffset) / Zoom;
    public double XToFrame(float x) => Math.Round(XToFrameExact(x));

    /// <summary>Frames between two labelled lines: 1, 2 or 5 times a power of ten, at least 60 pixels apart.</summary>
    public int CalcXMajorDivisions()
    {
        for (int power = 1; ; power *= 10)
            foreach (int step in new[] { power, power * 2, power * 5 })
                if (step * Zoom >= 60 || step >= 1_000_000)
                    return step;
    }

    /// <summary>Zooms so the frame under x stays under x.</summary>
    public void ZoomAround(double zoom, float x)
    {
        double frame = XToFrameExact(x);
        Zoom = Math.Clamp(zoom, 0.05, ZoomLimit);
        FrameOffset = frame * Zoom + defaultXOffset - x;
    }

    protected virtual void PaintTimeOverlay(float width, float height) { }
    protected virtual void PaintPanelOverlay(float width, float height) { }

    public static Image SetButtonImage(Button button, ITexture texture)
    {
        var image = new Image(button) { Dock = Dock.Fill, Texture = texture };
        image.SetMouseInputEnabled(false);
        return image;
    }

    protected override void OnThink()
    {
        ScrollOffset = scrollOffset;
        var animation = ModelEditor.Active.File.ActiveAnimation;
        if (animation != channelsFor)
        {
            channelsFor = animation;
            CreateChannels();
        }
    }

    private float PlayheadX => (float)FrameToX(ModelEditor.Active.File.Timeline.GetVisualPlayhead());

    /// <summary>The frame numbers and the playhead over the keys area.</summary>
    private class Ruler(BaseTimelineView view) : Panel(view)
    {
        public override void Paint(float width, float height)
        {
            int step = view.CalcXMajorDivisions();
            Graphics2D.SetDrawColor(ViewColors.TextDim);
            for (double frame = Math.Max(0, Math.Floor(view.XToFrameExact(0) / step) * step); ; frame += step)
            {
                float x = (float)view.FrameToX(frame);
                if (x > width) break;
                Graphics2D.DrawLine(x, height / 2, x, height);
                Graphics2D.DrawText(x + 3, 2, frame.ToString("0"), "Noto Sans", 14);
            }
            view.PaintTimeOverlay(width, height);
            Graphics2D.SetDrawColor(view.FrameMarkerColor);
            Graphics2D.DrawRectangle(view.PlayheadX - 1, 0, 3, height);
        }
    }

    private class Overlay(BaseTimelineView view) : Panel(view)
    {
        public override void Paint(float width, float height)
        {
            view.PaintPanelOverlay(width, height);
            var marker = view.FrameMarkerColor;
            Graphics2D.SetDrawColor(marker);
            float x = view.PlayheadX;
            Graphics2D.DrawLine(x, 0, x, height);
        }
    }
}

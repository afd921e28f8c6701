/*
 * Builds small toolbar and viewport controls that each paint themselves through Graphics2D,
 * loading their textures by path on every paint. ToolbarButtons extends any Button with a
 * left-docked ToolIcon and shifts the button text so it clears the icon. ViewportOptionsGrid keeps
 * three public bool arrays, one per column, which mouse releases toggle before raising Changed.
 * ZoomStrip creates its buttons and then a ZoomSlider with Dock.Fill, and every zoom control
 * routes through the EditorPanel's ZoomAt and reads its CameraZoom.
 */
using System;
using Nucleus.UI;
using Nucleus.Common;
using Nucleus.Common.Types;
using Nucleus.Common.Graphics;
using Nucleus.Core;
using Nucleus.Types;

namespace Nucleus.ModelEditor.UI;

public static class ToolbarButtons
{
	/// <summary>
	/// Returns the same button so it can be chained, as New does; the text padding of 26 pushes the
	/// label past the 18-wide icon and its margin.
	/// </summary>
	public static Button WithIcon( this Button button, string icon, bool dim = false )
	{
		_ = new ToolIcon( button, icon, dim ) { Dock = Dock.Left, Size = new Vector2F( 18 ), DockMargin = RectangleF.TLRB( 4, 6, 0, 4 ) };
		button.SetTextAlignment( Anchor.MiddleLeft );
		button.SetTextPadding( new Vector2F( 26, 0 ) );
		return button;
	}

	public static Button New( Element parent, string text, string icon )
		=> new Button( parent, default ) { Text = text }.WithIcon( icon );
}

// Icon drawn inside a button, fitted to its bounds keeping the aspect ratio; dimmed when requested.
public class ToolIcon : Panel
{
	private readonly string icon;
	private readonly bool dim;

	public ToolIcon( Element parent, string icon, bool dim ) : base( parent, default )
	{
		this.icon = icon;
		this.dim = dim;
		SetPassthru( true );
		SetPaintBackgroundEnabled( false );
		SetPaintBorderEnabled( false );
	}

	/// <summary>
	/// Fits the texture inside the bounds and centres it. With a 32x16 texture in an 18x18 area,
	/// aspect is 2, drawW = min(18, 36) = 18 and drawH = 9, so the image is drawn at y offset 4.5.
	/// </summary>
	public override void Paint( float width, float height )
	{
		Graphics2D.SetDrawColor( 255, 255, 255, dim ? 90 : 255 );
		var texture = CommonDependencies.textures.LoadTextureFromFile( icon );
		Graphics2D.SetTexture( texture );
		// Math.Max keeps a zero-height texture from dividing by zero.
		var aspect = (float)texture.GetWidth() / Math.Max( texture.GetHeight(), 1 );
		var drawW = MathF.Min( width, height * aspect );
		var drawH = drawW / aspect;
		Graphics2D.DrawTexturedRectangle( new Vector2F( (width - drawW) / 2, (height - drawH) / 2 ), new Vector2F( drawW, drawH ) );
	}
}

// Button label: mode-coloured glyph and label text, lit on hover.
public class ModeLabel : Button
{
	public ModeLabel( Element parent ) : base( parent, default ) { TextSize = 30; BorderSize = 0; }

	/// <summary>
	/// The background is drawn only while hovered, with alpha 30 when pressed and 15 otherwise.
	/// </summary>
	public override void PaintBackground( float width, float height )
	{
		if ( !IsHovered() ) return;
		Graphics2D.SetDrawColor( 255, 255, 255, IsDepressed() ? 30 : 15 );
		Graphics2D.DrawRectangle( 0, 0, width, height );
	}

	public override void PaintBorder( float width, float height ) { }

	/// <summary>
	/// Reads AnimationMode on every paint, so the glyph and text colour follow the current mode
	/// without an event. The 36-wide glyph sits at x 4, and the text at x 48 leaves an 8 gap after
	/// it.
	/// </summary>
	public override void Paint( float width, float height )
	{
		var animate = ModelEditor.Active.AnimationMode;
		var color = animate ? new Color( 255, 170, 70 ) : new Color( 80, 215, 235 );

		Graphics2D.SetDrawColor( 255, 255, 255 );
		Graphics2D.SetTexture( CommonDependencies.textures.LoadTextureFromFile( animate ? "models/mode_animate.png" : "models/mode_setup.png" ) );
		Graphics2D.DrawTexturedRectangle( new Vector2F( 4, (height - 36) / 2 ), new Vector2F( 36 ) );

		Graphics2D.SetDrawColor( ref color );
		Graphics2D.DrawText( new Vector2F( 48, height / 2 ), Text, FontName, TextSize, Anchor.MiddleLeft );
	}
}

// Compact 3x3 toggle grid for viewport options.
public class ViewportOptionsGrid : Panel
{
	/// <summary>
	/// Raised after every toggle with no arguments, so listeners re-read the arrays.
	/// </summary>
	public event System.Action Changed;

	/// <summary>
	/// Each array is one column indexed by row (0 Bones, 1 Images, 2 Others); the references are
	/// readonly but their contents are toggled in place.
	/// </summary>
	public readonly bool[] Selectable = { true, true, true };
	public readonly bool[] Visible = { true, true, true };
	public readonly bool[] ShowNames = { false, false, false };

	/// <summary>
	/// The label column and the header row are reserved before the cells; together with 4 of
	/// padding on each side, this is the "- 8" in the cell sizes.
	/// </summary>
	private const float LABEL_WIDTH = 64;
	private const float HEADER_HEIGHT = 20;

	public ViewportOptionsGrid( Element parent ) : base( parent, default )
	{
		DockPadding = RectangleF.TLRB( 4 );
	}

	private static readonly string[] rowNames = { "Bones", "Images", "Others" };
	private static readonly string[] columnIcons = { "models/select.png", "models/viseye.png", "models/nametag.png" };

	/// <summary>
	/// Any index other than 0 or 1 yields ShowNames, so callers keep col within 0..2.
	/// </summary>
	private bool[] Column( int i ) => i == 0 ? Selectable : (i == 1 ? Visible : ShowNames);

	/// <summary>
	/// Example: for bounds of 256x104, cellW = (256-64-8)/3 ≈ 61.3 and cellH = (104-20-8)/3 ≈ 25.3,
	/// so a point at (100, 40) gives col floor(32/61.3) = 0 and row floor(16/25.3) = 0. Floor
	/// rather than a cast keeps points just left of or above the grid at -1 instead of 0.
	/// </summary>
	private bool CellAt( Vector2F pos, out int row, out int col )
	{
		var b = GetRenderBounds();
		var cellW = (b.W - LABEL_WIDTH - 8) / 3;
		var cellH = (b.H - HEADER_HEIGHT - 8) / 3;
		col = (int)MathF.Floor( (pos.X - 4 - LABEL_WIDTH) / cellW );
		row = (int)MathF.Floor( (pos.Y - 4 - HEADER_HEIGHT) / cellH );
		return col >= 0 && col < 3 && row >= 0 && row < 3;
	}

	protected override bool MouseRelease( Element self, FrameState state, ButtonCode button )
	{
		// The release is consumed even when it falls outside every cell.
		if ( button != ButtonCode.Mouse1 || !CellAt( GetMousePos(), out var row, out var col ) ) return true;
		var column = Column( col );
		column[row] = !column[row];
		Changed?.Invoke();
		return true;
	}

	public override void Paint( float width, float height )
	{
		base.Paint( width, height );

		var cellW = (width - LABEL_WIDTH - 8) / 3;
		var cellH = (height - HEADER_HEIGHT - 8) / 3;

		int hoverRow = -1, hoverCol = -1;
		// CellAt writes row and col even when it returns false. For example, the pointer over the
		// "Bones" label gives row 0 and col -1, so both are reset and lighting happens only inside
		// a cell.
		if ( !IsHovered() || !CellAt( GetMousePos(), out hoverRow, out hoverCol ) ) { hoverRow = -1; hoverCol = -1; }

		// Column icons.
		for ( int c = 0; c < 3; c++ )
		{
			// x is the centre of column c; the 16-wide icon is drawn centred on it, 6 from the
			// top.
			var x = LABEL_WIDTH + 4 + c * cellW + cellW / 2;
			var lit = hoverCol == c;
			Graphics2D.SetDrawColor( lit ? 255 : 190, lit ? 255 : 190, lit ? 255 : 200 );
			Graphics2D.SetTexture( CommonDependencies.textures.LoadTextureFromFile( columnIcons[c] ) );
			Graphics2D.DrawTexturedRectangle( new Vector2F( x - 8, 6 ), new Vector2F( 16 ) );
		}

		// Row labels + cells.
		for ( int r = 0; r < 3; r++ )
		{
			// y is the centre of row r in the area below the header.
			var y = HEADER_HEIGHT + 4 + r * cellH + cellH / 2;
			var lit = hoverRow == r;
			Graphics2D.SetDrawColor( lit ? 235 : 165, lit ? 235 : 170, lit ? 240 : 180 );
			Graphics2D.DrawText( new Vector2F( 8, y ), rowNames[r], "Noto Sans", 17, Anchor.MiddleLeft );

			for ( int c = 0; c < 3; c++ )
			{
				var x = LABEL_WIDTH + 4 + c * cellW + cellW / 2;
				var selected = Column( c )[r];

				// The hovered cell gets a faint fill inset by 1 on each side.
				if ( hoverRow == r && hoverCol == c )
				{
					Graphics2D.SetDrawColor( 255, 255, 255, 20 );
					Graphics2D.DrawRectangle( x - cellW / 2 + 1, y - cellH / 2 + 1, cellW - 2, cellH - 2 );
				}

				// A set option shows a large bright dot (radius 3.5), and a cleared one shows a
				// small dim dot (radius 1.5).
				if ( selected )
				{
					Graphics2D.SetDrawColor( 220, 225, 235 );
					Graphics2D.DrawCircle( new Vector2F( x, y ), 3.5f );
				}
				else
				{
					Graphics2D.SetDrawColor( 110, 115, 125 );
					Graphics2D.DrawCircle( new Vector2F( x, y ), 1.5f );
				}
			}
		}
	}
}

// 1:1 / fit / zoom-in / zoom-out + vertical (logarithmic) zoom slider.
public class ZoomStrip : Panel
{
	private readonly EditorPanel editor;

	public ZoomStrip( EditorPanel editor ) : base( editor, default )
	{
		this.editor = editor;
		DockPadding = RectangleF.TLRB( 2 );

		// "+" multiplies by 1.25 and "−" divides by it, so one press of each returns to the same
		// zoom.
		Button( "1:1", Dock.Top, "Actual size", () => editor.ZoomAt( 1 ) );
		Button( "+", Dock.Top, "Zoom in", () => editor.ZoomAt( editor.CameraZoom * 1.25f ) );

		var fit = new FitButton( this ) { Dock = Dock.Bottom, Size = new Vector2F( 26 ), BorderSize = 0 };
		fit.TooltipText = "Fit to view (Home)";
		fit.OnButtonClick += ( _, _ ) => editor.FitToView();

		Button( "−", Dock.Bottom, "Zoom out", () => editor.ZoomAt( editor.CameraZoom / 1.25f ) );

		// Added after the docked buttons, with Dock.Fill.
		_ = new ZoomSlider( this, editor ) { Dock = Dock.Fill };
	}

	private Button Button( string text, Dock dock, string tip, System.Action click )
	{
		var button = new Button( this, text ) { Dock = dock, Size = new Vector2F( 26 ) };
		// Single-character labels ("+" and "−") get size 24, and "1:1" gets 16.
		button.TextSize = text.Length == 1 ? 24 : 16;
		button.BorderSize = 0;
		button.TooltipText = tip;
		button.OnButtonClick += ( _, _ ) => click();
		return button;
	}
}

// "Fit to view" glyph: four corner brackets drawn with lines.
public class FitButton : Button
{
	public FitButton( Element parent ) : base( parent, "" ) { }

	/// <summary>
	/// Each tuple holds a corner point inset by 7 and the inward x/y directions; two 5-long,
	/// 2-thick lines form the bracket. In a 26x26 button, the top-right corner is (19,7), with
	/// lines to (14,7) and (19,12).
	/// </summary>
	public override void Paint( float w, float h )
	{
		var col = IsHovered() ? new Color( 255, 255, 255 ) : new Color( 190, 195, 205 );
		Graphics2D.SetDrawColor( ref col );
		var inside = 7f; var len = 5f;
		var dirs = new[] { (inside, inside, 1, 1), (w - inside, inside, -1, 1), (inside, h - inside, 1, -1), (w - inside, h - inside, -1, -1) };
		foreach ( var d in dirs )
		{
			Graphics2D.DrawLine( d.Item1, d.Item2, d.Item1 + d.Item3 * len, d.Item2, 2 );
			Graphics2D.DrawLine( d.Item1, d.Item2, d.Item1, d.Item2 + d.Item4 * len, 2 );
		}
	}
}

// Vertical logarithmic zoom slider (zoom = k^t, so every step is the same ratio). Tick mark at 1x.
public class ZoomSlider : Panel
{
	private readonly EditorPanel editor;

	public ZoomSlider( Element parent, EditorPanel editor ) : base( parent, default )
	{
		this.editor = editor;
		SetPaintBackgroundEnabled( false );
		SetPaintBorderEnabled( false );
		TooltipText = "Zoom";
	}

	private const float PAD = 10;

	/// <summary>
	/// Maps zoom to a position from 0 to 1 on a log scale between 0.05 and 40. It is not clamped,
	/// so out-of-range zooms land off the track. ToT(1) = ln 20 / ln 800 ≈ 0.448.
	/// </summary>
	private static float ToT( float zoom ) => (MathF.Log( zoom ) - MathF.Log( 0.05f )) / (MathF.Log( 40 ) - MathF.Log( 0.05f ));
	/// <summary>
	/// Clamping pins the mouse beyond either end to 0.05 or 40. For example, t = 0.5 gives 0.05 ×
	/// √800 ≈ 1.41.
	/// </summary>
	private static float FromT( float t ) => MathF.Exp( MathF.Log( 0.05f ) + Math.Clamp( t, 0, 1 ) * (MathF.Log( 40 ) - MathF.Log( 0.05f )) );

	private void SetFromMouse()
	{
		var b = GetRenderBounds();
		// The y axis is inverted so the top of the track is the highest zoom; Math.Max guards a
		// slider shorter than its padding.
		var t = 1 - (GetMousePos().Y - PAD) / MathF.Max( b.H - PAD * 2, 1 );
		editor.ZoomAt( FromT( t ) );
	}

	protected override bool MouseClick( FrameState state, ButtonCode button )
	{
		if ( button == ButtonCode.Mouse1 ) SetFromMouse();
		return true;
	}

	/// <summary>
	/// A drag updates the zoom whatever the button.
	/// </summary>
	protected override bool MouseDrag( Element self, FrameState state, Vector2F delta )
	{
		SetFromMouse();
		return true;
	}

	public override void Paint( float width, float height )
	{
		var centreX = width / 2;
		var trackTop = PAD;
		var trackBottom = height - PAD;

		Graphics2D.SetDrawColor( 110, 115, 125 );
		Graphics2D.DrawLine( centreX, trackTop, centreX, trackBottom, 2 );

		// A tick at 1x, using the same mapping as the thumb.
		var oneX = trackBottom - ToT( 1 ) * (trackBottom - trackTop);
		Graphics2D.DrawLine( centreX - 5, oneX, centreX + 5, oneX, 1 );

		// The thumb follows CameraZoom, so zoom changes from the buttons also move it.
		var thumbY = trackBottom - ToT( editor.CameraZoom ) * (trackBottom - trackTop);
		var thumbColor = IsHovered() || IsDepressed() ? new Color( 255, 255, 255 ) : new Color( 200, 205, 215 );
		Graphics2D.SetDrawColor( ref thumbColor );
		Graphics2D.DrawCircle( new Vector2F( centreX, thumbY ), 5 );
	}
}

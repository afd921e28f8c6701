/*
 * Lays out the outliner view: a properties panel docked right with zero starting size and a
 * translucent dark background, and an outliner panel filling the rest.
 */
namespace Nucleus.ModelEditor;

using Nucleus.ModelEditor.UI;

public class OutlinerAndProperties : View
{
	public OutlinerPanel? Outliner;
	public PropertiesPanel Properties;
	public override string Name => "Outliner";

	public OutlinerAndProperties( Element parent ) : base( parent )
	{
		Properties = new PropertiesPanel( this );
		Properties.Size = new Vector2F( 0 );
		Properties.Dock = Dock.Right;
		Properties.SetPaintBackgroundEnabled( true );
		Properties.SetBgColor( new Color( 5, 7, 12, 200 ) );

		Outliner = new OutlinerPanel( this );
		Outliner.Dock = Dock.Fill;
	}
}

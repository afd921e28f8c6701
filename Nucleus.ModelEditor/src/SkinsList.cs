/*
 * Lists the model's skins, with one creation action that opens the new-skin dialog for the active
 * file and this model.
 */
using System.Collections.Generic;
using System.Numerics;
using Nucleus;
using Nucleus.Common.Files;
using Nucleus.Types;
using Nucleus.UI;
using Raylib_cs;

namespace Nucleus.ModelEditor; 

public class SkinsList : EditorList<EditorSkin> {
	
	public SkinsList() : base( "skin", "skins" ) { }


	public override void BuildOperators( Panel buttons, PreUIDeterminations determinations ) {
		PropertiesPanel.NewMenu( buttons, new List<PropertiesPanel.NewItemAction>( 1 ) {
			new PropertiesPanel.NewItemAction( "Skin", () => PropertiesPanel.NewSkinDialog( ModelEditor.Active.File, Model ) ),
		} );
	}
}

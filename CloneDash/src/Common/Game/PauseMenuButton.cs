using Nucleus.Common;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace CloneDash.Common.Game;
public class PauseMenuButton : Button {
	private Image iconImage;
	public PauseMenuButton (Element parent, string image) : base (parent) {
		// A null image gives a button with text only, and no layout is set aside for an icon.
		if (image != null) {
			iconImage = new Image(this);
			iconImage.Texture = CommonDependencies.textures.LoadTextureFromFile(image, true);
			iconImage.ImageOrientation = ImageOrientation.Cover;
			iconImage.ImagePadding = new(4);
			iconImage.Dock = Dock.Left;
		}
	}
	public override void Paint (float width, float height) {
		Color bgColorNoUnequal = GetBgColor();
		// The two colors passed in are the hover and pressed adjustments, which are mixed with the
		// base color.
		Color bgColor = MixColorBasedOnMouseState(this, bgColorNoUnequal, new(0,0.8f,2.4f,1), new(0,1.2f,0.6f,1));
		Color fgColor = MixColorBasedOnMouseState(this, GetFgColor(), new(0,0.8f,1.8f,1), new(0,1.2f,0.6f,1));

		Graphics2D.SetDrawColor(ref bgColor);
		Graphics2D.DrawRectangle(0, 0, width, height);
		// The measured size is unused; text is always drawn in white.
		Graphics2D.GetTextSize(Text, Font, TextSize);
		Graphics2D.SetDrawColor(255, 255, 255);

		// With an icon, the text's center shifts right by a quarter of the height, half the width of
		// the square icon, so it centers in the space beside the icon.
		Graphics2D.DrawText(new(width/2f + (iconImage is not null ? height/4f : 0f), height/2), Text, Font, TextSize, Anchor.Center);
	}

	protected override void PerformLayout (float width, float height) {
		base.PerformLayout(width, height);
		if (iconImage is not null) {
			// The icon is kept square, its width matching the button height.
			iconImage.Size = new(height, height);
		}
	}
}

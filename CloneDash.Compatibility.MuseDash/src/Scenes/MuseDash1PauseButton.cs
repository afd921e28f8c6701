/*
 * An element that paints neither background nor border and reports left clicks through the Clicked
 * callback.
 */
using Nucleus.Common.Input;
using Nucleus.Types;
using Nucleus.UI;
using CloneDash.Compatibility.Unity;
using System;
using System.Collections.Immutable;

namespace CloneDash.Scenes;

public class MuseDash1PauseButton : Element
{
	public Action Clicked;

	public MuseDash1PauseButton(Element parent) : base(parent)
	{
		SetPaintBackgroundEnabled(false);
		SetPaintBorderEnabled(false);
	}

	protected override bool MouseClick(FrameState state, ButtonCode button)
	{
		// Returning false leaves other buttons unhandled.
		if (button != ButtonCode.Left)
			return false;

		Clicked?.Invoke();
		return true;
	}
}

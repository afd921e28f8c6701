/*
 * Draws the level background during pre-render, but only while BackgroundVisibilityScreenEffect
 * reports visible. A texture override from the gamemode data takes precedence and is drawn at its
 * configured opacity. Otherwise the active scene, if there is one, renders its own background. The
 * component owns the override texture and disposes it.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.MD1_Compat.Game.Events;
using CloneDash.Scenes;
using Nucleus;
using Nucleus.Common.Graphics;
using Nucleus.Core;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1BackgroundComponent : IRhythmGamePreRenderer, IDisposable
{
	private readonly ITexture? backgroundOverride;
	private readonly float backgroundOverrideOpacity;
	private readonly ScreenEffectsComponent Effects;
	private MuseDash1ScenesComponent scenes;

	public MuseDash1BackgroundComponent(MD1_GamemodeData data, ScreenEffectsComponent effects, MuseDash1ScenesComponent scenes)
	{
		this.scenes = scenes;
		backgroundOverride = data.BackgroundTextureOverride;
		backgroundOverrideOpacity = data.BackgroundTextureOpacity;
		Effects = effects;
	}

	public void Dispose() => backgroundOverride?.Dispose();

	public void PreRender(FrameState frameState)
	{
		float width = EngineCore.GetWindowWidth();
		float height = EngineCore.GetWindowHeight();

		if (Effects.Get<BackgroundVisibilityScreenEffect>().Visible)
		{
			if (backgroundOverride != null)
			{
				backgroundOverride.Download();

				Graphics2D.SetTexture(backgroundOverride);
				// Opacity maps to alpha; for example, 0.5 gives (int)127.5 = 127.
				Graphics2D.SetDrawColor(255, 255, 255, (int)(255 * backgroundOverrideOpacity));

				// The quad is 1.5× the window size times GlobalScale, and it is centered on the
				// origin.
				float w = width * MuseDash1Gamemode.GlobalScale * 1.5f;
				float h = height * MuseDash1Gamemode.GlobalScale * 1.5f;
				Graphics2D.DrawTexturedRectangle(w / -2, h / -2, w, h);
			}
			else
			{
				if(scenes.HasActiveScene(out IMuseDash1SceneInstance? scene))
					scene.RenderBackground();
			}
		}
	}
}

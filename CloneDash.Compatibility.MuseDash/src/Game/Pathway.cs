/*
 * One lane of the playfield: drawn as a frame in the lane's colour round its judgement point in
 * the active scene.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Scenes;
using Nucleus.Core;
using Nucleus.Entities;

namespace CloneDash.Game;

public class Pathway(PathwaysComponent pathways, MuseDash1ScenesComponent scenes, PathwayId pathway) : Entity
{
	/// <summary>The frame's size and line width, in world units.</summary>
	public const float SIZE = 1, LINE = 0.05f;

	public readonly PathwayId Id = pathway;

	public void Render()
	{
		var at = scenes.GetPathwayPosition(Id) + scenes.GetPathwayRenderOffset(Id);
		Graphics2D.SetDrawColor(pathways.Layout[Id].Color);
		Graphics2D.DrawRectangleOutline(at.X - SIZE / 2, at.Y - SIZE / 2, SIZE, SIZE, LINE);
	}
}

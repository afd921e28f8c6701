/*
 * Draws the playfield each frame, and when loaded creates one Pathway entity for each entry in the
 * pathway layout. Render flushes the pending batch and turns off depth testing, depth writes and
 * backface culling. It then draws the pathways, notes, below-entity battle effects, the boss and,
 * pathway by pathway, the remaining entities, so later steps appear over earlier ones. Each entity
 * draw pushes a colour blend, flushes the batch and pops the blend, so the dead-entity setting can
 * tint dead entities or skip them.
 */
using System;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.MD1_Compat.Game.Events;
using CloneDash.Settings;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Engine;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using Raylib_cs;

namespace CloneDash.Game;

public class MuseDash1PlayfieldComponent(
	MuseDash1BattleFXComponent battleFX,
	MuseDash1ChartComponent chart,
	ScreenEffectsComponent effects,
	MuseDash1HudComponent hud,
	RhythmGameLevel level,
	PathwaysComponent pathways) : IRhythmGameComponent, IRhythmGameBackgroundPreRenderer, IRhythmGameRenderer {
	public Pathway[] Pathways { get; private set; } = [];

	private PathwayLayout Layout => pathways.Layout;

	public void ConditionallyRenderVisibleEntities(FrameState frameState, Predicate<DashEnemy> enemyPredicate,
		Span<DashEnemy> visibleEnemies) {
		DeadEntityVisibility deadVis = GameSettings.DeadEntityVisibility;

		foreach (DashEnemy ent in visibleEnemies)
			if (enemyPredicate(ent))
				RenderVisibleEntity(frameState, ent, deadVis);
	}

	public void ConditionallyRenderVisibleEntities(FrameState frameState, PathwaySet exactPathways,
		Span<DashEnemy> visibleEnemies) {
		DeadEntityVisibility deadVis = GameSettings.DeadEntityVisibility;

		foreach(DashEnemy ent in visibleEnemies)
			if(ent.Type != MuseDash1EntityType.NOTE && ent.Pathway == exactPathways)
				RenderVisibleEntity(frameState, ent, deadVis);
	}

	public Pathway GetPathway(PathwayId pathway) => Pathways[pathway.Index];
	/// <summary>
	/// An enemy's pathway set is reduced to its primary pathway before indexing into Pathways,
	/// which stays empty until Load runs.
	/// </summary>
	public Pathway GetPathway(DashEnemy ent) => GetPathway(pathways.PrimaryPathway(ent.Pathway));

	public void Load() {
		// Slot i holds the pathway built from PathwayAt(i), so a PathwayId index maps straight to
		// its layout position.
		Pathways = new Pathway[Layout.Count];
		for(int i = 0; i < Layout.Count; i++)
			Pathways[i] = level.Add(ActivatorUtilities.CreateInstance<Pathway>(level, Layout.PathwayAt(i)));
	}

	public void PreRenderBackground(FrameState frameState) {
		// The boss position is reset on every background pass, before Render draws the boss.
		chart.Boss.Position = new(0f, 2.25f);
	}

	public void Render(FrameState frameState) {
		Rlgl.DrawRenderBatchActive();

		Rlgl.DisableDepthTest();
		Rlgl.DisableDepthMask();
		Rlgl.DisableBackfaceCulling();

		hud.UI?.PreRenderWorldspace();

		foreach (Pathway pathway in Pathways)
			pathway.Render();

		var hideNotes = effects.Get<NoteVisibilityScreenEffect>();
		Span<DashEnemy> visibleEnemies = chart.EnemyManager.GetLastVisible();

		// Both entity passes depend on the note-visibility screen effect; when it is not visible,
		// notes, boss and entities are skipped while pathways and battle effects still draw.
		if (hideNotes.Visible)
			ConditionallyRenderVisibleEntities(frameState, x => x.Type == MuseDash1EntityType.NOTE, visibleEnemies);

		battleFX.RenderBelowEntities();

		if (hideNotes.Visible) {
			chart.Boss.Render();

			for(int i = 0; i < Layout.Count; i++)
				ConditionallyRenderVisibleEntities(frameState, Layout.PathwayAt(i).AsSet, visibleEnemies);
		}

		level.AddDebugString("Visible Entities", chart.EnemyManager.GetLastVisible().Length);
		level.AddDebugString("Active Effects", effects.GetActiveEffects());

		Rlgl.DrawRenderBatchActive();
	}

	public void Reset() {
		
	}

	public bool ShouldFreezeNoteAnimations() {
		return effects.Get<NoteFreezeScreenEffect>().Value >= 1d;
	}
	
	private void RenderVisibleEntity(FrameState frameState, DashEnemy ent, DeadEntityVisibility deadVis) {
		// The Hidden case returns before any push, so no pop is needed; every other path pushes
		// exactly one blend, which the pop below removes.
		if(ent.Dead) {
			switch(deadVis) {
				default:
					Model4System.PushRenderBlend(new(255, 255, 255));
					break;
			
				case DeadEntityVisibility.FadedColor:
					Model4System.PushRenderBlend(new(70, 70, 70));
					break;
			
				case DeadEntityVisibility.Hidden:
					return;
			}
		}
		
		if(!ent.Dead)
			Model4System.PushRenderBlend(new(255, 255, 255));

		ent.Render(frameState);
		Rlgl.DrawRenderBatchActive();
		Model4System.PopRenderBlend();
	}
}

/*
 * Loads chart entities as the base chart component does, but turns every single-type enemy that
 * would provide fever into an avoidable one, which changes how it is judged and rewarded.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Game.Statistics;
using CloneDash.Scenes;
using Nucleus;

namespace CloneDash.Game;

public class MuseDash1TouhouChartComponent(Conductor conductor,
	MD1_GamemodeData data,
	GameEventManager events,
	HitsoundComponent hitsounds,
	RhythmGameLevel level,
	ResultComponent results,
	MuseDash1ScenesComponent scenes,
	ScrollComponent scroll,
	StatisticsData stats) : MuseDash1ChartComponent(conductor, data, events, hitsounds, level, results, scenes, scroll, stats) {
	public override DashEnemy LoadEntity(MD1_SongChartEntity ChartEntity) {
		DashEnemy? entity = base.LoadEntity(ChartEntity);
		// Entities the base loader rejects stay null.
		if(entity is null) return null;
		if(entity.Interactivity == EntityInteractivity.PROVIDES_FEVER && entity.Type == MuseDash1EntityType.SINGLE)
			entity.Interactivity = EntityInteractivity.AVOIDABLE;

		return entity;
	}
}

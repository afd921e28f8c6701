/*
 * Hands a note its fifteen collaborators as one sealed positional record, passed as a single
 * value.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game.Statistics;
using CloneDash.Scenes;

namespace CloneDash.Game;

/// <summary>
/// Equality compares every member in turn; a with-expression copies the record yet shares the same
/// component objects.
/// </summary>
public sealed record DashEnemyComponents(
    MuseDash1CharacterComponent Character,
    MuseDash1ChartComponent Chart,
    ComboComponent Combo,
    Conductor Conductor,
    HealthComponent Health,
    MuseDash1HudComponent Hud,
    MuseDash1JudgeComponent Judge,
    MashComponent Mash,
    INoteRules<DashEnemy> NoteRules,
    PathwaysComponent Pathways,
    MuseDash1PlayfieldComponent Playfield,
    MuseDash1RulesComponent Rules,
    MuseDash1ScenesComponent Scenes,
    ScrollComponent Scroll,
    StatisticsData Stats);

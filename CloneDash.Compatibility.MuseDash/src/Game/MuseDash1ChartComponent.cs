/*
 * Loads a Muse Dash 1 chart into live enemies and timed events, then advances both each frame from
 * the conductor's clock. Load registers scene changes, builds the boss and every loaded entity for
 * each scene, pairs notes that fall at the same time, and sorts Events by time. Think rebuilds
 * both time-chunked managers at Conductor.Time, marks the end of the chart once the last note has
 * passed, and then activates or deactivates the visible events. ActiveEvents and HandledEvents
 * carry event state across frames, and only Reset clears them.
 */
using System;
using System.Collections.Generic;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Scenes;
using CloneDash.Game.Entities;
using CloneDash.Game.Events;
using CloneDash.Game.Statistics;
using CloneDash.Scenes;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Entities;
using Nucleus.Types;

namespace CloneDash.Game;

[MarkForStaticConstruction]
public class MuseDash1ChartComponent : IRhythmGameComponent, IRhythmGameThinker {
  public static readonly ConVar md1_debugevents = new("md1_debugevents", "0", FCvar.None, "Prints event debugging to console.");
  /// <summary>
  /// Events currently running. An event stays here from its activation test until its deactivation
  /// test passes.
  /// </summary>
  public HashSet<DashEvent> ActiveEvents = [];
  private readonly Conductor Conductor;
  public Boss? Boss { get; private set; }
  public readonly TimeBasedChunkedManager<DashEnemy> EnemyManager = new();
  public int EnemySortIndexCounter = 0;
  public readonly TimeBasedChunkedManager<DashEvent> EventManager = new();
  public int EventSortIndexCounter = 0;
  private readonly MD1_GamemodeData data;
  private readonly GameEventManager events;
  private readonly HitsoundComponent Hitsounds;
  public readonly List<DashEvent> Events = [];

  /// <summary>
  /// Events that have already run. Once an event is here, IterateEvents never activates it again
  /// until Reset clears the set, even after a seek back.
  /// </summary>
  public readonly HashSet<DashEvent> HandledEvents = [];
  private readonly RhythmGameLevel level;
  private readonly ResultComponent Results;
  /// <summary>
  /// Queues of newly loaded items that still need their visuals built. BuildQueues drains both
  /// queues.
  /// </summary>
  private readonly List<DashEnemy> ReadyToBuildEntities = [];
  private readonly List<DashEvent> ReadyToBuildEvents = [];
  private readonly MuseDash1ScenesComponent scenes;
  private readonly ScrollComponent Scroll;
  private readonly StatisticsData Stats;
  /// <summary>
  /// Scene-change events in the order they were loaded, led by the scene-0 entry that Load inserts.
  /// GetSceneAtTime depends on this order rising by time.
  /// </summary>
  private readonly List<SceneChange> sceneChanges = [];
  private DashEventComponents? eventComponents;

  public MuseDash1ChartComponent(Conductor conductor, MD1_GamemodeData data, GameEventManager events, HitsoundComponent hitsounds, RhythmGameLevel level, ResultComponent results, MuseDash1ScenesComponent scenes, ScrollComponent scroll, StatisticsData stats) {
    Conductor = conductor;
    this.data = data;
    this.events = events;
    Hitsounds = hitsounds;
    this.level = level;
    Results = results;
    this.scenes = scenes;
    Scroll = scroll;
    Stats = stats;
  }

  /// <summary>
  /// Activation always adds the event to ActiveEvents and calls Activate. Debug logging is skipped
  /// while the level is seeking, so a seek does not flood the console.
  /// </summary>
  public void ActivateEvent(DashEvent ev) {
    ActiveEvents.Add(ev);
    ev.Activate();
    if (md1_debugevents.GetBool() && !level.IsSeeking && ev.ShouldDebug())
      Logs.Info($"Event {ev.GetType().Name} on at {Conductor.Time:0.000} (time {ev.Time:0.000}, length {ev.Length:0.000})");
  }

  public void DeactivateEvent(DashEvent ev) {
    // Marking the event handled before removing it keeps it from being activated again by a later
    // IterateEvents pass.
    HandledEvents.Add(ev);
    _ = ActiveEvents.Remove(ev);
    ev.Deactivate();
    if (md1_debugevents.GetBool() && !level.IsSeeking && ev.ShouldDebug())
      Logs.Info($"Event {ev.GetType().Name} off at {Conductor.Time:0.000}");
  }

  /// <summary>
  /// Scans from the newest change back to the oldest and returns the scene of the first change
  /// whose Time has been reached. For example, with changes at 30 and 60, a time of 45 skips 60 and
  /// picks the change at 30. If no entry qualifies, it falls back to scene 0.
  /// </summary>
  public IMuseDash1SceneInstance GetSceneAtTime(double time) {
    for (int i = sceneChanges.Count - 1; i >= 0; i--) {
      SceneChange sceneChange = sceneChanges[i];
      if (time >= sceneChange.Time)
        return scenes.GetAllScenes()[sceneChange.ArrayIdx];
    }

    return scenes.GetAllScenes()[0];
  }

  public void IterateEvents() {
    // Only events in the chunk window from the latest EventManager.Rebuild are checked. An event
    // activated on one call can be deactivated no earlier than the next call.
    Span<DashEvent> lastVisible = EventManager.GetLastVisible();
    for (int i = 0; i < lastVisible.Length; i++) {
      DashEvent ev = lastVisible[i];
      if (ActiveEvents.Contains(ev)) {
        if (shouldDeactivateEvent(ev)) {
          DeactivateEvent(ev);
        }
      } else if (!HandledEvents.Contains(ev) && shouldActivateEvent(ev)) {
        ActivateEvent(ev);
      }
    }
  }

  public void Load() {
    Boss = level.Component<Boss>();
    eventComponents = level.Component<DashEventComponents>();
    // Scene changes from the chart are used only when no scene mod is active. A change whose scene
    // cannot be added or found is dropped.
    if (SceneMod.Instance.GetActive() == null) {
      foreach (var desc in data.SceneChanges) {
        var scene = SceneMod.Instance.GetDescriptorByUID(desc.SceneUID);
        var gameplayPos = scenes.AddOrGetScene(scene);
        if (gameplayPos != null) {
          var sceneChange = new SceneChange(eventComponents, gameplayPos.GetSceneArrayIndex());
          Events.Add(sceneChange);
          ReadyToBuildEvents.Add(sceneChange);
          sceneChange.Time = desc.Time;
          EventManager.Add(sceneChange);
          sceneChanges.Add(sceneChange);
        }
      }
    }

    // This entry always maps to scene 0. It goes first, so the backwards scan in GetSceneAtTime
    // reaches it only when no chart change is due yet.
    sceneChanges.Insert(0, new SceneChange(eventComponents, 0));
    // Entities and events must be loaded before BuildQueues builds them for every registered
    // scene, including scenes just added by chart changes. Linking and sorting come last, once all
    // notes and events exist.
    using (StaticSequentialProfiler.StartStackFrame("Load Enemies")) {
      Boss.PreBuildVisuals();
      foreach (var posi in scenes.GetAllScenes())
        Boss.BuildForScene(posi);

      foreach (var ChartEntity in data.Entities)
        LoadEntity(ChartEntity);

      foreach (var ChartEvent in data.Events)
        LoadEvent(ChartEvent);

      BuildQueues();
      Boss.PreBuildVisuals();
      foreach (var posi in scenes.GetAllScenes())
        Boss.BuildForScene(posi);

      BuildQueues();
      LinkSameTimeNotes();
      Events.Sort((x, y) => x.Time.CompareTo(y.Time));
    }
  }

  /// <summary>
  /// Returns null and logs the type when no enemy class handles it. Otherwise it copies the chart
  /// fields, registers the enemy with the stats, the build queue and the enemy manager, and returns
  /// it.
  /// </summary>
  public virtual DashEnemy? LoadEntity(MD1_SongChartEntity ChartEntity) {
    Interlude.Spin(null, "Loading entities...");
    if (!DashEnemy.TryCreateFromType(this, level, ChartEntity.Type, out var dashEnemy, ChartEntity.DoubleHit)) {
      Console.WriteLine("No load entity handler for type " + ChartEntity.Type);
      return null;
    }

    dashEnemy.Pathway = ChartEntity.Pathway;
    dashEnemy.EnterDirection = ChartEntity.EnterDirection;
    dashEnemy.Variant = ChartEntity.Variant;
    dashEnemy.HitTime = ChartEntity.HitTime;
    dashEnemy.ShowTime = ChartEntity.ShowTime;
    dashEnemy.Length = ChartEntity.Length;
    dashEnemy.Speed = ChartEntity.Speed;
    dashEnemy.Dt = ChartEntity.Dt;
    dashEnemy.Layer = ChartEntity.Layer;
    // A Dt of zero or less counts as 1. For example, Dt 0.5 gives 13.87 / 0.5 = 27.74, and Dt 0
    // gives 13.87.
    dashEnemy.ScrollSpeed = 13.87 / (ChartEntity.Dt <= 0 ? 1 : ChartEntity.Dt);
    dashEnemy.Flipped = ChartEntity.Flipped;
    dashEnemy.Blood = ChartEntity.Blood;
    // After-hit ranges come from the Left fields and before-hit ranges from the Right fields, each
    // great range including its perfect range. For example, LeftPerfect 0.05 and LeftGreat 0.08
    // give PostGreatRange 0.13.
    dashEnemy.PostGreatRange = (float)(ChartEntity.LeftPerfectRange + ChartEntity.LeftGreatRange);
    dashEnemy.PostPerfectRange = (float)ChartEntity.LeftPerfectRange;
    dashEnemy.PreGreatRange = (float)(ChartEntity.RightPerfectRange + ChartEntity.RightGreatRange);
    dashEnemy.PrePerfectRange = (float)ChartEntity.RightPerfectRange;
    // This is called only after the chart fields have been copied onto the enemy, so GetRemap
    // receives a fully filled note.
    dashEnemy.SetTimeRemap(Scroll.GetRemap(dashEnemy));
    if (dashEnemy is SustainBeam sustain)
      sustain.Curve = ChartEntity.Curve;

    dashEnemy.FeverGiven = ChartEntity.Fever;
    dashEnemy.DamageTaken = ChartEntity.Damage;
    dashEnemy.ScoreGiven = ChartEntity.Score;
    dashEnemy.HealthGiven = ChartEntity.Health;
    dashEnemy.RelatedToBoss = ChartEntity.RelatedToBoss;
    dashEnemy.BossAction = ChartEntity.BossAction;

    dashEnemy.RendersItself = false;
    dashEnemy.DebuggingInfo = ChartEntity.DebuggingInfo;
    Stats.RegisterEnemy(dashEnemy);
    ReadyToBuildEntities.Add(dashEnemy);
    EnemyManager.Add(dashEnemy);
    return dashEnemy;
  }


  public void LoadEvent(MD1_SongChartEvent ChartEvent) {
    Interlude.Spin(null, "Loading events...");
    var ev = DashEvent.CreateFromType(eventComponents, ChartEvent.Type);

    ev.Time = ChartEvent.Time;
    ev.Length = ChartEvent.Length;
    ev.Score = ChartEvent.Score;
    ev.Fever = ChartEvent.Fever;
    ev.Damage = ChartEvent.Damage;
    ev.BossAction = ChartEvent.BossAction;
    ev.Dt = ChartEvent.Dt;
    ev.LeftGreatRange = ChartEvent.LeftGreatRange;
    ev.LeftPerfectRange = ChartEvent.LeftPerfectRange;
    ev.RightGreatRange = ChartEvent.RightGreatRange;
    ev.RightPerfectRange = ChartEvent.RightPerfectRange;
    ev.Speed = ChartEvent.Speed;

    Events.Add(ev);
    ReadyToBuildEvents.Add(ev);
    EventManager.Add(ev);

    // A flashbang event is also registered with the flashbang screen effect, in addition to being
    // scheduled as an event.
    if (ev is MD1_Compat.Game.Events.FlashbangEffect flashEvent) {
      var effect = eventComponents.Effects.Get<MD1_Compat.Game.Events.FlashbangScreenEffect>();
      effect.AddFlashbang(flashEvent);
    }
  }

  /// <summary>
  /// Resets every DashEnemy in the level and the boss. Clearing both event sets lets every event
  /// trigger again, and events still active are dropped without their Deactivate being called.
  /// </summary>
  public void Reset() {
    foreach (Entity entity in level.Entities) {
      if (entity is DashEnemy dashEnemy) {
        dashEnemy.Reset();
      }
    }

    Boss.Reset();
    ActiveEvents.Clear();
    HandledEvents.Clear();
  }

  public void Think(FrameState frameState) {
    EnemyManager.Rebuild(Conductor.Time);
    EventManager.Rebuild(Conductor.Time);

    var lastNote = EnemyManager.GetLast();
    // The last note counts as passed once its judgement hit time plus its length is behind the
    // clock. The LastNoteHit guard keeps the full-combo check to a single run.
    if (lastNote != null && lastNote.GetJudgementHitTime() + lastNote.Length < Conductor.Time && !Results.LastNoteHit) {
      Results.MarkLastNoteHit();

      // Check for full combo
      if (Stats.CalculateFullCombo()) {
        Logs.Info("Full combo achieved.");
        Hitsounds.Play(SceneSound.Skill);
        events.Fire(new FullComboGameEvent());
      }
    }

    IterateEvents();
  }

  /// <summary>
  /// Builds the pending entities' visuals once, then builds them for each scene. After that it
  /// builds the pending events, and both queues end up empty.
  /// </summary>
  private void BuildQueues() {
    foreach (var entity in ReadyToBuildEntities) {
      entity?.PreBuildVisuals();
    }

    foreach (var posi in scenes.GetAllScenes()) {
      foreach (var entity in ReadyToBuildEntities) {
        entity?.BuildForScene(posi);
      }
    }

    ReadyToBuildEntities.Clear();

    foreach (var ev in ReadyToBuildEvents)
      ev.Build();

    ReadyToBuildEvents.Clear();

    if (ReadyToBuildEntities.Count != 0)
      BuildQueues();
  }

  private bool IsAirSide(DashEnemy note)
    => data.Layout.IsAirSide(data.Layout.Clamp(note.Pathway).First);

  // Only notes that occupy a single lane and are of the listed kinds are paired.
  private bool IsSameTimeCandidate(DashEnemy note)
    => data.Layout.Clamp(note.Pathway).Count == 1
       && ((int)note.Type & 1575) != 0;

  // Pairs simultaneous notes that sit on opposite sides.
  private void LinkSameTimeNotes() {
    // Notes are grouped by exact HitTime equality, so times that differ by even a tiny fraction
    // land in different groups.
    Dictionary<double, List<DashEnemy>> byTime = [];
    foreach (var note in EnemyManager.GetAll()) {
      if (!IsSameTimeCandidate(note)) continue;
      if (!byTime.TryGetValue(note.HitTime, out var list))
        byTime[note.HitTime] = list = [];
      list.Add(note);
    }

    foreach (var group in byTime.Values) {
      foreach (var note in group)
        foreach (var other in group) {
          // Every air-side note is linked to every ground-side note in the same group, in both
          // directions. If several opposite DoubleHitEnemy notes share a time, the last one
          // iterated becomes the Partner.
          if (IsAirSide(note) == IsAirSide(other)) continue; // also skips self and clones
          note.SameTimeNotes.Add(other);
          if (note is DoubleHitEnemy double_ && other is DoubleHitEnemy partner)
            double_.Partner = partner;
        }
    }
  }

  /// <summary>
  /// With Time 10 and Length 2, an AtTimeMinusLength event turns on at 8, and an AtTime event turns
  /// on at 10. Any other trigger type never activates here.
  /// </summary>
  private bool shouldActivateEvent(DashEvent ev)
    => ev.TriggerType switch {
      EventTriggerType.AtTimeMinusLength => Conductor.Time >= ev.Time - ev.Length,
      EventTriggerType.AtTime => Conductor.Time >= ev.Time,
      _ => false
    };

  /// <summary>
  /// Continuing the same example, AtTimeMinusLength turns off at 10 and AtTime turns off at 12. The
  /// active window is [Time−Length, Time) or [Time, Time+Length).
  /// </summary>
  private bool shouldDeactivateEvent(DashEvent ev)
    => ev.TriggerType switch {
      EventTriggerType.AtTimeMinusLength => Conductor.Time >= ev.Time,
      EventTriggerType.AtTime => Conductor.Time >= ev.Time + ev.Length,
      _ => false
    };
}

/*
 * Connects game events and per-frame state to the scene-created HUD of the MuseDash 1 gamemode.
 * The constructor subscribes a handler for each event type, and each handler forwards to the UI
 * through null-conditional calls. Events that arrive before Load creates the UI, or after Dispose
 * clears it, therefore change nothing on screen. Think runs in the Input phase and pushes combo,
 * fever time, mash hit count and HP every frame. It then advances the active scene, using a
 * background scroll multiplier taken from the freeze screen effect.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Statistics;
using CloneDash.MD1_Compat.Game.Events;
using CloneDash.Scenes;
using Nucleus;
using Nucleus.Common.Commands;
using Nucleus.Engine;
using Nucleus.Types;
using static Nucleus.Common.CommonDependencies;

namespace CloneDash.Game;

public class MuseDash1HudComponent : IRhythmGameComponent, IRhythmGameEntityPostRenderer, IRhythmGamePostRenderer, IRhythmGameThinker, IDisposable {
    private readonly ComboComponent Combo;
    private readonly ScreenEffectsComponent Effects;
    private readonly FeverComponent Fever;
    private readonly HealthComponent Health;
    private readonly RhythmGameLevel level;
    private readonly MashComponent Mash;
    private readonly MusicComponent Music;
    private readonly MuseDash1RulesComponent rules;
    private readonly MuseDash1ScenesComponent Scenes;
    private readonly ScoreComponent Score;
    private readonly StatisticsData Stats;

    public MuseDash1HudComponent(
        ComboComponent combo,
        ScreenEffectsComponent effects,
        GameEventManager events,
        FeverComponent fever,
        HealthComponent health,
        RhythmGameLevel level,
        MashComponent mash,
        MusicComponent music,
        ResultComponent results,
        MuseDash1RulesComponent rules,
        MuseDash1ScenesComponent scenes,
        ScoreComponent score,
        StatisticsData stats
    ) {
        Combo = combo;
        Effects = effects;
        Fever = fever;
        Health = health;
        this.level = level;
        Mash = mash;
        Music = music;
        this.rules = rules;
        Scenes = scenes;
        Score = score;
        Stats = stats;

        // Clearing is refused until Load has created a UI, and again once the victory screen is
        // up.
        results.CanClear = () => UI != null && !UI.ShowingVictoryScreen();

        events.Listen<FeverChangedGameEvent>(UpdateFeverProgress);
        events.Listen<FeverStartGameEvent>(EnterFever);

        events.Listen<FullComboGameEvent>(ShowFullComboText);

        events.Listen<MashEndGameEvent>(EndMultiHitText);
        events.Listen<MashStartGameEvent>(StartMultiHitText);

        events.Listen<NoteHitGameEvent>(CreateHitText);
        // Both overloads of BreakFullCombo clear the all-perfect and full-combo indicators, so a
        // miss and any damage end both streaks alike.
        events.Listen<NoteMissedGameEvent>(BreakFullCombo);
        events.Listen<PlayerDamagedGameEvent>(BreakFullCombo);
        // Player damage has two listeners: one breaks the streaks, the other flashes only when the
        // event reports a hurt.
        events.Listen<PlayerDamagedGameEvent>(PlayHurtFlash);
        events.Listen<PlayerDeathGameEvent>(ShowFailure);
        events.Listen<PlayerHealedGameEvent>(PlayHpAdd);

        events.Listen<ScoreChangedGameEvent>(UpdateScore);
        events.Listen<SeekFinishedGameEvent>(EndSeeking);

        events.Listen<SongClearedGameEvent>(ShowVictory);
        events.Listen<UnpauseStartGameEvent>(PlayUnpauseSound);
        events.Listen<UnpauseStartGameEvent>(PlayResume321);
        events.Listen<WarningStartGameEvent>(StartWarning);
    }

    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Input;

    public IMuseDash1SceneUI? UI { get; private set; }

    public void Dispose() {
        UI?.Dispose();
        UI = null;
    }

    /// <summary>
    /// Subtracts the freeze effect's value from one, so a value of 0.25 scrolls the background at
    /// 0.75 speed and a value of 1 stops it.
    /// </summary>
    public double GetBgScrollSpeedMultiplier() {
        return 1.0 - Effects.Get<BgFreezeScreenEffect>().Value;
    }

    /// <summary>
    /// The UI comes from the first scene, not the active one. UpdateAllPerfect and UpdateFullCombo
    /// are called here without arguments, unlike the false passed when a streak breaks.
    /// </summary>
    public void Load() {
        UI = Scenes.GetFirstScene()?.CreateUI();
        UI?.Initialize();
        UI?.UpdateAllPerfect();
        UI?.UpdateFullCombo();

        ParmInfo parmInfo = default;

        // The start sound and ready-go animation are skipped when the command line has the -mdbmsc
        // parameter or no scene is active.
        if (!CommandLineGlobals.CommandLine().CheckParm("-mdbmsc", ref parmInfo) && Scenes.HasActiveScene(out var scene)) {
            scene.PlaySound(SceneSound.BeatmapStart);
            UI?.PlayReadyGo();
        }
    }

    public void PostRender(FrameState frameState) {
        UI?.RenderUI();
    }

    public void PostRenderEntities(FrameState frameState) {
        UI?.PostRenderWorldspace();
        // Flushes Raylib's pending render batch so the worldspace HUD drawing is submitted before
        // anything drawn after it.
        Raylib_cs.Rlgl.DrawRenderBatchActive();
    }

    /// <summary>
    /// Puts the HUD back into its start state. Seeking stays on until a SeekFinishedGameEvent
    /// reaches EndSeeking, and HP is shown as Health.Max out of Health.Max.
    /// </summary>
    public void Reset() {
        UI?.UpdateAllPerfect();
        UI?.UpdateFullCombo();
        UI?.Reset();
        UI?.SetSeeking(true);
        UI?.UpdateScore(0);
        UI?.UpdateCombo(0);
        UI?.UpdateHP(Health.Max, Health.Max);
        UI?.UpdateFeverProgress(0, 0);
    }

    public void Think(FrameState frameState) {
        if (!rules.IsDead() && Mash.InMashState) {
            UpdateMashTextEffect();
        }

        if (UI is {} ui) {
            ui.UpdateCombo(Combo.Value);

            // The fever timer is pushed only while fever is active; the fever bar itself is driven
            // by FeverChangedGameEvent.
            if (Fever.InFever) {
                ui.UpdateInFever(Fever.TimeLeft, Fever.Duration);
            }

            if (!rules.IsDead() && Mash.MashingEntity != null) {
                ui.UpdateMultiHitText(Mash.MashingEntity.Hits);
            }

            ui.UpdateHP(Health.Value, Health.Max);
        }

        // The scene thinks before the UI, and the UI gets the global frame delta, not the
        // FrameState passed in.
        if (Scenes.HasActiveScene(out var scene)) {
            scene.Think(GetBgScrollSpeedMultiplier());
        }

        UI?.Think(globals.CurTimeDelta);
    }

    public void UpdateMashTextEffect() {
        // Does nothing unless the mashing entity passes the IValidatable check, which is handed
        // the field by ref.
        if (!IValidatable.IsValid(ref Mash.MashingEntity)) {
            return;
        }

        UI?.UpdateMultiHitText(Mash.MashingEntity.Hits);
    }

    private void BreakFullCombo(ref NoteMissedGameEvent ev) {
        UI?.UpdateAllPerfect(false);
        UI?.UpdateFullCombo(false);
    }

    private void BreakFullCombo(ref PlayerDamagedGameEvent ev) {
        UI?.UpdateAllPerfect(false);
        UI?.UpdateFullCombo(false);
    }

    private void CreateHitText(ref NoteHitGameEvent ev) {
        // A great hit clears only the all-perfect indicator; the full-combo indicator survives it.
        if (ev.Perfect) {
            UI?.CreatePerfectHitText(ev.Precision, ev.Pathway.AsSet, ev.InFever, ev.EarlyLate);
        } else {
            UI?.CreateGreatHitText(ev.Precision, ev.Pathway.AsSet, ev.InFever, ev.EarlyLate);
            UI?.UpdateAllPerfect(false);
        }
    }

    private void EndMultiHitText(ref MashEndGameEvent ev) {
        // When the event carries the note, its final hit count is shown before the multi-hit text
        // is closed.
        if (ev.Note != null) {
            UI?.UpdateMultiHitText(ev.Note.Hits);
        }

        UI?.EndMultiHitText();
    }

    private void EndSeeking(ref SeekFinishedGameEvent ev) {
        UI?.SetSeeking(false);
    }

    private void EnterFever(ref FeverStartGameEvent ev) {
        UI?.UpdateInFever(Fever.TimeLeft, ev.Duration);
        // The tip clip depends on whether fever was triggered manually or automatically.
        UI?.PlayFeverTips(Fever.Manual ? MuseDash1FeverTipsClip.Start : MuseDash1FeverTipsClip.Auto);
    }

    private void PlayHpAdd(ref PlayerHealedGameEvent ev) {
        UI?.PlayHpAdd();
    }

    private void PlayHurtFlash(ref PlayerDamagedGameEvent ev) {
        if (ev.Hurt) {
            UI?.PlayHurtFlash();
        }
    }

    private void PlayResume321(ref UnpauseStartGameEvent ev) {
        UI?.PlayResume321();
    }

    private void PlayUnpauseSound(ref UnpauseStartGameEvent ev) {
        if (Scenes.HasActiveScene(out var scene)) {
            scene.PlaySound(SceneSound.Unpause);
        }
    }

    private void ShowFailure(ref PlayerDeathGameEvent ev) {
        // Ignores the death event unless the rules also report the player dead. The failure screen
        // is opened only if it is not already showing.
        if (!rules.IsDead()) {
            return;
        }

        if (Fever.Manual) {
            UI?.PlayFeverTips(MuseDash1FeverTipsClip.Failed);
        }

        if (UI != null && !UI.ShowingFailureScreen()) {
            UI.OpenFailure();
        }
    }

    private void ShowFullComboText(ref FullComboGameEvent ev) {
        UI?.PlayFullComboText();
    }

    private void ShowVictory(ref SongClearedGameEvent ev) {
        // Score and max combo are uploaded only when the player is alive. The victory screen still
        // opens either way, and music is paused either way.
        if (!Health.Dead) {
            Stats.UploadScore(Score.Value);
            Stats.UploadMaxCombo(Combo.Max);
        }

        UI?.OpenVictory(Stats);
        Music.Pause();
    }

    private void StartMultiHitText(ref MashStartGameEvent ev) {
        // While the level is seeking, the multi-hit text is not started.
        if (!level.IsSeeking) {
            UI?.StartMultiHitText();
            UpdateMashTextEffect();
        }
    }

    private void StartWarning(ref WarningStartGameEvent ev) {
        UI?.StartWarning();
    }

    private void UpdateFeverProgress(ref FeverChangedGameEvent ev) {
        UI?.UpdateFeverProgress(ev.Value, ev.Max);

        // Plays the start tip once a manual-fever bar is full. The Max > 0 guard keeps an empty
        // 0/0 bar from counting as full, so Value 0 with Max 0 plays nothing, while Value 120 with
        // Max 120 plays the tip.
        if (Fever.Manual && ev.Max > 0 && ev.Value >= ev.Max) {
            UI?.PlayFeverTips(MuseDash1FeverTipsClip.Start);
        }
    }

    private void UpdateScore(ref ScoreChangedGameEvent ev) {
        UI?.UpdateScore(ev.Score);
    }
}

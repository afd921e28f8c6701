/*
 * Forwards the level's lifecycle calls to the optional fever effects runtime from its content
 * slot, and starts or cancels the effects on fever start and end events.
 */
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.MD1_Compat.Compatibility;
using Nucleus.Types;

namespace CloneDash.Game;

public class MuseDash1FeverFXComponent: IRhythmGameComponent, IRhythmGamePreRenderer, IRhythmGameThinker
{
    /// <summary>
    /// Think runs in the rendering phase, in step with PreRender's drawing of the fever effects.
    /// </summary>
    public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Rendering;

    private readonly IMuseDash1FeverRuntime FeverFX;
    private readonly HitsoundComponent Hitsounds;
    private readonly RhythmGameLevel level;

    public MuseDash1FeverFXComponent(ContentSlot<IMuseDash1FeverRuntime> slot,
                                    GameEventManager events,
                                    HitsoundComponent hitsounds,
                                    RhythmGameLevel level)
    {
        // The slot may hold null. Every call on FeverFX is null-guarded, so this component then
        // does nothing apart from the fever sound.
        FeverFX = slot.Value;
        Hitsounds = hitsounds;
        this.level = level;
        events.Listen<FeverStartGameEvent>(EnterFever);
        events.Listen<FeverEndGameEvent>(ExitFever);
    }

    public void Activate() => FeverFX?.Activate();

    public void Load() => FeverFX?.Initialize();

    public void PreRender(FrameState frameState) => FeverFX?.Render();

    public void Reset() => FeverFX?.Reset();

    public void Think(FrameState frameState) => FeverFX?.Think();

    private void EnterFever(ref FeverStartGameEvent ev)
    {
        // a seek flows past fever without the sounds and overlay a live entry fires
        if (level.IsSeeking) return;
        FeverFX?.Activate();
        Hitsounds.Play(SceneSound.Fever);
    }

    private void ExitFever(ref FeverEndGameEvent ev) => FeverFX?.Cancel();
}

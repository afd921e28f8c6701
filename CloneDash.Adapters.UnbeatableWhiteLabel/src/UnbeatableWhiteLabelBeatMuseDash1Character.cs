/*
 * Adapts the model to the game's two-character interface, pairing a Beat individual with a Quaver
 * one. Both share the conductor and model, and each is wrapped in an entity added to the level for
 * rendering. Think updates both, advances the model's animation by a clamped frame delta, and
 * fades Quaver out after its clip ends.
 */
using System;
using CloneDash.Characters;
using CloneDash.Compatibility.UnbeatableWhiteLabel;
using CloneDash.Game;
using CloneDash.Game.Logic;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using Nucleus.Entities;
using Nucleus.Types;

namespace CloneDash.Adapters.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelBeatMuseDash1Character : ContentAdapter<UnbeatableWhiteLabelBeatModel, IMuseDash1CharacterInstance>, IMuseDash1CharacterInstance
{
    public const double JUMP_DURATION = 0.5;
    public const float SCALE = 225f;

    private const double MAX_DELTA = 0.1;
    private const double QUAVER_FADE_TIME = 0.3;

    private readonly UnbeatableWhiteLabelBeatIndividual beat;
    private readonly UnbeatableWhiteLabelBeatIndividual quaver;
    private ICharacterDescriptor character;
    private RhythmGameLevel level;
    private Conductor conductor;
    private double lastTime;

    public UnbeatableWhiteLabelBeatMuseDash1Character(UnbeatableWhiteLabelBeatModel model, ICharacterDescriptor descriptor, RhythmGameLevel level, Conductor conductor, PathwaysComponent pathways, ISustainManager sustains) : base(model)
    {
        character = descriptor;
        this.level = level;
        this.conductor = conductor;
        // Beat counts as airborne while any sustained lane overlaps the air-side pathways; Quaver
        // never blocks in the air.
        beat = new(this.conductor, model, false, () => !(sustains.GetSustainState() & pathways.AirSidePathways).IsEmpty);
        quaver = new(this.conductor, model, true, () => false);

        lastTime = double.NaN;
    }

    public ICharacterDescriptor GetCharacter()
    {
        return character;
    }

    public double GetJumpDuration()
    {
        return JUMP_DURATION;
    }

    public IMuseDash1CharacterIndividual GetPrimary()
    {
        return beat;
    }

    public IMuseDash1CharacterIndividual GetSecondary()
    {
        return quaver;
    }

    public void Initialize()
    {
        level.Add(new UnbeatableWhiteLabelBeatEntity(quaver));
        level.Add(new UnbeatableWhiteLabelBeatEntity(beat));
        Nucleus.Logs.Warn("UNBEATABLE: Beat doesnt have a death, big press or transition animation; expect animation oddities".AsSpan());
    }

    public void Reset()
    {
        // NaN marks the first frame after a reset, so Think then advances by zero.
        lastTime = double.NaN;
        beat.Reset();
        quaver.Reset();
    }

    public void Think()
    {
        double time = conductor.Time;
        // Clamping keeps stalls and backward time from making big jumps: a 2-second gap advances
        // by 0.1, and a negative gap advances by 0.
        double delta = double.IsNaN(lastTime) ? 0d : Math.Clamp(time - lastTime, 0d, MAX_DELTA);
        lastTime = time;

        beat.Update();
        quaver.Update();
        Source.Update(delta);

        double elapsed = time - quaver.LastAnimationTime;
        // Fully visible until the clip ends, then fading over 0.3 seconds. Example: with a
        // duration of 0.5 and 0.65 elapsed, alpha = 1 - 0.15/0.3 = 0.5. After Reset, elapsed time
        // is infinite, so alpha is 0.
        quaver.Alpha = (float)Math.Clamp(1d - ((elapsed - quaver.GetAnimationDuration()) / QUAVER_FADE_TIME), 0d, 1d);
    }
}

/// <summary>
/// A level entity that only forwards rendering to its individual.
/// </summary>
public class UnbeatableWhiteLabelBeatEntity : Entity
{
    private UnbeatableWhiteLabelBeatIndividual individual;

    public UnbeatableWhiteLabelBeatEntity(UnbeatableWhiteLabelBeatIndividual individual)
    {
        this.individual = individual;
    }

    public override void Render(FrameState frameState)
    {
        individual.Render();
    }
}

/*
 * Turns the beatmap into note entities on Load. Each Think then advances two cursors against the
 * judged time: one for side and centre flips, one for notes. Shown notes go into an active list,
 * and notes are dropped once they have been dead long enough or have scrolled past the hit point.
 * SeekTo fast-forwards both cursors, and Reset rewinds them. Load must run before Think, or no
 * notes exist to spawn.
 */
using CloneDash.Common.Game;
using CloneDash.Game;
using CloneDash.Settings;
using CloneDash.Unbeatable.Internal;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Types;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

[MarkForStaticConstruction]
public class UnbeatableWhiteLabelChartComponent : IRhythmGameComponent, IRhythmGameThinker {

    /// <summary>
    /// Scroll speed setting, archived, with a default of 4 and clamped to 0–9.
    /// </summary>
    public static readonly ConVar ubwl_scrollspeed = new ConVar("ubwl_scrollspeed", 4d, FCvar.Archive, "", 0d, 9d);

    private Beatmap beatmap;
    private Conductor conductor;
    private RhythmGameLevel level;
    private UnbeatableWhiteLabelPlayerComponent player;
    private ResultComponent results;
    private readonly List<UnbeatableWhiteLabelNote> active;
    private const double DEAD_NOTE_LIFETIME = 1.0;
    private const double PAST_NOTE_PROGRESS = 1.33;
    private readonly List<UnbeatableWhiteLabelNote> notes;
    private int nextFlip;
    private int nextNote;
    public IReadOnlyList<UnbeatableWhiteLabelNote> Active => active;
    public FlipInfo? NextFlip {
        get {
            if (nextFlip >= beatmap.flips.Count) {
                return null;
            }
            return beatmap.flips[nextFlip];
        }
    }
    /// <summary>
    /// Conductor time shifted by the user's judgement offset; all spawn and progress math uses this
    /// value.
    /// </summary>
    public double Position => conductor.Time - InputSettings.JudgementOffset;
    public double TravelTime { get; private set; }

    public UnbeatableWhiteLabelChartComponent(Beatmap beatmap, Conductor conductor, RhythmGameLevel level, UnbeatableWhiteLabelPlayerComponent player, ResultComponent results) {
        this.beatmap = beatmap;
        this.conductor = conductor;
        this.level = level;
        this.player = player;
        this.results = results;
        active = new List<UnbeatableWhiteLabelNote>();
        notes = new List<UnbeatableWhiteLabelNote>();
        // A placeholder travel time until Load computes the real one from the setting.
        TravelTime = DEAD_NOTE_LIFETIME;
    }

    /// <summary>
    /// Progress is 0 at ShowTime and 1 at HitTime. With TravelTime 1, HitTime 10 and Position 9.5,
    /// progress is 0.5.
    /// </summary>
    public double GetProgress(UnbeatableWhiteLabelNote note) {
        return (Position - (note.HitTime - TravelTime)) / TravelTime;
    }

    public void Load() {
        // Setting 4 gives 5 / 5 = 1 s of travel, 0 gives 5 s, and 9 gives 0.5 s. GetInt reads the
        // setting as an integer.
        TravelTime = (5d / (ubwl_scrollspeed.GetInt() + 1));

        UnbeatableWhiteLabelFreestyleNote? last = null;

        foreach (NoteInfo info in beatmap.notes) {
            UnbeatableWhiteLabelNote note = CreateNote(info);
            note.ShowTime = note.HitTime - TravelTime;
            // Notes cross 13.1 units in TravelTime, so at 1 s the speed is 13.1 units/s. The sign
            // is set by the note's side.
            note.ScrollSpeed = info.side.Pick(-1f, 1f) * 13.1f / TravelTime;

            // Consecutive freestyle notes on the same side become children of the first one in the
            // run. A side switch starts a new run, and any other note type ends it. Children are
            // still added to the notes list.
            if (note is UnbeatableWhiteLabelFreestyleNote freestyle) {
                if (last != null && last.Side == freestyle.Side) {
                    last.AddChild(freestyle);
                } else {
                    last = freestyle;
                }
            } else {
                last = null;
            }

            notes.Add(note);
        }
    }

    public void Reset() {
        foreach (UnbeatableWhiteLabelNote note in notes) {
            note.Reset();
        }

        active.Clear();
        nextFlip = 0;
        nextNote = 0;
    }

    public void SeekTo(double time) {
        // Flip times are in milliseconds. Flips are applied in order so that side and centre
        // toggles end in the same state as in normal play.
        while (nextFlip < beatmap.flips.Count && beatmap.flips[nextFlip].time / 1000.0 < time) {
            ApplyFlip(beatmap.flips[nextFlip++]);
        }

        // Skipped notes are marked spawned and destroyed and soft-killed without entering the
        // active list.
        while (nextNote < notes.Count && notes[nextNote].HitTime < time) {
            UnbeatableWhiteLabelNote note = notes[nextNote++];
            note.Spawned = true;
            note.Destroyed = true;
            note.SoftKill();
        }
    }

    public void Think(FrameState frameState) {
        double position = Position;

        while (nextFlip < beatmap.flips.Count && position >= beatmap.flips[nextFlip].time / 1000.0) {
            ApplyFlip(beatmap.flips[nextFlip++]);
        }

        // The cursor also steps over notes that are already spawned, such as freestyle children
        // spawned with their parent or notes skipped by a seek, so none is spawned twice.
        while (nextNote < notes.Count && (notes[nextNote].Spawned || position >= notes[nextNote].ShowTime)) {
            UnbeatableWhiteLabelNote note = notes[nextNote++];
            
            if (!note.Spawned) {
                Spawn(note);
                if (note is UnbeatableWhiteLabelFreestyleNote parent) {
                    foreach (UnbeatableWhiteLabelFreestyleNote child in parent.Children) {
                        Spawn(child);
                    }
                }
            }
        }

        // Once the note cursor has passed every note, the results are marked a single time.
        if (nextNote >= notes.Count && !results.LastNoteHit) {
            results.MarkLastNoteHit();
        }

        // Iterating backwards keeps indices valid across RemoveAt. Dead notes stay for 1 s after
        // death. Travelling notes go at progress 1.33, which is 0.33·TravelTime past their hit
        // time. Notes that are neither dead nor travelling stay.
        for (int i = active.Count - 1; i >= 0; i--) {
            UnbeatableWhiteLabelNote note = active[i];
            if (!note.Destroyed) {
                if (note.Dead) {
                    note.Destroyed = position - note.DeathTime >= DEAD_NOTE_LIFETIME;
                }
                else if (note.Travelling) {
                    note.Destroyed = GetProgress(note) >= PAST_NOTE_PROGRESS;
                }
            }

            if (note.Destroyed) {
                active.RemoveAt(i);
            }
        }
    }

    private void ApplyFlip(FlipInfo flip) {
        // A flip either toggles centred camera mode or moves the player to the opposite side,
        // never both.
        if (flip.toggleCenter) {
            player.CameraCentered = !player.CameraCentered;
        }
        else {
            player.ChangeSide(player.Side.GetOpposite());
        }
    }

    private UnbeatableWhiteLabelNote CreateNote(NoteInfo info) {
        // Note types not listed here become default notes.
        Type type = info.type switch {
            NoteType.Dodge => typeof(UnbeatableWhiteLabelDodgeNote),
            NoteType.Double => typeof(UnbeatableWhiteLabelDoubleNote),
            NoteType.Freestyle => typeof(UnbeatableWhiteLabelFreestyleNote),
            NoteType.Hold => typeof(UnbeatableWhiteLabelHoldNote),
            NoteType.Spam => typeof(UnbeatableWhiteLabelSpamNote),
            _ => typeof(UnbeatableWhiteLabelDefaultNote)
        };
        // The constructor's other parameters are resolved from the level as a service provider,
        // info is passed explicitly, and the note is added to the level.
        return level.Add((UnbeatableWhiteLabelNote) ActivatorUtilities.CreateInstance(level, type, info));
    }

    private void Spawn(UnbeatableWhiteLabelNote note) {
        note.Spawned = true;
        active.Add(note);
    }
}

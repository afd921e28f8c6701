/*
 * Draws one frame of the playfield for a rhythm chart: the animated band, the side guides, a
 * warning before a side flip, the assist and player markers, and every active note. Each note gets
 * a scene object instantiated from a template chosen by its type. That object is cached in a
 * dictionary keyed by the note and reused every frame, then destroyed once the chart reports the
 * note destroyed or no longer spawned. Positions come from the chart's progress and position and
 * the conductor's time, and tints from the judge's hit window. Reset destroys every cached object
 * and clears the band and warning state.
 */
using CloneDash.Common.Game;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Unbeatable.Internal;
using Nucleus.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel
{
    public class UnbeatableWhiteLabelPlayfieldComponent : IRhythmGameComponent, IRhythmGameRenderer
    {
        /// <summary>
        /// Holds handles into one instantiated note template, plus the scale and color it had when
        /// created, so later frames can scale and tint relative to those starting values. Dead and
        /// Hits are per-note state that keep hit animations from restarting every frame.
        /// </summary>
        private sealed class NoteVisuals
        {
            public readonly UnbeatableWhiteLabelAnimatorState Animator;
            public readonly SceneObject BackStar;
            public readonly SceneObject End;
            public readonly SceneObject FrontStar;
            public readonly SceneObject Root;
            public readonly float RootScale;
            public readonly SceneObject ShrinkingCircle;
            public readonly float ShrinkScale;
            public readonly SceneObject Sprite;
            public readonly Vector4 SpriteColor;
            public readonly SceneSpriteRenderer SpriteRenderer;
            public readonly SceneObject StaticCircle;
            public readonly float StaticScale;
            public readonly SceneSpriteRenderer Trail;
            public bool Dead;
            public int Hits;

            /// <summary>
            /// Any child that is not found leaves its field null, the scales fall back to 1 and the
            /// color to opaque white. The two numbered End children are the objects RenderHold
            /// spins as stars.
            /// </summary>
            public NoteVisuals(SceneObject root)
            {
                Root = root;
                RootScale = root.Transform.LocalScaleX;
                Sprite = UnbeatableWhiteLabelStageComponent.Find(root, "Sprite");
                SpriteRenderer = Sprite?.GetComponent<SceneSpriteRenderer>();
                SpriteColor = SpriteRenderer?.Color ?? Vector4.One;
                Animator = new UnbeatableWhiteLabelAnimatorState(Sprite?.GetComponent<SceneAnimator>());

                StaticCircle = UnbeatableWhiteLabelStageComponent.Find(root, "Static Circle");
                ShrinkingCircle = UnbeatableWhiteLabelStageComponent.Find(root, "Shrinking Circle");
                StaticScale = StaticCircle?.Transform.LocalScaleX ?? 1;
                ShrinkScale = ShrinkingCircle?.Transform.LocalScaleX ?? 1;

                Trail = UnbeatableWhiteLabelStageComponent.Find(root, "Trail")?.GetComponent<SceneSpriteRenderer>();
                End = UnbeatableWhiteLabelStageComponent.Find(root, "End");
                BackStar = UnbeatableWhiteLabelStageComponent.Find(root, "End (1)");
                FrontStar = UnbeatableWhiteLabelStageComponent.Find(root, "End (2)");
            }
        }

        private const float CIRCLE_PROGRESS_START = 0.6f;
        /// <summary>
        /// Death motion uses gravity in units per second squared, a 0.05 s freeze right after the
        /// hit, and stops drawing the note 1 s after its death.
        /// </summary>
        private const float DEATH_GRAVITY = 65f;
        private const float DEATH_HIT_PAUSE = 0.05f;
        private const float DEATH_LIFETIME = 1f;
        private const float DODGE_FADE_TIME = 0.25f;
        private const float FLIP_WARNING_BEATS = 2f;
        private const float FLIP_WARNING_FADE = 0.2f;
        /// <summary>
        /// A hiding note turns invisible within 0.5 units of its target X, and dodge notes are
        /// shifted outward by the same amount.
        /// </summary>
        private const float HIDE_DISTANCE = 0.5f;
        /// <summary>
        /// Hold stars spin at 90 degrees per second of conductor time.
        /// </summary>
        private const float STAR_SPEED = 90f;

        private static readonly Vector4 CircleColor = new Vector4(1f, 0.23f, 0.48f, 1f);
        private static readonly Vector4 HitRangeColor = new Vector4(1f, 0.28627452f, 0.44705883f, 1f);
        private readonly Dictionary<UnbeatableWhiteLabelNote, NoteVisuals> noteVisuals;
        private readonly UnbeatableWhiteLabelChartComponent chart;
        private readonly Conductor conductor;
        private readonly UnbeatableWhiteLabelJudgeComponent judge;
        private readonly UnbeatableWhiteLabelPlayerComponent player;
        private readonly UnbeatableWhiteLabelStageComponent stage;
        /// <summary>
        /// Created lazily on the first band render, from the ClefSprite and TrebleSprite children
        /// of the stage's band objects.
        /// </summary>
        private UnbeatableWhiteLabelAnimatorState clef, treble;
        /// <summary>
        /// The flip the warning is shown for, compared by reference so that a new flip restarts the
        /// fade from warningStart.
        /// </summary>
        private FlipInfo warnedFlip;
        private double warningStart;

        public UnbeatableWhiteLabelPlayfieldComponent(UnbeatableWhiteLabelChartComponent chart, Conductor conductor, UnbeatableWhiteLabelJudgeComponent judge, UnbeatableWhiteLabelPlayerComponent player, UnbeatableWhiteLabelStageComponent stage)
        {
            this.chart = chart;
            this.conductor = conductor;
            this.judge = judge;
            this.player = player;
            this.stage = stage;
            noteVisuals = new Dictionary<UnbeatableWhiteLabelNote, NoteVisuals>();
        }
        /// <summary>
        /// Call order sets draw order: band and guides first, then the warning and the assist, then
        /// notes, and the player marker last. Notes are walked from the end of the active list, so
        /// earlier entries are rendered after later ones. Stale visuals are removed only after
        /// every active note has been looked up.
        /// </summary>
        public void Render(FrameState frameState)
        {
            double time = conductor.Time;
            RenderBand(time);
            stage.Render(stage.LeftGuide);
            stage.Render(stage.RightGuide);
            RenderFlipWarning(time);
            RenderQuaver();
            var notes = chart.Active;
            for (int i = notes.Count - 1; i >= 0; i--)
            {
                RenderNote(notes[i], time);
            }
            RemoveFinishedNotes();
            RenderBeat();
        }
        /// <summary>
        /// Destroys every instantiated note object before clearing the cache, so no template
        /// instance outlives a run.
        /// </summary>
        public void Reset()
        {
            foreach (var visual in noteVisuals.Values)
            {
                SceneObject.Destroy(visual.Root);
            }
            noteVisuals.Clear();
            clef?.Reset();
            treble?.Reset();
            warnedFlip = null;
        }
        /// <summary>
        /// Scales only alpha: CircleColor faded by 0.5 keeps its RGB and gets W 0.5.
        /// </summary>
        private static Vector4 Fade(Vector4 color, float alpha)
        {
            Vector4 fadedColor = color;
            fadedColor.W = color.W * alpha;
            return fadedColor;
        }
        /// <summary>
        /// Picks the animation a killable note plays when it dies. HitTime % 2 &lt; 1 alternates
        /// the two variants by the whole part of the hit time: 2.5 leaves 0.5 and picks variant 1,
        /// while 3.2 leaves 1.2 and picks variant 2. Any unmatched type falls back to the base
        /// animations, chosen by top or ground pathway.
        /// </summary>
        private static string GetHitState(UnbeatableWhiteLabelNote note)
        {
            bool firstState = note.HitTime % 2 < 1;
            return note switch
            {
                UnbeatableWhiteLabelDoubleNote => "DefaultDoubleEnemyScream",
                UnbeatableWhiteLabelFreestyleNote => "DefaultFreestyleEnemyHit1",
                UnbeatableWhiteLabelHoldNote => firstState ? "DefaultHoldEnemyFrontHit1" : "DefaultHoldEnemyFrontHit2",
                UnbeatableWhiteLabelSpamNote => "DefaultSpamEnemyHit1",
                _ => note.InitialPathway == UnbeatableWhiteLabelPathways.Top
                    ? (firstState ? "DefaultBaseEnemyAirHit1" : "DefaultBaseEnemyAirHit2")
                    : (firstState ? "DefaultBaseEnemyGroundHit1" : "DefaultBaseEnemyGroundHit2"),
            };
        }
        /// <summary>
        /// Hit X on each side, 1.9 units from center.
        /// </summary>
        private static float GetTargetX(Side side)
        {
            return side.Pick(-1.9f, 1.9f);
        }
        /// <summary>
        /// Sets position with Z reset to 0 and turns degrees into a quaternion about Z using half
        /// the angle: 90 gives radians π/4 and Z = W ≈ 0.707. A null object is ignored, so missing
        /// template children need no checks at call sites.
        /// </summary>
        private static void Place(SceneObject obj, float x, float y, float rotation = 0)
        {
            if (obj == null) return;
            SceneTransform t = obj.Transform;
            t.LocalX = x;
            t.LocalY = y;
            t.LocalZ = 0;
            float radians = rotation * MathF.PI / 360f;
            t.LocalRotationX = 0;
            t.LocalRotationY = 0;
            t.LocalRotationZ = MathF.Sin(radians);
            t.LocalRotationW = MathF.Cos(radians);
        }
        /// <summary>
        /// Does nothing when the object is null or has no sprite renderer.
        /// </summary>
        private static void SetColor(SceneObject obj, Vector4 color)
        {
            SceneSpriteRenderer renderer = obj?.GetComponent<SceneSpriteRenderer>();
            if (renderer != null) renderer.Color = color;
        }
        /// <summary>
        /// Sets X and Y scale only; null objects are ignored.
        /// </summary>
        private static void SetScale(SceneObject obj, float scale)
        {
            if (obj == null) return;
            obj.Transform.LocalScaleX = scale;
            obj.Transform.LocalScaleY = scale;
        }
        /// <summary>
        /// Returns the cached visuals, or instantiates the template named for the note's type. If
        /// the stage returns no object, null is returned and nothing is cached, so instantiation is
        /// tried again on the next frame.
        /// </summary>
        private NoteVisuals GetVisuals(UnbeatableWhiteLabelNote note)
        {
            if (noteVisuals.TryGetValue(note, out NoteVisuals visuals)) return visuals;
            string noteRender = note switch
            {
                UnbeatableWhiteLabelDodgeNote => "Dodge Note",
                UnbeatableWhiteLabelDoubleNote => "Double Note",
                UnbeatableWhiteLabelFreestyleNote => "Freestyle Note",
                UnbeatableWhiteLabelHoldNote => "Hold Note",
                UnbeatableWhiteLabelSpamNote => "Spam Note",
                _ => "Default Note",
            };
            SceneObject root = stage.Instantiate(noteRender);
            if (root == null) return null;
            return noteVisuals[note] = new NoteVisuals(root);
        }
        private void RemoveFinishedNotes()
        {
            // Keys are collected first because removing from a dictionary while enumerating it
            // throws; the list is allocated only when something is removed.
            List<UnbeatableWhiteLabelNote> removed = null;
            foreach ((UnbeatableWhiteLabelNote note, NoteVisuals visuals) in noteVisuals)
            {
                // Visuals are kept only while the note is spawned and not destroyed.
                if (!note.Destroyed && note.Spawned) continue;
                SceneObject.Destroy(visuals.Root);
                (removed ??= new List<UnbeatableWhiteLabelNote>()).Add(note);
            }
            if (removed != null)
            {
                foreach (UnbeatableWhiteLabelNote note in removed)
                {
                    noteVisuals.Remove(note);
                }
            }
        }
        /// <summary>
        /// Band animations switch from idle to play once conductor time reaches 0.
        /// </summary>
        private void RenderBand(double time)
        {
            clef ??= new UnbeatableWhiteLabelAnimatorState(UnbeatableWhiteLabelStageComponent.Find(stage.Clef, "ClefSprite")?.GetComponent<SceneAnimator>());
            treble ??= new UnbeatableWhiteLabelAnimatorState(UnbeatableWhiteLabelStageComponent.Find(stage.Treble, "TrebleSprite")?.GetComponent<SceneAnimator>());
            bool combat = time >= 0;
            clef.Play(combat ? "ClefCombatBackgroundPlay" : "ClefCombatBackgroundIdle");
            treble.Play(combat ? "TrebleCombatBackgroundPlay" : "TrebleCombatBackgroundIdle");
            stage.Render(stage.Clef);
            stage.Render(stage.Treble);
        }
        private void RenderBeat()
        {
            // The Beat sprite is flipped when the player is on the left side.
            if (stage.Player == null) return;
            Place(stage.Player, player.Beat.X, player.Beat.Y);
            SceneSpriteRenderer sprite = UnbeatableWhiteLabelStageComponent.Find(stage.Player, "Beat")?.GetComponent<SceneSpriteRenderer>();
            if (sprite != null) sprite.FlipX = player.Side == Side.Left;
            stage.Render(stage.Player);
        }
        /// <summary>
        /// Circles show only once progress passes 0.6, for notes that are not hiding and not dead.
        /// factor maps progress 0.6–1 onto 0–1, so 0.8 gives 0.5. The shrinking circle's scale then
        /// moves from its starting value toward the static one: a start of 3 and a static scale of
        /// 1 give 2. Inside the hit window the static circle shows at alpha 0.5 and the shrinking
        /// one at 1; outside it they show at 0.2 and 0.4.
        /// </summary>
        private void RenderCircles(NoteVisuals visuals, UnbeatableWhiteLabelNote note)
        {
            float progress = (float)chart.GetProgress(note);
            bool inRange = !note.Info.hiding && progress > CIRCLE_PROGRESS_START && !note.Dead;
            bool hitRange = judge.WithinHitRange(note.TargetTime);
            float factor = Math.Clamp((progress - CIRCLE_PROGRESS_START) / (1f - CIRCLE_PROGRESS_START), 0f, 1f);
            SetColor(visuals.StaticCircle, Fade(CircleColor, inRange ? hitRange ? 0.5f : FLIP_WARNING_FADE : 0f));
            SetColor(visuals.ShrinkingCircle, Fade(CircleColor, inRange ? hitRange ? 1 : 0.4f : 0));
            SetScale(visuals.ShrinkingCircle, visuals.ShrinkScale + (visuals.StaticScale - visuals.ShrinkScale) * factor);
        }
        /// <summary>
        /// Flings a killed note away from its hit point, timed by chart position. After the 0.05 s
        /// pause, x starts at 20 units/s outward and slows at 80 units/s² until it reaches 2
        /// units/s at 0.225 s, having moved 2.475 units, then drifts at 2. Meanwhile y rises at 16
        /// units/s under gravity 65, and rotation grows as 200·t² degrees (50 at t = 0.5). From 1 s
        /// on, the note is no longer rendered.
        /// </summary>
        private void RenderDeadNote(UnbeatableWhiteLabelNote note, NoteVisuals visuals)
        {
            float elapsed = (float)(chart.Position - note.DeathTime);
            if (elapsed >= DEATH_LIFETIME) return;
            float direction = note.Side.Pick(-1f, 1f);
            float x = GetTargetX(note.Side);
            float y = UnbeatableWhiteLabelPathways.GetPathwayY(note.InitialPathway);
            float rotation = 0;
            float physicsTime = Math.Max(0, elapsed - DEATH_HIT_PAUSE);
            if (physicsTime > 0)
            {
                float firstVelocity = 20f * direction;
                float secondVelocity = 2f * direction;
                float turnTime = Math.Abs(firstVelocity - secondVelocity) / 80f;
                float firstTime = Math.Min(physicsTime, turnTime);
                x += firstVelocity * firstTime - direction * 40f * firstTime * firstTime + secondVelocity * Math.Max(0, physicsTime - turnTime);
                y += 16f * physicsTime - DEATH_GRAVITY * physicsTime * physicsTime / 2;
                rotation = 200f * direction * physicsTime * physicsTime;
            }
            RenderCircles(visuals, note);
            // Trail and hold end are hidden while the note dies.
            if (visuals.Trail != null) visuals.Trail.Color = Fade(visuals.Trail.Color, 0);
            if (visuals.End != null) visuals.End.Active = false;
            Place(visuals.Root, x, y, rotation);
            stage.Render(visuals.Root);
        }
        /// <summary>
        /// Shows the up-next indicator on the side opposite the player before a flip that does not
        /// toggle centering. It stays hidden while the camera is centered, and until 120/BPM
        /// seconds (two beats) before the flip; at 120 BPM that is one second before. flip.time is
        /// in milliseconds, and BPM is floored at 1 so the division cannot blow up.
        /// </summary>
        private void RenderFlipWarning(double time)
        {
            FlipInfo flip = chart.NextFlip;
            // The pattern is true when flip is null or its toggleCenter is true.
            if (flip is not (not null and { toggleCenter: false }) || player.CameraCentered || chart.Position < (flip.time / 1000d - 120 / Math.Max(1d, conductor.BPM)))
            {
                warnedFlip = null;
                return;
            }
            if (!ReferenceEquals(warnedFlip, flip))
            {
                warnedFlip = flip;
                warningStart = time;
            }
            // Indicator height follows the next note: 2 for a twin, no next note or a mid note, 3
            // for a top note, otherwise 1.
            float offset = 1;
            var nextNote = flip.nextNote;
            if (flip.twinNote != null || nextNote == null || nextNote.height == Height.Mid) offset = 2;
            else if (nextNote.height == Height.Top) offset = 3;
            SceneObject warning = UnbeatableWhiteLabelStageComponent.Find(stage.Master, player.Side == Side.Right ? "upNextIndicatorLeft" : "upNextIndicatorRight");
            // X is ±15.9/2.5 = ±6.36 by player side, and alpha ramps from 0 to 1 over 0.2 s after
            // the warning began.
            Place(warning, player.Side.Pick(-1f, 1f) * 15.9f / 2.5f, offset, 0);
            SetColor(warning, new Vector4(1f, 0.97f, 0.9f, Math.Clamp((float)(time - warningStart) / FLIP_WARNING_FADE, 0f, 1f)));
            stage.Render(warning);
        }
        /// <summary>
        /// Stretches the trail from the head to the tail position at the note's end time. While the
        /// note is held, the head sticks at the target, and a tail already past the target on its
        /// side is clamped to it, so the trail shrinks to zero. Length is divided by RootScale
        /// because the trail and end sit in the root's local space: head 1.9, tail 5.9 and scale 2
        /// give 2.
        /// </summary>
        private void RenderHold(UnbeatableWhiteLabelHoldNote hold, NoteVisuals visuals, float y, Vector4 color, double time)
        {
            float target = GetTargetX(hold.Side);
            float head = hold.Holding ? target : (float)hold.XPosFromTimeOffset(0);
            float tail = (float)hold.XPosFromTimeOffset((float)(hold.EndTime - hold.HitTime));
            if (hold.Holding && hold.Side.Pick(tail > target, tail < target)) tail = target;
            float length = Math.Abs(tail - head) / visuals.RootScale;
            if (visuals.Trail != null)
            {
                visuals.Trail.Size = visuals.Trail.Size with { X = length };
                visuals.Trail.FlipX = hold.Side == Side.Left;
            }
            if (visuals.End != null)
            {
                visuals.End.Transform.LocalX = hold.Side.Pick(-length, length);
                SceneSpriteRenderer endRenderer = visuals.End.GetComponent<SceneSpriteRenderer>();
                if (endRenderer != null) endRenderer.FlipX = hold.Side == Side.Left;
            }
            float rotation = (float)(time * STAR_SPEED);
            Place(visuals.BackStar, 0, 0, rotation);
            Place(visuals.FrontStar, 0, 0, rotation);
            visuals.Animator.Play(hold.Holding ? "DefaultHoldEnemyFrontBlock" : "DefaultHoldEnemyFrontRun");
            RenderSprite(visuals, hold, color);
            RenderCircles(visuals, hold);
            Place(visuals.Root, head, y);
            stage.Render(visuals.Root);
        }
        /// <summary>
        /// spawnMid notes start at mid height and slide to their pathway with progress: mid 0,
        /// pathway 2 and progress 0.25 give 0.5. A hiding note within 0.5 of its target turns
        /// transparent; otherwise a killable note inside the hit window takes HitRangeColor.
        /// </summary>
        private void RenderNote(UnbeatableWhiteLabelNote note, double time)
        {
            NoteVisuals visuals = GetVisuals(note);
            if (visuals == null) return;
            float y = UnbeatableWhiteLabelPathways.GetPathwayY(note.InitialPathway);
            if (note.Info.spawnMid)
            {
                float middle = UnbeatableWhiteLabelPathways.GetPathwayY(UnbeatableWhiteLabelPathways.Mid);
                y = middle + (y - middle) * Math.Clamp((float)chart.GetProgress(note), 0f, 1f);
            }
            float x = (float)note.XPosFromTimeOffset(0);
            float target = GetTargetX(note.Side);
            Vector4 color = note.Info.hiding && Math.Abs(x - target) <= HIDE_DISTANCE ? Fade(visuals.SpriteColor, 0) : judge.WithinHitRange(note.TargetTime) && note.Killable ? HitRangeColor : visuals.SpriteColor;
            // Killed notes start their hit animation only once, guarded by visuals.Dead, then
            // follow the death motion instead of their type's drawing.
            if (note.Dead && note.Killable)
            {
                if (!visuals.Dead) visuals.Animator.Play(GetHitState(note), true);
                visuals.Dead = true;
                RenderSprite(visuals, note, visuals.SpriteColor);
                RenderDeadNote(note, visuals);
                return;
            }
            // Case order matters: the freestyle-child pattern must come before the general
            // freestyle case. Cases that only adjust x, y or color jump to default to be drawn.
            switch (note)
            {
                case UnbeatableWhiteLabelDodgeNote dodge:
                    // Dodge notes fade out over 0.25 s, starting 0.2 s after the target: 0.325 s
                    // past it gives 1 − 0.125/0.25 = 0.5.
                    float visibility = dodge.IsPast ? 1f - Math.Clamp((float)(chart.Position - dodge.TargetTime - 0.2) / DODGE_FADE_TIME, 0f, 1f) : 1;
                    if (visuals.SpriteRenderer != null) visuals.SpriteRenderer.FlipY = dodge.CurrentPathway == UnbeatableWhiteLabelPathways.Top;
                    RenderSprite(visuals, note, Fade(visuals.SpriteColor, visibility));
                    Place(visuals.Root, x + note.Side.Pick(-HIDE_DISTANCE, HIDE_DISTANCE), y);
                    stage.Render(visuals.Root);
                    break;
                case UnbeatableWhiteLabelHoldNote hold:
                    RenderHold(hold, visuals, y, color, time);
                    break;
                // A stunned double is drawn where its end time places it, one unit above its
                // current pathway.
                case UnbeatableWhiteLabelDoubleNote { Stunned: true } double_:
                    visuals.Animator.Play("DefaultDoubleEnemyScream");
                    x = (float)note.XPosFromTimeOffset((float)(double_.EndTime - note.HitTime));
                    y = UnbeatableWhiteLabelPathways.GetPathwayY(double_.CurrentPathway) + 1;
                    goto default;
                case UnbeatableWhiteLabelSpamNote spam:
                    // Hit animations cycle through 1, 2 and 3 whenever the swing count changes; 4
                    // swings picks Hit2.
                    if (spam.Swings != visuals.Hits)
                    {
                        visuals.Animator.Play($"DefaultSpamEnemyHit{(spam.Swings % 3) + 1}", true);
                        visuals.Hits = spam.Swings;
                    }
                    // Stunned notes are pinned at the target X.
                    if (spam.Stunned) x = target;
                    goto default;
                // Freestyle children are drawn at 0.67 of the root's starting scale, with alpha
                // 0.6.
                case UnbeatableWhiteLabelFreestyleNote { Parent: not null }:
                    SetScale(visuals.Root, visuals.RootScale * 0.67f);
                    color = Fade(visuals.SpriteColor, CIRCLE_PROGRESS_START);
                    goto default;
                case UnbeatableWhiteLabelFreestyleNote freestyle:
                    // Hits count destroyed children, plus one while the note is stunned.
                    int freestyleHits = freestyle.Children.Count(child => child.Destroyed) + (freestyle.Stunned ? 1 : 0);
                    if (freestyleHits != visuals.Hits)
                    {
                        visuals.Animator.Play($"DefaultFreestyleEnemyHit{(freestyleHits % 3) + 1}", true);
                        visuals.Hits = freestyleHits;
                    }
                    if (freestyle.Stunned) x = target;
                    goto default;
                default:
                    RenderSprite(visuals, note, color);
                    RenderCircles(visuals, note);
                    Place(visuals.Root, x, y);
                    stage.Render(visuals.Root);
                    break;
            }
        }
        /// <summary>
        /// Place resets Z to 0, so depth is set afterwards. Nothing is rendered if the Quaver
        /// sprite is missing.
        /// </summary>
        private void RenderQuaver()
        {
            if (stage.Assist == null) return;
            UnbeatableWhiteLabelAssist assist = player.Quaver;
            Place(stage.Assist, assist.X, assist.Y);
            stage.Assist.Transform.LocalZ = DODGE_FADE_TIME;
            SceneSpriteRenderer sprite = UnbeatableWhiteLabelStageComponent.Find(stage.Assist, "Quaver")?.GetComponent<SceneSpriteRenderer>();
            if (sprite == null) return;
            sprite.FlipX = assist.Side == Side.Left;
            sprite.Color = new Vector4(1f, 1f, 1f, assist.Alpha);
            stage.Render(stage.Assist);
        }
        /// <summary>
        /// Faces the sprite by the note's side and applies this frame's color.
        /// </summary>
        private void RenderSprite(NoteVisuals visuals, UnbeatableWhiteLabelNote note, Vector4 color)
        {
            if (visuals.SpriteRenderer == null) return;
            visuals.SpriteRenderer.FlipX = note.Side == Side.Left;
            visuals.SpriteRenderer.Color = color;
        }
    }
}

/*
 * Drives the player character for a lane-based rhythm game, made of a primary figure that jumps
 * and attacks and a secondary figure that takes over most attack animations while a sustain is
 * held. Air and ground attacks record the last jump pathway and timestamps, and InAir and the
 * hologram timings come from those timestamps measured against the conductor clock. Each Think
 * frame picks a vertical position, either the average of the held sustains (smoothed by a
 * second-order system) or an eased jump arc, and then places and scales both figures. Damage,
 * death and sustain changes arrive through listeners registered in the constructor, and Reset
 * restores the jump state between runs.
 */
#nullable enable

using CloneDash.Common;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Game.Entities;
using CloneDash.Game.Input;
using CloneDash.Game.Logic;
using CloneDash.Scenes;
using Nucleus;
using Nucleus.Types;
using System;

namespace CloneDash.Game
{
    public class MuseDash1CharacterComponent : IRhythmGameComponent, IRhythmGameThinker
    {
        private readonly Conductor Conductor;
        private readonly GameEventManager Events;
        private readonly RhythmGameLevel level;
        private readonly MashComponent Mash;
        private readonly PathwaysComponent Pathways;
        private readonly MuseDash1GameplayQuirksComponent quirks;
        private readonly MuseDash1ScenesComponent Scenes;
        private readonly ISustainManager Sustains;

        public IMuseDash1CharacterInstance Character { get; }

        /// <summary>
        /// Set by TriggerDeath and cleared only by Reset. While set, PlayHurtAnimation plays
        /// nothing, so the death animation is not overwritten.
        /// </summary>
        private bool Dead;
        /// <summary>
        /// Set by an air attack that hits a non-double enemy and cleared by a ground attack that
        /// does the same. While sustaining, it decides between dash and press animations.
        /// </summary>
        private bool HologramInAir;
        
        /// <summary>
        /// The pathway of the last air attack. It is the start height of the jump arc in GetPlayerY
        /// and the reported pathway while InAir is true.
        /// </summary>
        private PathwayId LastJumpPathway;
        /// <summary>
        /// A sentinel far in the past, so Conductor.Time minus it is huge and no jump or hologram
        /// jump counts as active.
        /// </summary>
        private double LastHologramJumpTIme = double.MinValue / 4;
        private double LastJumpTime = double.MinValue / 4;
        
        public MuseDash1CharacterComponent(ContentSlot<IMuseDash1CharacterInstance> slot,
            Conductor conductor, GameEventManager events, RhythmGameLevel level, MashComponent mash, PathwaysComponent pathways, MuseDash1GameplayQuirksComponent quirks, MuseDash1ScenesComponent scenes, ISustainManager sustains)
        {
            // slot.Value is read once here, so the character instance stays fixed for the life of
            // this component.
            Character = slot.Value;
            Conductor = conductor;
            Events = events;
            this.level = level;
            Mash = mash;
            Pathways = pathways;
            this.quirks = quirks;
            Scenes = scenes;
            Sustains = sustains;

            // These listeners are the only way damage, death and sustain changes reach this
            // component.
            events.Listen<PlayerDamagedGameEvent>(PlayHurtAnimation);
            events.Listen<PlayerDeathGameEvent>(TriggerDeath);

            events.Listen<SustainStateChangedGameEvent>(RelaySustainCallback);
        }

        public bool CanJump => !InAir;

        /// <summary>
        /// Held sustains take priority. With none held, the result is the last jump pathway during
        /// the jump window, else the ground pathway. For example, with nothing held, 0.2s after
        /// jumping with a 0.5s jump duration, the result is LastJumpPathway.
        /// </summary>
        public PathwaySet CharacterPathways
        {
            get
            {
                PathwaySet held = Sustains.GetSustainState();
                return held.IsEmpty
                    ? (InAir ? LastJumpPathway : Pathways.GroundPathway).AsSet
                    : held;
            }
        }

        /// <summary>
        /// Elapsed time since the last air press made while sustaining.
        /// Hologram_TimeToAnimationEnds subtracts the same elapsed time from the secondary figure's
        /// animation length.
        /// </summary>
        public double Hologram_AirTime => Conductor.Time - LastHologramJumpTIme;

        public double Hologram_TimeToAnimationEnds
            => Character.GetSecondary().GetAnimationDuration() - (Conductor.Time - LastHologramJumpTIme);

        /// <summary>
        /// For example, with a jump at 10.0 and a jump duration of 0.5, InAir is true at 10.3 and
        /// false from 10.5. A ground attack resets the timestamp, which ends the jump at once.
        /// </summary>
        public bool InAir
            => Conductor.Time - LastJumpTime < Character.GetJumpDuration();

        public float PlayerScale => 0.005f;

        public double TimeToAnimationEnds
            => Character.GetPrimary().GetAnimationDuration() - (Conductor.Time - LastJumpTime);

        /// <summary>
        /// Constant true, so the conditions using it reduce to the InAir checks alone.
        /// </summary>
        private static bool PathwayTransitionAnimation => true;

        /// <summary>
        /// Returns a reference into quirks.Value rather than a copy, so TriggerDeath reads the
        /// current flag.
        /// </summary>
        private ref MuseDash1GameplayQuirks Quirks => ref quirks.Value;

        /// <summary>
        /// Returns true when the input was used: during mash, on any hit, or as a plain jump from
        /// the ground. It returns false only for a miss while already airborne.
        /// </summary>
        public bool AttackAir(PathwayId pathway, in PollResult result)
        {
            // Mash state
            if (Mash.InMashState)
            {
                Events.Fire(new CharacterAttackGameEvent(pathway, true, result));

                PlayCharacterAnimation(CharacterAnimationType.Press);
                return true;
            }

            if (result.Hit)
            {
                Events.Fire(new CharacterAttackGameEvent(pathway, true, result));

                bool isDoubleHit = result.Hit && result.HitEntity is DoubleHitEnemy;
                
                // Pressing on a double note.
                if (isDoubleHit)
                {
                    PlayCharacterAnimation(CharacterAnimationType.DoubleHitContinue);;
                }

                // Hold + Dash
                else if (result.HitEntity is not SustainBeam)
                {
                    if (Sustains.IsSustaining())
                    {
                        // While sustaining, this animation is routed to the secondary figure. It
                        // dashes if that figure is grounded and has an animated height; otherwise
                        // it plays Press or PressYellow depending on timing.
                        PlayCharacterAnimation(!HologramInAir && Character.GetSecondary().GetAnimatedHeight().HasValue
                            ? CharacterAnimationType.Dash
                            : (result.IsPerfect ? CharacterAnimationType.Press : CharacterAnimationType.PressYellow)
                        );
                    }

                    // Press everything else
                    else if (!InAir && PathwayTransitionAnimation)
                    {
                        PlayCharacterAnimation(CharacterAnimationType.Dash);
                    }
                    else
                    {
                        PlayCharacterAnimation(result.IsPerfect ? CharacterAnimationType.Press : CharacterAnimationType.PressYellow);
                    }
                }

                // Ignore double notes.
                if (!isDoubleHit)
                {
                    // Double hits leave the hologram's air state unchanged, so the figure stays
                    // where it was between the two halves.
                    HologramInAir = true;
                }

                LastJumpPathway = pathway;

                // While sustaining, only the hologram timestamp moves. The primary figure, held on
                // the sustain, does not start a jump arc and InAir stays unchanged.
                if (Sustains.IsSustaining())
                {
                    LastHologramJumpTIme = Conductor.Time;
                }
                else
                {
                    LastJumpTime = Conductor.Time;
                }
                
                return true;
            }
            // Ignore inputs where player is in air,
            // but you still gotta give this input to TimedInputs.
            if (CanJump)
            {
                Events.Fire(new CharacterAttackGameEvent(pathway, true, result));

                // Jump is a primary-only animation, so it is skipped during a sustain to avoid
                // moving the held figure.
                if (!Sustains.IsSustaining())
                {
                    PlayCharacterAnimation(CharacterAnimationType.Jump);
                }

                LastJumpPathway = pathway;
                
                if (Sustains.IsSustaining())
                {
                    LastHologramJumpTIme = Conductor.Time;
                }
                else
                {
                    LastJumpTime = Conductor.Time;
                }
                
                return true;
            }

            // Airborne and nothing hit: the press is refused, and the caller gets false.
            return false;
        }

        /// <summary>
        /// Unlike AttackAir, this fires the attack event on every call, hit or miss. It also always
        /// ends the current jump.
        /// </summary>
        public void AttackGround(PathwayId pathway, PollResult result)
        {
            // Mash state
            if (Mash.InMashState)
            {
                Events.Fire(new CharacterAttackGameEvent(pathway, false, result));

                PlayCharacterAnimation(CharacterAnimationType.PressMidair);
                return;
            }

            Events.Fire(new CharacterAttackGameEvent(pathway, false, result));
            
            if (result.Hit)
            {   
                // Pressing on a double note.
                if (result.HitEntity is DoubleHitEnemy)
                {
                    PlayCharacterAnimation(CharacterAnimationType.DoubleHitContinue);;
                }

                else if (result.HitEntity is not SustainBeam)
                {
                    // Hold + Dash
                    if (Sustains.IsSustaining())
                    {
                        // While sustaining, the secondary figure dashes if it is airborne,
                        // otherwise it plays a press chosen by timing.
                        PlayCharacterAnimation(HologramInAir
                            ? CharacterAnimationType.DashMidair
                            : (result.IsPerfect
                                ? CharacterAnimationType.PressMidair
                                : CharacterAnimationType.PressYellowMidair));
                    }

                    // Press everything else
                    else if (InAir && PathwayTransitionAnimation)
                    {
                        PlayCharacterAnimation(CharacterAnimationType.DashMidair);
                    }
                    else
                    {
                        PlayCharacterAnimation(result.IsPerfect
                            ? CharacterAnimationType.PressMidair
                            : CharacterAnimationType.PressYellowMidair);
                    }
                }

                // Ignore double notes.
                if (result.HitEntity is not DoubleHitEnemy)
                {
                    // Returning to ground only on non-double hits mirrors the rule in AttackAir.
                    HologramInAir = false;
                }
            }
            else
            {
                // A miss plays no animation during a sustain, so the held figure keeps its sustain
                // pose.
                if (!Sustains.IsSustaining())
                {
                    if (InAir)
                    {
                        PlayCharacterAnimation(CharacterAnimationType.DashMidair);
                    }
                    else
                    {
                        PlayCharacterAnimation(CharacterAnimationType.Attack);
                    }
                }
            }

            // Reset timer to prevent infinite state.
            LastJumpTime = double.MinValue / 4;
            // With both timestamps reset, InAir is false right away, so the next air press can
            // jump again without waiting out the jump duration.
            LastHologramJumpTIme  = double.MinValue / 4;
        }
        
        /// <summary>
        /// Returns a height for one figure, offset by -1 in every branch. Think subtracts the same
        /// 1 from sustain heights, so both sources line up.
        /// </summary>
        public float GetPlayerY(bool secondary)
        {
            float screenCenter = EngineCore.GetWindowHeight();
            Vector2F groundPosition = Scenes.GetPathwayPosition(Pathways.GroundPathway);

            IMuseDash1CharacterIndividual individual
                = secondary ? Character.GetSecondary() : Character.GetPrimary();

            Vector2F lastPathway = Scenes.GetPathwayPosition(LastJumpPathway);

            // Second character might have a animated height.
            if (secondary && individual.GetAnimatedHeight() is { } value)
            {
                // Linear blend between ground and the last jump pathway. For example, with ground
                // Y 0, pathway Y 4 and value 0.5, the result is 0 + 4 * 0.5 - 1 = 1.
                return groundPosition.Y + (lastPathway.Y - groundPosition.Y) * (value) + -1;
            }
            
            if (!individual.IsInAir())
            {
                return groundPosition.Y + -1;
            }
            
            double axis = individual.GetTimeToAnimationEnd();
            double duration = individual.GetAnimationDuration();

            // Maps the remaining animation time so that the animation start gives 0 and its end
            // gives 1.
            double path = NMath.Remap(axis, duration, 0, 0, 1, false, true);
            
            float eased1 = NMath.Ease.InExpo((float)path);
            float eased2 = NMath.Ease.InCirc(eased1);

            // Eased 0 lands on the last jump pathway's height and eased 1 on the ground, so the
            // figure falls from the pathway toward the ground as the animation runs out.
            double lerped = NMath.Remap(eased2, 0f, 1f, lastPathway.Y, groundPosition.Y, false, false);

            return (float)lerped + -1;
        }

        /// <summary>
        /// Returns false whenever ResolveCharacterY has no height, which outside mash state means
        /// no sustain is held.
        /// </summary>
        public bool IsCharacterNear(PathwayId pathway)
        {
            PathwaySet held = Sustains.GetSustainState();
            
            float centerY;

            {
                float? result = ResolveCharacterY(held);

                if (result is {} value)
                {
                    centerY = value;
                }
                else
                {
                    return false;
                }
            }

            // A quarter of the jump-to-ground distance. For example, with the jump pathway at Y 4
            // and ground at 0, the threshold is 1, so a center of 2.5 counts as near a pathway at
            // 3 (distance 0.5).
            float threshold = MathF.Abs(
                Scenes.GetPathwayPosition(Pathways.JumpPathway).Y
                - Scenes.GetPathwayPosition(Pathways.GroundPathway).Y
            ) * 0.25f;

            return MathF.Abs(centerY - Scenes.GetPathwayPosition(pathway).Y) <= threshold;
        }

        public bool IsCharacterOn(PathwaySet pathways)
        {
            // The requested set is clamped to the layout first, so equality is tested against a
            // set the layout allows.
            return CharacterPathways == Pathways.Layout.Clamp(pathways);
        }

        public void Load()
        {
            Interlude.Spin(null, "Initializing your character...");
            using (StaticSequentialProfiler.StartStackFrame("Initialize Character"))
            {
                Interlude.Spin(null, null);
                Character.Initialize();
                Interlude.Spin(null, null);
                
                // Entrance is played only after Initialize, since it needs the initialized
                // character.
                PlayCharacterAnimation(CharacterAnimationType.Entrance);
            }
        }

        public void OnSustainCallback(SustainBeam sustain, PathwayId pathway, bool wasSustainingBefore,
            bool isSustainingNow, int sustainCount)
        {
            // Counts every active sustain, not just the one that changed. Releasing one of two
            // held sustains therefore leaves isSustaining true and plays no idle animation.
            bool isSustaining = Sustains.ActiveSustains() > 0;
            
            if (isSustainingNow)
            {
                PlayCharacterAnimation(CharacterAnimationType.SustainStart);
            }
            else if (!isSustaining)
            {
                // After the last sustain is released, the idle pose follows the side of the
                // released pathway, air or ground.
                if (Pathways.Layout.IsAirSide(pathway))
                {
                    PlayCharacterAnimation(CharacterAnimationType.IdleMidair);
                }
                else
                {
                    PlayCharacterAnimation(CharacterAnimationType.Idle);
                }
            }

            if (Scenes.HasActiveScene(out IMuseDash1SceneInstance? scene))
            {
                // The scene gets the overall sustain state rather than this sustain's own flag.
                scene.OnPressStateChange(isSustaining, wasSustainingBefore);
            }
        }

        /// <summary>
        /// The types listed first always go to the primary figure. Any other type goes to the
        /// secondary figure while a sustain is held, and to the primary otherwise. For example,
        /// Press during a hold drives the secondary figure.
        /// </summary>
        public void PlayCharacterAnimation(CharacterAnimationType type)
        {
            switch (type)
            {
                // These beat animations should only play on primary character.
                case CharacterAnimationType.Idle:
                case CharacterAnimationType.SustainStart:
                case CharacterAnimationType.Jump:
                case CharacterAnimationType.GameEnd_Init:
                case CharacterAnimationType.GameEnd_Leave:
                case CharacterAnimationType.GameEnd_Reaction:
                case CharacterAnimationType.GameEnd_Soul:
                case CharacterAnimationType.Idle_Success:
                case CharacterAnimationType.Idle_Toy:
                case CharacterAnimationType.Mash:
                case CharacterAnimationType.Shutdown:
                case CharacterAnimationType.IdleMidair:
                case CharacterAnimationType.Extra:
                case CharacterAnimationType.Idle_Fail:
                case CharacterAnimationType.Standby:
                    Character.GetPrimary().PlayAnimation(type);
                    break;
                default:
                    bool hold = Sustains.IsSustaining();
                    
                    if (hold)
                    {
                        // While the level is seeking, secondary animations are dropped rather than
                        // sent to the primary figure.
                        if (!level.IsSeeking)
                        {
                            Character.GetSecondary().PlayAnimation(type);
                        }
                    }
                    else
                    {
                        Character.GetPrimary().PlayAnimation(type);
                    }
                    break;
            }
        }

        public void Prepare()
        {
            Character.Prepare();
        }

        public void Reset()
        {
            // The state is read before Character.Reset, so the scene is told a press ended only
            // when one was in progress.
            bool isSustaining = Sustains.IsSustaining();

            // Clean up, might not have been sustaining. Which is normal.
            if (isSustaining && Scenes.HasActiveScene(out IMuseDash1SceneInstance? scene))
            {
                scene.OnPressStateChange(false, true);
            }
            
            Character.Reset();
            Dead = false;
            
            HologramInAir = false; 
            // The default jump pathway is the jump lane, so a first arc or animated height before
            // any air press uses the jump pathway's height.
            LastJumpPathway = Pathways.JumpPathway;
            LastJumpTime = double.MinValue / 4;
            LastHologramJumpTIme = double.MinValue / 4;
        }
            
        /// <summary>
        /// Exists only while sustains are held. It is created with the first held height so
        /// smoothing starts there without a jump, and it is dropped on release so the next hold
        /// starts fresh.
        /// </summary>
        private SecondOrderSystem? YOffsetSOS;
        
        /// <summary>
        /// In mash state this returns the scene center. Otherwise it averages the held pathways,
        /// each using its active sustain's held height when present or the pathway's position
        /// otherwise. For example, held pathways at 0 and 4 give 2; none held gives null.
        /// </summary>
        public float? ResolveCharacterY(PathwaySet held)
        {
            // Mash state
            if (Mash.InMashState)
            {
                return Scenes.GetCenterPosition().Y;
            }
            
            float sum = 0;
            int count = 0;

            for (int i = 0; i < Pathways.Layout.Count; i++)
            {
                PathwayId pathway = Pathways.Layout.PathwayAt(i);

                if (held.Contains(pathway))
                {
                    sum += Sustains.GetActiveSustain(pathway)?.GetHeldY() ?? Scenes.GetPathwayPosition(pathway).Y;
                    count++;
                }
            }

            if (count == 0)
            {
                return null;
            }
            
            return sum / count;
        }
        
        public void Think(FrameState frameState)
        {
            float? result;

            result = null;
            
            result = ResolveCharacterY(Sustains.GetSustainState());

            if (result is { } value)
            {
                // Created only once per hold, so later frames keep the smoothing state.
                YOffsetSOS ??= new SecondOrderSystem(15, 1, 1, value);

                result = value - 1;
            }
            else
            {
                YOffsetSOS = null;
            }

            // With no sustain held, the primary figure follows the jump arc instead.
            float customPlayerY = result ?? GetPlayerY(false);
            
            float cx = Scenes.GetCenterPosition().X;
            
            // Smoothing applies only while held; the height is negated before being set as the
            // position.
            Character.GetPrimary().SetPos(new Vector2F(cx - 1, -(YOffsetSOS?.Update(customPlayerY) ?? customPlayerY)));
            Character.GetPrimary().SetScale(new Vector2F(PlayerScale));
            
            Character.GetSecondary().SetPos(new Vector2F(cx - 1, -GetPlayerY(true)));
            Character.GetSecondary().SetScale(new Vector2F(PlayerScale));
            
            // Runs after both figures have been placed for this frame.
            Character.Think();
        }
        
        private void PlayHurtAnimation(ref PlayerDamagedGameEvent ev)
        {
            // Only hurting damage plays an animation, and never after death.
            if (!ev.Hurt || Dead)
                return;

            if (InAir)
            {
                PlayCharacterAnimation(CharacterAnimationType.MidairHit);
            }
            else
            {
                PlayCharacterAnimation(CharacterAnimationType.Hit);
            }
        }
        
        /// <summary>
        /// Adapts the event's fields to OnSustainCallback's parameter list.
        /// </summary>
        private void RelaySustainCallback(ref SustainStateChangedGameEvent ev)
        {
            OnSustainCallback(ev.Sustain, ev.Pathway, ev.WasSustainingBefore,  ev.IsSustainingNow, ev.SustainCount);
        }

        private void TriggerDeath(ref PlayerDeathGameEvent ev)
        {
            // Not a failable gamemode, do not trigger death
            if (Quirks.PlayableAfterDeath)
                return;

            Dead = true;

            // Sent straight to the primary figure, bypassing the sustain-based routing in
            // PlayCharacterAnimation.
            Character.GetPrimary().PlayAnimation(CharacterAnimationType.Death);
        }
    }
}

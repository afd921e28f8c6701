/*
 * Drives the in-battle elfin model. Prepare can build model data early without uploading textures;
 * Initialize uploads them, or builds the model on the spot, then places the entity at ElfinPoint
 * and hides it; Appear later shows it with an entry animation. Track 0 holds main animations that
 * fall back to standby, track 1 holds overlays, and SwapModel replaces the model until the next
 * Hide restores it.
 */
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Compatibility.MuseDash;
using Nucleus;
using Nucleus.Entities;
using Nucleus.InputDevices;
using Nucleus.Models;
using Nucleus.Models.Runtime;
using Nucleus.Physics;
using Nucleus.Types;
using System;

namespace CloneDash.Elfins {
    public class MuseDash1ElfinInstance {

        public const double APPEAR_DELAY = 2.5;

        // Animations
        public const string IN_ANIMATION = "in";

        public const string NORMAL_STANDBY_ANIMATION = "normal_standby";
        public const string STANDBY_ANIMATION = "standby";

        // Elfin Point
        public static readonly Vector2F ElfinPoint = new Vector2F(-5.5f, -1.3f);

        private RhythmGameLevel gameLevel;
        public readonly MuseDash1ElfinDescriptor Descriptor;

        public MuseDash1ElfinInstance(MuseDash1ElfinDescriptor descriptor, RhythmGameLevel game) {
            gameLevel = game;
            Descriptor = descriptor;
        }

        public ModelEntity? Model {
            get;
            private set;
        }

        /// <summary>
        /// Prefers "standby" and falls back to "normal_standby" when the current model lacks it;
        /// the fallback itself is not checked.
        /// </summary>
        string Standby {
            get {
                if (!HasAnimation(STANDBY_ANIMATION)) {
                    return NORMAL_STANDBY_ANIMATION;
                }
                return STANDBY_ANIMATION;
            }
        }

        public bool HasAnimation(string animation)
            => Model?.Model?.Data.FindAnimation(animation.AsSpan()) != null;

        private ModelData? preparedModel;

        public void Prepare() {
            preparedModel = Descriptor.GetBattleModel(gameLevel, false);
        }

        /// <summary>
        /// Prepared data is cleared once used, so calling Initialize again builds and uploads a new
        /// model and adds another entity.
        /// </summary>
        public void Initialize() {
            var data = preparedModel;
            preparedModel = null;
            if (data != null)
                MuseDash1Compatibility.UploadModelDataTextures(data);
            Model = gameLevel.Add(ModelEntity.Create(data ?? Descriptor.GetBattleModel(gameLevel)));

            Model!.Position = ElfinPoint;
            Model!.Scale = new Vector2F(Descriptor.GetBattleScale());

            Hide();
        }

        private ModelInstance? originalModel = null;

        /// <summary>
        /// Restores any model saved by SwapModel, then leaves the entity invisible in setup pose
        /// with no animations; does nothing before Initialize.
        /// </summary>
        public void Hide() {
            if (Model == null) return;
            if (originalModel != null) { 
                Model.Model = originalModel;
                originalModel = null;
            }

            Model.Visible = false;
            Model.Animations.ClearAllAnimation();
            Model.SetToSetupPose();
        }

        public void Appear() {
            if (Model == null) return;
            if (Model.Visible) return;
            
            Model.Visible = true;

            PlayIn();
        }

        /// <summary>
        /// Returns false without changes when there is no model or no GameObject named prefab; only
        /// the first swap saves the original, so chained swaps still restore the battle model on
        /// Hide.
        /// </summary>
        public bool SwapModel(string prefab) { 
            if (Model == null || MuseDash1Compatibility.StreamingAssets.FindAssetByName<AssetStudio.GameObject>(prefab.AsSpan()) == null) return false;

            if (originalModel == null) { 
                originalModel = Model.Model;
            }

            Model.Model = MuseDash1CharacterDescriptor.PullModelDataFromGameObject(gameLevel, prefab, true).Instantiate();
            PlayIn();

            return true;
        }

        /// <summary>
        /// Plays the animation once, then loops then, or the standby when then is null; an unknown
        /// animation is ignored.
        /// </summary>
        public void PlayAnimation(string animation, string? then=null) { 
            if (Model == null || !HasAnimation(animation)) return;
            Model.Animations.SetAnimation(0, animation, false);
            Model.Animations.AddAnimation(0, then ?? Standby, true, -1);
        }

        public void PlayOverlay(string animation) { 
            if (Model == null || !HasAnimation(animation)) return;
            Model.Animations.SetAnimation(1, animation, false);
        }

        void PlayIn() {
            Model!.SetToSetupPose();

            if (HasAnimation(IN_ANIMATION)) PlayAnimation(IN_ANIMATION);
            else Model.Animations.SetAnimation(0, Standby, true, -1);
        }
    }
}

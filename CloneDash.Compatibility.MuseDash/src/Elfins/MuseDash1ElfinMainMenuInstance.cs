/*
 * Shows an elfin's MainShow model in the main menu with its own AnimationHandler, advanced by the
 * level's render delta on each Render call.
 */
using CloneDash.Characters;
using CloneDash.Common.Compatibility;
using CloneDash.Compatibility.MuseDash;
using Nucleus;
using Nucleus.Models.Runtime;
using Nucleus.Types;
using System;

namespace CloneDash.Elfins {
    public class MuseDash1ElfinMainMenuInstance : IElfinMainMenuInstance {
        public const float CANVAS_PIXELS_PER_UNIT = 100;
        public const float ELFIN_SHOW_SCALE = 2.5f;
        public const float GIRL_MAIN_SHOW_SCALE = 0.5f;

        public const string MAIN_SHOW_STANDBY = "main_show_standby";

        public readonly MuseDash1ElfinDescriptor Descriptor;

        private readonly ModelInstance Model;
        private readonly AnimationHandler Anims = new AnimationHandler();

        public MuseDash1ElfinMainMenuInstance(MuseDash1ElfinDescriptor descriptor) {
            Descriptor = descriptor;

            Model = descriptor.GetMainShowModel(EngineCore.Level).Instantiate();
            Anims.SetModel(Model);

            // Example: a skeleton scale of 0.01 gives 0.01 × 100 × 2.5 / 0.5 = 5.
            Model.Scale = new(descriptor.GetMainShowScale() * CANVAS_PIXELS_PER_UNIT * ELFIN_SHOW_SCALE / GIRL_MAIN_SHOW_SCALE);

            // Uses main_show_standby if present, else the starting animation for MainShow, else
            // standby when that is null or missing from the model; standby itself is not verified.
            var anim = Model.Data.FindAnimation(MAIN_SHOW_STANDBY.AsSpan()) is not null
                ? MAIN_SHOW_STANDBY
                : MuseDash1CharacterDescriptor.GetStartingAnimation(descriptor.ConfigData.MainShow);

            if (anim == null || Model.Data.FindAnimation(anim.AsSpan()) == null) anim = MuseDash1ElfinInstance.STANDBY_ANIMATION;

            Anims.SetAnimation(0, anim, true, -1);
        }

        public IElfinDescriptor GetElfin() => Descriptor;
        public void Update() {
        }
        public void Render(Vector2F offset = default) {
            if (Model == null) return;
            // Position is overwritten every frame by offset, which defaults to the origin.
            Model.Position = offset;
            Anims.AddDeltaTime(EngineCore.Level.RendertimeDelta);
            Anims.Apply(Model);
            Model.Render(true);
        }

        public void Dispose() {
        }
    }
}

/*
 * Wraps one ElfinConfigData entry and answers the game's elfin queries from it. Text is the
 * config's localisation key looked up in the current language, the thumbnail is looked up among
 * streaming assets, and models and scales are delegated to MuseDash1CharacterDescriptor by the
 * Prefab (battle) or MainShow (menu) object name. It also builds the menu and battle runtime
 * objects and adjusts gameplay quirks, including a rule for one elfin paired with one character.
 */
using CloneDash.Characters;
using CloneDash.Common;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using Nucleus;
using Nucleus.Common;
using Nucleus.Common.Graphics;
using Nucleus.Engine;
using Nucleus.Models.Runtime;
using System;

namespace CloneDash.Elfins {
    public class MuseDash1ElfinDescriptor : ModDescriptor, IElfinDescriptor, IContentSource {

        private ICloneDashModProvider modProvider;

        public const string LILITH = "elfin_devil";
        public const string LITTLE_DEVIL_MARIJA = "char_3_evil";
        public const string SILENCER = "elfin_ghost";

        public MuseDash1ElfinDescriptor(ElfinConfigData configData, ICloneDashModProvider provider) {
            modProvider = provider;
            ConfigData = configData;
        }

        public int Index => ConfigData.Index;

        public override string GetID() => MuseDash1ElfinRetriever.GetID(ConfigData);
        public override ICloneDashModProvider GetProvider() => modProvider;

        internal readonly ElfinConfigData ConfigData;

        public override string GetName()
            => CommonDependencies.localize.Find(ConfigData.Name);

        public ReadOnlySpan<char> GetElfinName()
            => CommonDependencies.localize.Find(ConfigData.Name);

        public ReadOnlySpan<char> GetDescription()
            => CommonDependencies.localize.Find(ConfigData.Description);

        public ReadOnlySpan<char> GetPerk()
            => CommonDependencies.localize.Find(ConfigData.Skill);

        /// <summary>
        /// Returns null when no Texture2D carries the config's Thumb name; otherwise converts it
        /// for EngineCore.Level.
        /// </summary>
        public ITexture? GetThumbnailTexture() {

            var txt = MuseDash1Compatibility.StreamingAssets.FindAssetByName<AssetStudio.Texture2D>(ConfigData.Thumb.AsSpan());
            if (txt is not null)
                return UnityAssetUtils.ConvertTexture(EngineCore.Level, txt);

            return null;
        }

        /// <summary>
        /// Passing false for uploadTextures lets the caller defer the upload, as
        /// MuseDash1ElfinInstance.Prepare does.
        /// </summary>
        public ModelData GetBattleModel(Level level, bool uploadTextures = true)
            => MuseDash1CharacterDescriptor.PullModelDataFromGameObject(level, ConfigData.Prefab, uploadTextures);
        public float GetBattleScale()
            => MuseDash1CharacterDescriptor.GetSkeletonScale(ConfigData.Prefab);

        public ModelData GetMainShowModel(Level level)
            => MuseDash1CharacterDescriptor.PullModelDataFromGameObject(level, ConfigData.MainShow, true);
        public float GetMainShowScale()
            => MuseDash1CharacterDescriptor.GetSkeletonScale(ConfigData.MainShow);

        public IElfinMainMenuInstance CreateMainMenu()
            => new MuseDash1ElfinMainMenuInstance(this);

        public bool SilencesCharacter()
            => ConfigData.Prefab == SILENCER;

        /// <summary>
        /// Shared per-elfin quirks are applied first; the LILITH override runs only when the active
        /// character's ID is LITTLE_DEVIL_MARIJA, is skipped when there is no active character, and
        /// overwrites rather than adds to PerfectHpRevive and MusicNoteAddHp.
        /// </summary>
        public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks) {
            MuseDash1GameplayQuirks.ApplyElfinQuirks(GetUniqueID(), ref quirks);
            if (ConfigData.Prefab == LILITH && CharacterMod.Instance.GetActive()?.GetID() == LITTLE_DEVIL_MARIJA) {
                quirks.PerfectHpRevive = 2;
                quirks.MusicNoteAddHp = 2;
            }
        }

        /// <summary>
        /// Always resolves the standard Muse Dash 1 gamemode by its UID.
        /// </summary>
        public IGamemodeDescriptor GetGamemode() => Common.Compatibility.ModStores.Get<Common.Gamemodes.GamemodeMod>().GetDescriptorByUID("gamemode/musedash1/standard");

        // ------------------------- runtime types

        public Type GetRuntimeType() => typeof(MuseDash1ElfinInstance);
    }
}

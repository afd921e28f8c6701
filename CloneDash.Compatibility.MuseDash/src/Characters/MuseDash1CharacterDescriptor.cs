/*
 * Wraps one CharacterConfigData entry. Its models are read from the game objects the config names,
 * and in a level it plays as a MuseDash1CharacterInstance. The static helpers read any character or
 * elfin model by game object name.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Compatibility.MuseDash;
using Nucleus.Engine;
using Nucleus.Models.Runtime;

namespace CloneDash.Characters;

public class MuseDash1CharacterDescriptor(CharacterConfigData configData, ICloneDashModProvider provider) : ModDescriptor, ICharacterDescriptor
{
	public readonly CharacterConfigData ConfigData = configData;

	public override string GetID() => MuseDash1CharacterRetriever.GetID(ConfigData);

	/// <summary>The character and cosplay names, or the ID when the config names neither.</summary>
	public override string GetName()
	{
		string name = $"{ConfigData.CharacterName} {ConfigData.CosplayName}".Trim();
		return name.Length > 0 ? name : GetID();
	}

	public override ICloneDashModProvider GetProvider() => provider;

	/// <summary>
	/// Muse Dash 1 characters change no rules of their own.
	/// </summary>
	public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks)
	{
	}

	public IGamemodeDescriptor GetGamemode() => ModStores.Get<GamemodeMod>().GetDescriptorByUID("gamemode/musedash1/standard");

	public Type GetRuntimeType() => typeof(MuseDash1CharacterInstance);

	/// <summary>Muse Dash 1 characters have no main-menu instance.</summary>
	public ICharacterMainMenuInstance? CreateMainMenu() => null;
	/// <summary>Muse Dash 1 characters have no victory figure here; the screen shows none.</summary>
	public ICharacterVictoryInstance? CreateVictory() => null;
	public ICharacterFailureInstance CreateFailure() => new MuseDashCharacterFailureInstance(this);

	/// <summary>The figure of the failure screen, its scale and the animation it stands by with.</summary>
	public ModelData GetFailModel(Level level) => PullModelDataFromGameObject(level, ConfigData.FailShow, true);
	public float GetFailModelScale() => GetSkeletonScale(ConfigData.FailShow);
	public string? GetFailStandby() => GetStartingAnimation(ConfigData.FailShow);

	/// <summary>
	/// Reads the skeletal model of the game object with that name; with uploadTextures its textures
	/// are uploaded as well.
	/// </summary>
	public static ModelData PullModelDataFromGameObject(Level level, string name, bool uploadTextures)
	{
		ModelData data = MuseDash1Compatibility.LoadModelData(name);
		if (uploadTextures)
			MuseDash1Compatibility.UploadModelDataTextures(data);
		return data;
	}

	/// <summary>The scale of the game object's skeleton, 1 when it gives none.</summary>
	public static float GetSkeletonScale(string name)
		=> MuseDash1Compatibility.FindSkeletonComponent(name)?["scale"] is { } scale ? Convert.ToSingle(scale) : 1;

	/// <summary>The animation the game object's skeleton starts with, or null.</summary>
	public static string? GetStartingAnimation(string name)
		=> MuseDash1Compatibility.FindSkeletonComponent(name)?["startingAnimation"] as string;
}

/*
 * Characters, elfins and fevers over the stand-in install: the character store, an elfin chosen
 * from the console with its quirks and perk, the model runtime playing a character's animations,
 * and the level slots that the active character, elfin and fever fill.
 */
using CloneDash.Characters;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Elfins;
using CloneDash.MD1_Compat.Compatibility;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Models.Runtime;

namespace Tests.Game;

internal static class GameModules
{
	/// <summary>
	/// As the game's start does, loads the modules beside the tests before any store discovers
	/// providers, and makes the marked classes' ConVars and commands.
	/// </summary>
	[System.Runtime.CompilerServices.ModuleInitializer]
	internal static void Load()
	{
		foreach (string module in Directory.GetFiles(AppContext.BaseDirectory, "CloneDash.*.dll"))
			System.Reflection.Assembly.LoadFrom(module);
		EngineCore.RunStaticConstructors();
	}
}

public class CharacterTests
{
	private static readonly string Library = Path.Combine(AppContext.BaseDirectory[..AppContext.BaseDirectory.IndexOf("/tests/")], "stubs", "SteamLibrary");

	[Fact]
	public void CharacterStoreListsTheInstallsCharacters()
	{
		Steam.steam_library.SetValue(Library);
		Assert.Equal(["character/musedash1/bad_girl", "character/musedash1/bass_girl", "character/unbeatable_whitelabel/beat"], CharacterMod.Instance.GetAllDescriptorUIDs().Order());
		ConsoleSystem.Exec("character character/musedash1/bass_girl");
		Assert.Equal("Bassist Stand-in", CharacterMod.Instance.GetActive()?.GetName());
	}

	[Fact]
	public void ElfinChosenFromTheConsoleAppliesItsQuirks()
	{
		Steam.steam_library.SetValue(Library);
		Assert.DoesNotContain("elfin/musedash1/elfin_egg", ElfinMod.Instance.GetAllDescriptorUIDs());
		ConsoleSystem.Exec("elfin elfin/musedash1/elfin_egg");
		IElfinDescriptor egg = ElfinMod.Instance.GetActive()!;
		MuseDash1GameplayQuirks quirks = default;
		egg.ApplyQuirks(ref quirks);
		Assert.True(quirks.NeonEgg);
		Assert.False(egg.SilencesCharacter());
		Assert.Equal("None.", egg.GetPerk().ToString());

		ConsoleSystem.Exec("elfin elfin/musedash1/elfin_robot");
		quirks = default;
		ElfinMod.Instance.GetActive()!.ApplyQuirks(ref quirks);
		Assert.False(quirks.NeonEgg);
		ConsoleSystem.Exec("elfin \"\"");
	}

	[Fact]
	public void ModelPlaysAnimationsBetweenKeysThenQueuedOnes()
	{
		Steam.steam_library.SetValue(Library);
		ModelInstance girl = MuseDash1CharacterDescriptor.PullModelDataFromGameObject(null!, "bass_girl_battle", false).Instantiate();
		AnimationHandler animations = new();
		animations.SetModel(girl);
		animations.SetAnimation(0, "jump", false);
		animations.AddAnimation(0, "idle", true, -1);

		// Halfway to the key at 0.25 s, 200 above the setup height of 60.
		animations.AddDeltaTime(0.125);
		animations.Apply(girl);
		Assert.Equal(160, girl.Bones[1].WorldY, 3);

		// The jump ends at 0.5 s; 0.1 s into idle the body turns halfway to its 5 degree key.
		animations.AddDeltaTime(0.475);
		animations.Apply(girl);
		Assert.Equal(60, girl.Bones[1].WorldY, 3);
		Assert.Equal(2.5f, girl.Bones[1].Rotation, 3);
	}

	[Fact]
	public void CharacterSlotPlaysTheActiveCharacterInALevel()
	{
		Steam.steam_library.SetValue(Library);
		ConsoleSystem.Exec("character character/musedash1/bad_girl");
		RhythmGameLevel level = new CharacterGamemode().Load(MuseDash1Compatibility.FindSong("alpha_dawn")!.GetSheet(1)!, new RhythmGameLoadParameters());
		EngineCore.LoadLevel(level);
		IMuseDash1CharacterInstance character = level.Component<ContentSlot<IMuseDash1CharacterInstance>>().Value;
		character.Initialize();
		IMuseDash1CharacterIndividual player = character.GetPrimary();
		ModelEntity[] figures = [.. level.Entities.OfType<ModelEntity>()];
		Assert.Equal([false, true], figures.Select(figure => figure.Visible));

		player.PlayAnimation(CharacterAnimationType.Jump);
		for (int i = 0; i < 3; i++)
			level.Frame(default, 0.1);
		Assert.True(player.IsInAir());
		Assert.True(figures[1].Model.Bones[1].WorldY > 60);
		for (int i = 0; i < 3; i++)
			level.Frame(default, 0.1);
		Assert.False(player.IsInAir());
		Assert.Equal(0.5, character.GetJumpDuration(), 3);
	}

	[Fact]
	public void FeverSlotTakesTheFeverStoresDefault()
	{
		Steam.steam_library.SetValue(Library);
		ConsoleSystem.Exec("character character/musedash1/bad_girl");
		RhythmGameLevel level = new CharacterGamemode().Load(MuseDash1Compatibility.FindSong("alpha_dawn")!.GetSheet(1)!, new RhythmGameLoadParameters());
		Assert.IsType<MuseDash1FeverRuntime>(level.Component<ContentSlot<IMuseDash1FeverRuntime>>().Value);
	}

	[Fact]
	public void ElfinSwapsModelUntilHidden()
	{
		Steam.steam_library.SetValue(Library);
		ConsoleSystem.Exec("character character/musedash1/bad_girl; elfin elfin/musedash1/elfin_egg");
		RhythmGameLevel level = new CharacterGamemode().Load(MuseDash1Compatibility.FindSong("alpha_dawn")!.GetSheet(1)!, new RhythmGameLoadParameters());
		MuseDash1ElfinInstance elfin = level.Component<ContentSlot<MuseDash1ElfinInstance>>().Value;
		ConsoleSystem.Exec("elfin \"\"");
		elfin.Initialize();
		ModelInstance egg = elfin.Model!.Model;
		elfin.Appear();
		Assert.True(elfin.Model.Visible);

		Assert.False(elfin.SwapModel("elfin_missing"));
		Assert.True(elfin.SwapModel("elfin_robot"));
		Assert.NotSame(egg, elfin.Model.Model);
		elfin.Hide();
		Assert.Same(egg, elfin.Model.Model);
		Assert.False(elfin.Model.Visible);
	}

	/// <summary>Holds the character, elfin and fever slots, filled as the Muse Dash 1 gamemode fills them.</summary>
	private class CharacterGamemode() : RhythmGamemode(null!)
	{
		public override string GetName() => "Characters";
		public override string GetID() => "characters";
		protected override void Compose(RhythmGameLevel level, ServiceCollection parts, ISongChart chart)
		{
			parts.AddSlot<IMuseDash1CharacterInstance>(slot => slot.From(() => CharacterMod.Instance.GetActive()).Required());
			parts.AddSlot<MuseDash1ElfinInstance>(slot => slot.From(() => ElfinMod.Instance.GetActive()));
			parts.AddSlot<IMuseDash1FeverRuntime>(slot => slot.From(() => FeverMod.Instance.GetActive()));
		}
	}
}

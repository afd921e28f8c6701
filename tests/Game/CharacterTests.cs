/*
 * Characters, elfins and fevers over the stand-in install: the character store, an elfin chosen
 * from the console with its quirks and perk, and a Muse Dash 1 level playing the active character,
 * elfin and fever.
 */
using CloneDash.Characters;
using CloneDash.Common.Compatibility.Valve;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Elfins;
using CloneDash.MD1_Compat.Compatibility;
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
		Assert.Null(ElfinMod.Instance.GetActive());
	}

	[Fact]
	public void LevelPlaysTheActiveCharacterWithTheDefaultFever()
	{
		RhythmGameLevel level = Md1LevelTests.Open(2, autoplay: true);
		IMuseDash1CharacterInstance character = level.Component<ContentSlot<IMuseDash1CharacterInstance>>().Value;
		IMuseDash1CharacterIndividual player = character.GetPrimary();
		Assert.Equal(CharacterMod.Instance.GetActive()!.GetName(), character.GetCharacter().GetName());
		Assert.IsType<MuseDash1FeverRuntime>(level.Component<ContentSlot<IMuseDash1FeverRuntime>>().Value);
		// The hologram is added first and hidden; the player is shown.
		ModelEntity[] figures = [.. level.Entities.OfType<ModelEntity>()];
		Assert.Equal([false, true], figures.Select(figure => figure.Visible));

		// Under autoplay the player jumps between 1.25 s and 1.5 s.
		for (int i = 0; i < 29; i++)
			level.Frame(default, 0.05);
		Assert.True(player.IsInAir());
		Assert.Equal(character.GetJumpDuration(), player.GetAnimationDuration(), 3);
		Assert.True(figures[1].Model.Bones[1].WorldY > 60);
		for (int i = 0; i < 12; i++)
			level.Frame(default, 0.05);
		Assert.False(player.IsInAir());
	}

	[Fact]
	public void ElfinAppearsSwapsModelAndARestartHidesIt()
	{
		ConsoleSystem.Exec("elfin elfin/musedash1/elfin_egg");
		RhythmGameLevel level;
		try { level = Md1LevelTests.Open(2, autoplay: true); }
		finally { ConsoleSystem.Exec("elfin \"\""); }
		MuseDash1ElfinInstance elfin = level.Component<ContentSlot<MuseDash1ElfinInstance>>().Value;
		ModelInstance egg = elfin.Model!.Model;
		Assert.False(elfin.Model.Visible);
		// It appears 2.5 s into the level.
		for (int i = 0; i < 52; i++)
			level.Frame(default, 0.05);
		Assert.True(elfin.Model.Visible);

		Assert.False(elfin.SwapModel("elfin_missing"));
		Assert.True(elfin.SwapModel("elfin_robot"));
		Assert.NotSame(egg, elfin.Model.Model);
		level.Restart();
		Assert.Same(egg, elfin.Model.Model);
		Assert.False(elfin.Model.Visible);
	}
}

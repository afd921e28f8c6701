/*
 * The mod-store framework: UID parsing, and a store listing the providers that discovery finds.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Elfins;
using Nucleus.Commands;

namespace Tests.Game;

public class ModStoreTests
{
	[Theory]
	[InlineData("elfin/musedash1/Angela", true)]
	[InlineData("elfin/musedash1/a/b", true)]
	[InlineData("/musedash1/Angela", false)]
	[InlineData("elfin//Angela", false)]
	[InlineData("elfin/musedash1/", false)]
	[InlineData("elfin/musedash1", false)]
	public void TryParseAcceptsOnlyThreeNonEmptyParts(string uid, bool accepted)
	{
		Assert.Equal(accepted, UniqueIDFactory.TryParse(uid, out Range store, out Range provider, out Range descriptor));
		if (accepted)
			Assert.Equal(uid, $"{uid[store]}/{uid[provider]}/{uid[descriptor]}");
	}

	[Fact]
	public void ElfinStoreListsDiscoveredProvidersAndActivatesThroughTheConVar()
	{
		Assert.Contains("elfin/test/helper", ElfinMod.Instance.GetAllDescriptorUIDs());

		ConsoleSystem.Exec("elfin elfin/test/helper");
		Assert.Equal("Helper", ElfinMod.Instance.GetActive()?.GetName());
		ConsoleSystem.Exec("elfin \"\"");
		Assert.Null(ElfinMod.Instance.GetActive());
	}
}

/// <summary>Found by the elfin store's reflection discovery.</summary>
public class TestElfinProvider() : ModProvider<IElfinDescriptor>("Test", "test"), IElfinProvider
{
	public override IEnumerable<string> GetAvailableIDs() => ["helper"];

	public override IElfinDescriptor FindByID(ReadOnlySpan<char> id) => id.SequenceEqual("helper") ? new TestElfin(this) : null!;

	private class TestElfin(ICloneDashModProvider provider) : SimpleModDescriptor("Helper", "helper", provider), IElfinDescriptor
	{
		public ReadOnlySpan<char> GetPerk() => "none";
		public bool SilencesCharacter() => false;
		public void ApplyQuirks(ref MuseDash1GameplayQuirks quirks) { }
		public Type GetRuntimeType() => typeof(object);
		public IGamemodeDescriptor GetGamemode() => null!;
	}
}

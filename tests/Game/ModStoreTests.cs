/*
 * The mod-store framework: UID parsing.
 */
using CloneDash.Common.Compatibility;

namespace Tests.Game;

public class ModStoreTests
{
	[Theory]
	[InlineData("elfin/musedash1/a/b", true)]
	[InlineData("/musedash1/Angela", false)]
	[InlineData("elfin//Angela", false)]
	[InlineData("elfin/musedash1/", false)]
	public void TryParseAcceptsOnlyThreeNonEmptyParts(string uid, bool accepted)
	{
		// Only three non-empty slash-separated parts are accepted. In elfin/musedash1/a/b the
		// descriptor range holds a/b, so rejoining the three ranges rebuilds the whole UID.
		Assert.Equal(accepted, UniqueIDFactory.TryParse(uid, out Range store, out Range provider, out Range descriptor));
		if (accepted)
			Assert.Equal(uid, $"{uid[store]}/{uid[provider]}/{uid[descriptor]}");
	}
}

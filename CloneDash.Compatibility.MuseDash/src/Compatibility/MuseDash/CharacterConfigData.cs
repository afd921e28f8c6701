/*
 * One record of the character config. A character's ID is its BGM name without "_bgm"; the shows
 * name the game objects of its models: the player in battle, the hologram beside it, and the
 * figure of the failure screen.
 */
using Newtonsoft.Json;

namespace CloneDash.Compatibility.MuseDash;

public class CharacterConfigData
{
	[JsonProperty("bgm", Required = Required.Always)]
	public string BGM;

	[JsonProperty("characterName")]
	public string CharacterName = "";

	[JsonProperty("cosplayName")]
	public string CosplayName = "";

	[JsonProperty("battleShow")]
	public string BattleShow = "";

	[JsonProperty("battleSubShow")]
	public string BattleSubShow = "";

	[JsonProperty("failShow")]
	public string FailShow = "";
}

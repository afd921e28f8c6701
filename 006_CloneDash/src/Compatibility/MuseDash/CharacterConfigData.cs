/*
 * One record of the character config. A character's ID is its BGM name without "_bgm".
 */
using Newtonsoft.Json;

namespace CloneDash.Compatibility.MuseDash;

public class CharacterConfigData
{
	[JsonProperty("bgm", Required = Required.Always)]
	public string BGM;
}

/*
 * Maps one character-skin record from JSON. Each JsonProperty attribute binds a camelCase key to a
 * property, so the C# names may differ from the source keys.
 */
using Newtonsoft.Json;

namespace CloneDash.Compatibility.MuseDash
{
    public class CharacterSkinData
    {
        /// <summary>
        /// Newtonsoft leaves a property at its default (zero, false or null) when its key is absent
        /// from the record.
        /// </summary>
        [JsonProperty("index")]
        public Int32 Index
        { get; set; }
        [JsonProperty("albumJsonIndex")]
        public Int32 AlbumJsonIndex
        { get; set; }
        [JsonProperty("mainShow")]
        public String MainShow
        { get; set; }
        [JsonProperty("battleShow")]
        public String BattleShow
        { get; set; }
        [JsonProperty("battleSubShow")]
        public String BattleSubShow
        { get; set; }
        [JsonProperty("victoryShow")]
        public String VictoryShow
        { get; set; }
        [JsonProperty("failShow")]
        public String FailShow
        { get; set; }
        /// <summary>
        /// Boolean keys must hold values that Newtonsoft can convert; a null there fails, because
        /// these properties are not nullable.
        /// </summary>
        [JsonProperty("failIn")]
        public Boolean FailIn
        { get; set; }
        [JsonProperty("chipName")]
        public String ChipName
        { get; set; }
        [JsonProperty("free")]
        public Boolean Free
        { get; set; }
        [JsonProperty("hide")]
        public Boolean Hide
        { get; set; }
        [JsonProperty("exchange")]
        public Boolean Exchange
        { get; set; }
        [JsonProperty("hexie")]
        public Boolean Hexie
        { get; set; }
        /// <summary>
        /// HeadName, AchShow, RecordShow and RecordShow_Vic each have a Hexie-suffixed counterpart
        /// that is read from its own key.
        /// </summary>
        [JsonProperty("headName")]
        public String HeadName
        { get; set; }
        [JsonProperty("headNameHexie")]
        public String HeadNameHexie
        { get; set; }
        [JsonProperty("achShow")]
        public String AchShow
        { get; set; }
        [JsonProperty("achShowHexie")]
        public String AchShowHexie
        { get; set; }
        [JsonProperty("recordShow")]
        public String RecordShow
        { get; set; }
        [JsonProperty("recordShowHexie")]
        public String RecordShowHexie
        { get; set; }
        /// <summary>
        /// The _Vic keys keep their underscore, so the property names match them exactly.
        /// </summary>
        [JsonProperty("recordShow_Vic")]
        public String RecordShow_Vic
        { get; set; }
        [JsonProperty("recordShowHexie_Vic")]
        public String RecordShowHexie_Vic
        { get; set; }
	}
}

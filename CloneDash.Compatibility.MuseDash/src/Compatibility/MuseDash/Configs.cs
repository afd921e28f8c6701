/*
 * Holds a companion's configuration as deserialized from JSON, plus its texts for each language.
 * After loading, PrepareLocalization replaces the display fields with lookup keys built from
 * Prefab. Each AddLocalization call then stores one language's texts and registers them with the
 * shared localizer under those same keys, so the two methods must keep their key formats in step.
 */
using System;
using System.Globalization;
using CloneDash.Common;
using Newtonsoft.Json;
using Nucleus.Common;

namespace CloneDash.Compatibility.MuseDash
{
	/// <summary>
	/// Texts for one language, read from JSON under the same names as the matching companion
	/// fields.
	/// </summary>
	public class ElfinLocalizationData
	{
		[JsonProperty("name")]
		public string Name;

		[JsonProperty("description")]
		public string Description;

		[JsonProperty("skill")]
		public string Skill;

		[JsonProperty("chipName")]
		public string ChipName;

		[JsonProperty("chipDescription")]
		public string ChipDescription;
	}
	public class ElfinConfigData
	{
		/// <summary>
		/// Not read from JSON and settable only from inside the assembly, so it stays 0 until that
		/// code assigns it.
		/// </summary>
		public int Index { get; internal set; } = 0;

		[JsonProperty("name")]
		public string Name { get; set; }

		[JsonProperty("description")]
		public string Description { get; set; }

		[JsonProperty("skill")]
		public string Skill { get; set; }

		[JsonProperty("chipAmount")]
		public int ChipAmount { get; set; }

		[JsonProperty("prefab")]
		public string Prefab { get; set; }

		[JsonProperty("mainShow")]
		public string MainShow { get; set; }

		[JsonProperty("chipName")]
		public string ChipName { get; set; }

		[JsonProperty("chipDescription")]
		public string ChipDescription { get; set; }

		[JsonProperty("chipImage")]
		public string ChipImage { get; set; }

		[JsonProperty("rarity")]
		public string Rarity { get; set; }

		[JsonProperty("free")]
		public bool Free { get; set; }

		[JsonProperty("order")]
		public int Order { get; set; }

		[JsonProperty("hide")]
		public bool Hide { get; set; }

		[JsonProperty("egg")]
		public bool Egg { get; set; } = false;

		[JsonProperty("achShow")]
		public string AchShow { get; set; }

		[JsonProperty("thumb")]
		public string Thumb { get; set; }

		/// <summary>
		/// Holds one entry per culture; adding the same culture again replaces the earlier entry.
		/// </summary>
		public readonly System.Collections.Generic.Dictionary<CultureInfo, ElfinLocalizationData> Localization = new System.Collections.Generic.Dictionary<CultureInfo, ElfinLocalizationData>();

		/// <summary>
		/// Overwrites whatever the JSON supplied for these five fields, so it must run after
		/// deserialization; with Prefab "Fox", Name becomes "#Fox_Name".
		/// </summary>
		internal void PrepareLocalization()
		{
			Name = "#" + Prefab + "_Name";
			Description = "#" + Prefab + "_Description";
			Skill = "#" + Prefab + "_Skill";
			ChipName = "#" + Prefab + "_ChipName";
			ChipDescription = "#" + Prefab + "_ChipDescription";
		}
		internal void AddLocalization(CultureInfo lang, ElfinLocalizationData elfinLocalizationData)
		{
			// The localizer registrations below build their keys from Prefab, so Prefab must
			// already be set when this is called.
			Localization[lang] = elfinLocalizationData;

			CommonDependencies.localize.AddString($"#{Prefab}_Name".AsSpan(), elfinLocalizationData.Name.AsSpan(), lang);
			CommonDependencies.localize.AddString($"#{Prefab}_Description".AsSpan(), elfinLocalizationData.Description.AsSpan(), lang);
			CommonDependencies.localize.AddString($"#{Prefab}_Skill".AsSpan(), elfinLocalizationData.Skill.AsSpan(), lang);
			CommonDependencies.localize.AddString($"#{Prefab}_ChipName".AsSpan(), elfinLocalizationData.ChipName.AsSpan(), lang);
			CommonDependencies.localize.AddString($"#{Prefab}_ChipDescription".AsSpan(), elfinLocalizationData.ChipDescription.AsSpan(), lang);
		}
	}




}

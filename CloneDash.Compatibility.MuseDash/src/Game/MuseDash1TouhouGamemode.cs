/*
 * Defines a Muse Dash 1 variant that offers no gamemode inputs or input switches. It differs from
 * the base mode only in how it adds its chart part: the Touhou chart component is registered
 * against the base chart component type.
 */
using System.Collections.Generic;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;

namespace CloneDash.Game;

[MarkForStaticConstruction]
public class MuseDash1TouhouGamemode(ICloneDashModProvider provider) : MuseDash1Gamemode(provider) {
	public const string UUID = "gamemode/musedash1/touhou";
	public override string GetName() => "Muse Dash 1 (Touhou)";
	public override string GetID() => "touhou";
	public override IEnumerable<GamemodeInput> GetInputs() => [];
	public override IEnumerable<GamemodeInputSwitch> GetInputSwitches() => [];
	
	protected override void AddChart(ServiceCollection parts, MD1_GamemodeData data) {
		// The gamemode data is passed on to the Touhou chart component as well.
		parts.AddPartWith<MuseDash1ChartComponent, MuseDash1TouhouChartComponent>(data);
	}
}

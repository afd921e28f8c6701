/*
 * Describes the gamemode and builds a level from a chart. Compose casts the chart's gamemode data
 * to a Beatmap. It then registers the standard parts and input binds, followed by rules,
 * behaviour, presentation and timeline parts, which the level resolves as services.
 */
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Songs;
using CloneDash.Game.Input;
using CloneDash.Settings;
using CloneDash.Unbeatable.Internal;
using Microsoft.Extensions.DependencyInjection;
using System.Collections.Generic;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

public class UnbeatableWhiteLabelGamemode(ICloneDashModProvider provider) : RhythmGamemode(provider) {

    public const string UUID = "gamemode/unbeatable_whitelabel/standard";

    public override string GetName() {
        return "UNBEATABLE [white label]";
    }

    public override string GetID() {
        return "standard";
    }

    /// <summary>
    /// Each pathway in the layout becomes an input, carrying its name, action and colour.
    /// </summary>
    public override IEnumerable<GamemodeInput> GetInputs() {
        var inputs = new List<GamemodeInput>();

        foreach (PathwayDefinition pw in UnbeatableWhiteLabelPathways.Layout.Definitions) {
            inputs.Add(new GamemodeInput(pw.Name, "unbeatable", pw.Action, pw.Color));
        }

        return inputs;
    }

    protected override void Compose(RhythmGameLevel level, ServiceCollection parts, ISongChart chart) {
        // The cast throws if the chart carries data of another type.
        Beatmap beatmap = (Beatmap)chart.GetGamemodeData();

        parts.AddStandardParts(level, UnbeatableWhiteLabelActions.Binds);
        AddRules(level, parts, beatmap);
        AddBehaviour(level, parts);
        AddPresentation(parts);
        AddTimeline(parts, beatmap);
    }

    private static void AddBehaviour(RhythmGameLevel level, ServiceCollection parts) {
        parts.AddPart<UnbeatableWhiteLabelPlayerComponent>();
        parts.AddPart<UnbeatableWhiteLabelJudgeComponent>();

        // Autoplay is read from the level parameters, and the auto player is registered as an
        // input receiver either way.
        parts.AddPart<UnbeatableWhiteLabelAutoPlayer>(autoPlayer => {
            autoPlayer.Enabled = level.GetParameters().Get<bool>("Autoplay");
            level.Component<InputComponent>().Receivers.Add(autoPlayer);
        });
    }

    private static void AddPresentation(ServiceCollection parts) {
        parts.AddPart<ICameraRig, UnbeatableWhiteLabelCameraRig>();
        parts.AddPart<UnbeatableWhiteLabelStageComponent>();
        parts.AddPart<UnbeatableWhiteLabelPlayerVisualsComponent>();
        parts.AddPart<UnbeatableWhiteLabelPlayfieldComponent>();
        parts.AddPart<UnbeatableWhiteLabelHudComponent>();
    }

    private static void AddRules(RhythmGameLevel level, ServiceCollection parts, Beatmap beatmap) {
        parts.AddPart<ComboComponent>();

        // Health is capped at 100 with no invulnerability window. Once health is dead, input
        // polling stops and the result counts as failed.
        parts.AddPart<HealthComponent>(health => {
            health.Max = 100f;
            health.IFrameLength = 0.0;
            health.Reset();

            level.Component<InputComponent>().CanPoll = () => !health.Dead;
            level.Component<ResultComponent>().IsFailed = () => health.Dead;
        });

        // The beatmap is supplied alongside the resolved constructor arguments.
        parts.AddPartWith<UnbeatableWhiteLabelScoreComponent>(beatmap);
        parts.AddPart<INoteRules<UnbeatableWhiteLabelNote>, UnbeatableWhiteLabelNoteRules>();
    }

    private static void AddTimeline(ServiceCollection parts, Beatmap beatmap) {
        parts.AddPart<ScrollComponent>();
        parts.AddPart<UnbeatableWhiteLabelNoteComponents>();

        parts.AddPartWith<UnbeatableWhiteLabelChartComponent>(beatmap);
    }
}

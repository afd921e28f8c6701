/*
 * Defines the Muse Dash 1 gamemode: it lists the lanes and the Fever key as inputs, offers a
 * manual-fever switch, and composes a level by registering parts into a service collection.
 * Composition preloads scene and UI assets, adds the standard rhythm parts, then adds groups in a
 * fixed order: quirks, setup, rules, content, behaviour, presentation and timeline. Several rule
 * parts configure themselves from the quirks component added ahead of them. The md1level console
 * command finds a song by name, checks the difficulty and loads that chart, passing an Autoplay
 * parameter that the auto player reads.
 */
using System.Runtime.CompilerServices;
using CloneDash.Characters;
using CloneDash.Common;
using CloneDash.Common.Compatibility;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Gamemodes.MuseDash.V1.Data;
using CloneDash.Common.Scenes;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Elfins;
using CloneDash.Game;
using CloneDash.Game.Entities;
using CloneDash.Game.Logic;
using CloneDash.Game.Statistics;
using CloneDash.MD1_Compat.Compatibility;
using CloneDash.MD1_Compat.Game.Events;
using CloneDash.Scenes;
using Microsoft.Extensions.DependencyInjection;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common.Commands;
using Nucleus.Common.Extensions;
using Nucleus.Common.Types;
using Nucleus.Entities;
using Nucleus.Logging;

namespace CloneDash.Game;

[MarkForStaticConstruction]
public class MuseDash1Gamemode : RhythmGamemode
{
    public const string UUID = "gamemode/musedash1/standard";

    public MuseDash1Gamemode(ICloneDashModProvider provider) : base(provider)
    {

    }

    public static float GlobalScale => 0.005f;

    public override string GetName() => "Muse Dash 1";
    public override string GetID() => "standard";

    /// <summary>
    /// Merges the pathway definitions of every registered layout and keeps only the first
    /// definition found for each action. An action shared by several layouts therefore appears
    /// once, with the name and color of the layout that listed it first.
    /// </summary>
    public override IEnumerable<GamemodeInput> GetInputs()
    {
        List<PathwayDefinition> inputs = [];

        foreach (PathwayLayout layout in PathwayLayout.Registered)
            foreach (PathwayDefinition definition in layout.Definitions)
                if (inputs.FindIndex(x => x.Action == definition.Action) < 0)
                    inputs.Add(definition);

        // Sorts by NormalizedY in descending order, so a lane at 0.8 is listed before one at 0.2.
        inputs.Sort((a, b) => b.NormalizedY.CompareTo(a.NormalizedY));

        foreach (var input in inputs)
            yield return new GamemodeInput(
                input.Name,
                "musedash",
                input.Action,
                input.Color
            );

        // Fever does not come from any layout, so it is appended after all lanes and uses
        // FEVER_COLOR.
        yield return new GamemodeInput(
            "Fever",
            "musedash",
            MuseDashActions.Fever,
            FEVER_COLOR
        );
    }

    /// <summary>
    /// The single switch is bound to the md1_manualfever variable, which the fever rules also read.
    /// </summary>
    public override IEnumerable<GamemodeInputSwitch> GetInputSwitches()
    {
        yield return new GamemodeInputSwitch(
            "Manual Fever",
            md1_manualfever
        );
    }

    protected override void Compose(RhythmGameLevel level, ServiceCollection parts, ISongChart chart)
    {
        // Scene and UI assets are preloaded before any part is registered.
        MuseDash1SceneRuntime.Preload(chart);
        MD1_GamemodeData data = (MD1_GamemodeData)chart.GetGamemodeData();
        MD1SceneUI.PreloadAssets();

        StandardRhythmParts.AddStandardParts(parts, level, MuseDashActions.Binds);

        // Quirks go first because the rules, behaviour and statistics parts read the combined
        // quirk values.
        AddQuirks(parts);
        AddSetup(parts, data);
        AddRules(level, parts);
        AddContent(parts, data);
        AddBehaviour(level, parts);
        AddPresentation(level, parts, data);
        AddTimeline(parts, data);
    }

    private static void AddBehaviour(RhythmGameLevel level, ServiceCollection parts)
    {
        parts.AddPart<MashComponent>();
        parts.AddPart<MuseDash1CharacterComponent>();
        parts.AddPart<MuseDash1ElfinComponent>();
        parts.AddPart<ISustainManager, StackBasedSustainManager>();
        parts.AddPart<MuseDash1JudgeComponent>();
        // The auto player is always added as an input receiver. Whether it acts depends on the
        // Autoplay level parameter that md1level sets.
        parts.AddEntityPart<AutoPlayer>(autoPlayer =>
        {
            autoPlayer.Enabled = level.GetParameters().Get<bool>("Autoplay");
            level.Component<InputComponent>().Receivers.Add(autoPlayer);
        });
    }

    /// <summary>
    /// Virtual so a derived gamemode can register a different chart component. AddTimeline calls it
    /// after the note rules and entity parts and before the boss component.
    /// </summary>
    protected virtual void AddChart(ServiceCollection parts, MD1_GamemodeData data)
        => parts.AddPartWith<MuseDash1ChartComponent>(data);

    private static void AddContent(ServiceCollection parts, MD1_GamemodeData data)
    {
        parts.AddPart<MuseDash1AssetsComponent>();

        // Tries the active scene first and falls back to the chart's initial scene.
        parts.AddSlot<IMuseDash1SceneInstance>(slot => slot
            .From(() => SceneMod.Instance.GetActive())
            .From(() => SceneMod.Instance.GetDescriptorByUID(data.InitialScene))
            .Required()
        );

        parts.AddPartWith<MuseDash1ScenesComponent>(data);

        parts.AddSlot<IMuseDash1CharacterInstance>(slot => slot
            .From(() => CharacterMod.Instance.GetActive())
            .Required()
        );

        // Unlike the scene and character slots, the elfin slot is not marked Required.
        parts.AddSlot<MuseDash1ElfinInstance>(slot => slot
            .From(() => ElfinMod.Instance.GetActive())
        );
    }

    private static void AddPresentation(RhythmGameLevel level, ServiceCollection parts, MD1_GamemodeData data)
    {
        parts.AddPart<ScreenEffectsComponent>(PrepareShaders);

        // Built by a factory so the component gets a callback for checking whether the level is
        // seeking. It registers the SceneSound names under "musedash1" and sends its output
        // through the scenes component.
        parts.AddPart<HitsoundComponent>(sp => {
            HitsoundComponent component = new(() => level.IsSeeking);
            component.RegisterEnum<SceneSound>("musedash1");
            component.AddOutput(new MuseDash1SceneHitsoundOutput(level.Component<MuseDash1ScenesComponent>()));
            return component;
        });
        
        parts.AddPart<ICameraRig, MuseDash1CameraRig>();
        parts.AddPartWith<MuseDash1BackgroundComponent>(data);
        parts.AddPart<MuseDash1BattleFXComponent>();
        parts.AddPart<MuseDash1AudioVisualizationComponent>();
        parts.AddPart<MuseDash1HudComponent>();

        parts.AddSlot<IMuseDash1FeverRuntime>(slot => slot
            .From(() => FeverMod.Instance.GetActive())
        );
        
        parts.AddPart<MuseDash1FeverFXComponent>();

        parts.AddPart<MuseDash1PlayfieldComponent>();
        parts.AddPart<MuseDash1FailTextComponent>();
    }

    private static void AddQuirks(ServiceCollection parts)
    {
        parts.AddPart<MuseDash1GameplayQuirksComponent>(quirks => {
            // Composition throws if no character is active. The elfin is optional.
            ICharacterDescriptor? charData = CharacterMod.Instance.GetActive()
                ?? throw new ArgumentNullException(nameof(charData));

            IElfinDescriptor? elfinData = ElfinMod.Instance.GetActive();
            // The "is not true" pattern also covers a null elfin. With no elfin, or one that does
            // not silence the character, the character's quirks apply. The elfin's own quirks are
            // applied after that, and mods are applied last.
            if (elfinData?.SilencesCharacter() is not true)
                charData.ApplyQuirks(ref quirks.Value);

            elfinData?.ApplyQuirks(ref quirks.Value);

            MuseDash1GameplayQuirks.ApplyMods(ref quirks.Value);
        });
    }

    private static void AddRules(RhythmGameLevel level, ServiceCollection parts)
    {
        parts.AddPart<ComboComponent>(combo => {
            ref readonly MuseDash1GameplayQuirks quirks = ref level.Component<MuseDash1GameplayQuirksComponent>().Value;
            combo.MissForgiveness = quirks.MissComboForgiveness;
        });

        parts.AddPart<HealthComponent>(health => {
            ref readonly MuseDash1GameplayQuirks quirks = ref level.Component<MuseDash1GameplayQuirksComponent>().Value;
            health.Max = quirks.MaxHP;
            health.IFrameLength = quirks.IFrameLength;
            health.BonusGranted = quirks.HealthBonusGranted;
            health.BonusThreshold = quirks.HealthBonusThreshold;
            health.BonusTimes = quirks.HealthBonusTimes;
            health.DyingSeconds = quirks.DyingSeconds;
            // Reset runs after every limit is assigned, so it works with the quirk values rather
            // than the defaults.
            health.Reset();
        });

        parts.AddPart<FeverComponent>(fever => {
            ref readonly MuseDash1GameplayQuirks quirks = ref level.Component<MuseDash1GameplayQuirksComponent>().Value;
            // The convar is read once, when the part is configured.
            fever.Manual = md1_manualfever.GetBool();
            fever.Max = quirks.MaxFever;
            fever.Duration = quirks.FeverDuration;
            fever.DismissalTime = quirks.PostFeverDismissalTime;
        });

        parts.AddPart<ScoreComponent>();

        // Statistics use the chart and take their accuracy function from the quirks.
        parts.AddPart<StatisticsData>(sp => new(level.GetSongChart())
        {
            AccuracyFunction = level.Component<MuseDash1GameplayQuirksComponent>().Value.AccuracyFunction
        });

        parts.AddPart<MuseDash1RulesComponent>();
    }

    private static void AddSetup(ServiceCollection parts, MD1_GamemodeData data)
    {
        // The lane layout comes from the chart's gamemode data.
        parts.AddPart<PathwaysComponent>(sp => new(data.Layout));

        parts.AddPart<ScrollComponent>(scroll => {
            // Layer remaps from the chart data are added as a scroll modifier.
            scroll.Add<LayerRemapScrollModifier>(new(data.LayerRemaps));
        });
    }

    /// <summary>
    /// This method is an instance method, unlike the other group methods, because it calls the
    /// virtual AddChart.
    /// </summary>
    private void AddTimeline(ServiceCollection parts, MD1_GamemodeData data)
    {
        parts.AddPart<INoteRules<DashEnemy>, MuseDash1NoteRules>();
        parts.AddPart<DashEnemyComponents>();
        // Bosses are set not to render themselves.
        parts.AddEntityPart<Boss>(boss => {
            boss.RendersItself = false;
        });

        AddChart(parts, data);

        parts.AddPart<MuseDash1BossComponent>();

        parts.AddPart<MuseDash1SeekComponent>();
        parts.AddPart<MuseDash1WarningComponent>();
        parts.AddPart<DashEventComponents>();
    }

    /// <summary>
    /// Every effect is added first and Initialize is called once at the end, after the full set
    /// exists.
    /// </summary>
    private static void PrepareShaders(ScreenEffectsComponent effects)
    {
        effects.Add(new SepiaScreenEffect());
        effects.Add(new ChromaticAberrationScreenEffect());
        effects.Add(new MosaicScreenEffect());
        effects.Add(new ScanlinesScreenEffect());
        effects.Add(new FilmGrainScreenEffect());
        effects.Add(new VignetteScreenEffect());
        effects.Add(new ScreenScrollScreenEffect());
        effects.Add(new TVStaticScreenEffect());
        effects.Add(new FlashbangScreenEffect());
        effects.Add(new NoteFreezeScreenEffect());
        effects.Add(new BgFreezeScreenEffect());
        effects.Add(new FocusLinesScreenEffect());
        effects.Add(new NoteVisibilityScreenEffect());
        effects.Add(new BackgroundVisibilityScreenEffect());

        effects.Initialize();
    }

    /// <summary>
    /// Suggestions depend on which argument is being typed. Argument 1 lists song base names
    /// matching the prefix, with the song's display name as help text. Argument 2 lists the
    /// difficulties, and argument 3 lists the autoplay flag. At any other position the outputs are
    /// left unchanged.
    /// </summary>
    private static void clonedash_openmdlevel_autocomplete(ConCommandBase cmd, string argsStr, TokenizedCommand args, int curArgPos, ref string[]? returns, ref string[]? returnHelp)
    {
        if (curArgPos == 1)
        {
            IEnumerable<MD1_Song> songs = MuseDash1Compatibility.FindSongsStartingWith(args.Arg(1));
            returns = [.. songs.Select(s => s.BaseName)];
            returnHelp = [.. songs.Select(s => $" '{s.FetchMetadata().Name}'")];
        }
        else if (curArgPos == 2)
        {
            MuseDashDifficulty[] difficulties = Enum.GetValues<MuseDashDifficulty>();
            // Difficulties are offered as their integer values, and the enum names serve as help
            // text.
            returns = [.. difficulties.Select(d => ((int)d).ToString())];
            returnHelp = [.. difficulties.Select(d => d.ToString())];
        }
        else if (curArgPos == 3)
        {
            returns = ["0", "1"];
            returnHelp = ["Autoplay Off", "Autoplay On"];
        }
    }

    private static void clonedash_openmdlevel_execute(ConCommand cmd, in TokenizedCommand args)
    {
        ReadOnlySpan<char> uuid = args.Arg(1);
        if (uuid.IsEmpty)
        {
            Logs.Warn("Provide a name.");
            return;
        }

        // A missing difficulty defaults to -1. That value, and any value of zero or below, stops
        // the command.
        int difficulty = args.Arg(2, -1);
        if (difficulty <= 0)
        {
            Logs.Warn("Provide a difficulty.");
            return;
        }

        // If the lookup fails, the command prints similar songs with their display and base names,
        // then stops without loading anything.
        MD1_Song? song = MuseDash1Compatibility.FindSong(uuid);
        if (song == null)
        {
            Logs.Warn("Can't find that song.");
            Logs.Print("Here are some similar names:");
            
            foreach (MD1_Song other in MuseDash1Compatibility.FindSimilarSongs(uuid))
                Logs.Print($"    {other.FetchMetadata().Name} ({other.BaseName})");

            return;
        }

        // Autoplay is on only when the third argument is exactly 1. If it is omitted it defaults
        // to 0, so autoplay is off.
        LevelTransitions.LoadSongChart($"Loading '{song.FetchMetadata().Name}'...", song.GetSheet(difficulty), new RhythmGameLoadParameters()
            .Set("Autoplay", args.Arg(3, 0) == 1)
        );
    }

    public static readonly ConVar md1_manualfever = new("md1_manualfever", "0", FCvar.Saved,
        "Fever starts when you press the Fever key instead of when the bar fills.");

    public static ConCommand md1level = new("md1level", clonedash_openmdlevel_execute, 
        clonedash_openmdlevel_autocomplete, "Opens a Muse Dash 1 level.");

    public static readonly Color FEVER_COLOR = new(255, 214, 120, 120);
}

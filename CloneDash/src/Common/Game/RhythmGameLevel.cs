/*
 * Hosts one play session of a chart. The constructor composes a dependency-injection container
 * from core parts plus whatever the gamemode adds. It then runs content slot checks. Initialize
 * resolves every registered part and caches them by role interface. It prepares them in parallel,
 * then loads them in order and feeds chart timing into the conductor. Per frame, thinkers run in
 * phase order and render hooks fan out to the cached arrays. SeekTo resets and repositions every
 * component around the music. The level also exposes console commands for music speed, seeking and
 * window aspect testing.
 */
using System.Runtime.InteropServices;
using CloneDash.Common.Data;
using CloneDash.Common.Gamemodes;
using CloneDash.Common.Songs;
using CloneDash.Common.Systems.Discord;
using CloneDash.Game;

using Microsoft.Extensions.DependencyInjection;

using Nucleus;
using Nucleus.Common.Commands;
using Nucleus.Commands;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.Engine;
using Nucleus.Types;

using Raylib_cs;

namespace CloneDash.Common.Game;

[MarkForStaticConstruction]
public class RhythmGameLevel : Level, IServiceProvider {
	internal RhythmGameLevel(RhythmGamemode gamemode, ISongChart chart, RhythmGameLoadParameters parms) {
		Gamemode   = gamemode;
		Chart      = chart;
		Parameters = parms;

		ServiceCollection parts = [];

		// The level is registered both as the base Level and as itself, so entity parts can add
		// themselves to it and other parts can take either type.
		parts.AddSingleton<Level>(this);
		parts.AddSingleton(this);

		parts.AddPart<GameEventManager>();
		parts.AddPart<MusicComponent>();
		
		// The configure callback runs when the Conductor is first resolved, after Services is
		// assigned, so Component<MusicComponent>() works there.
		parts.AddEntityPart<Conductor>(conductor => {
			conductor.Music  = Component<MusicComponent>();
			conductor.SeekTo = SeekTo;
		});

		// IConductor resolves to the same Conductor singleton rather than building a second one.
		parts.AddSingleton<IConductor>(sp => sp.GetRequiredService<Conductor>());

		gamemode.Compose(this, parts, chart);

		Services = parts.BuildServiceProvider();

		// The first check that returns a reason aborts construction: the container is disposed so
		// parts it already built are released, then the reason is thrown.
		foreach (ContentSlotCheck slotCheck in Services.GetServices<ContentSlotCheck>()) {
			if (slotCheck.Run(this) is not { } reason)
				continue;

			Services.Dispose();

			throw new ContentSlotException(reason);
		}
	}

	/// <summary>
	/// Values are limited to 0.1–4. Changing it mid-game reapplies the speed to the running level
	/// through InitSpeedFromCvar.
	/// </summary>
	public static readonly ConVar musicspeed = new ConVar("musicspeed", "1", Nucleus.Commands.FCvar.None, "Sets the music speed for the game.", 0.1d, 4d, (cv, text, oldvalue) => {
		if (EngineCore.Level is RhythmGameLevel level)
			level.InitSpeedFromCvar();
	});

	/// <summary>
	/// Resizes the window to a test size for the chosen aspect and centres it on the current
	/// monitor. For example, 16:9 on a 1920×1080 monitor at the origin gives a centre of (960,540)
	/// minus half of 1600×900, placing the window at (160,90).
	/// </summary>
	public static ConCommand cdrestest = new ConCommand("cdrestest", (ConCommand _, in TokenizedCommand args) => {
		ReadOnlySpan<char> type = args.ArgS(1);

		Vector2F size;

		if (type.SequenceEqual("16:9")) {
			size = new Vector2F(1600, 900);
		} else if (type.SequenceEqual("19.5:9")) {
			size = new Vector2F(1950, 900);
		} else if (type.SequenceEqual("4:3")) {
			size = new Vector2F(1600, 1200);
		} else {
			Logs.Warn("Expected 16:9, 19.5:9, or 4:3.");
			return;
		}

		OSMonitor monitor = EngineCore.Window.Monitor;

		Vector2F monitorSize   = monitor.Size;
		Vector2F newSizeHalved = (monitor.Position + monitorSize / 2f) - (size / 2f);

		EngineCore.Window.Position = new Vector2F((int)newSizeHalved.X, (int)newSizeHalved.Y);
		EngineCore.Window.Size     = new Vector2F((int)size.X, (int)size.Y);

	});

	public static ConCommand musicseek = new ConCommand("musicseek", (ConCommand _, in TokenizedCommand args) => {
		if (EngineCore.Level.AsNullable<RhythmGameLevel>() is not { } rgLevel) {
			Logs.Warn("Not in game context!");
			return;
		}

		// A missing argument yields -1, so an explicit time of exactly -1 is also treated as
		// unspecified. Other out-of-range values are clamped by SeekTo.
		double time = args.Arg(1, -1d);

		if (time == -1) {
			Logs.Warn("Did not specify a time!");
			return;
		}

		rgLevel.SeekTo(time);
	});

	public static ConVar profilegameload = new ConVar("profilegameload", "0", Nucleus.Commands.FCvar.None, "Profiles the game during loading, then triggers an engine interrupt afterwards to tell you how long each individual component took.");

	public override bool IsInGame {
		get => true;
	}

	public override void CalcView2D(FrameState frameState, ref Camera2D cam) {
		cameraRig?.CalcView2D(frameState, ref cam);
	}

	
	public T Component<T>() => Services.GetRequiredService<T>();

	public IGamemodeDescriptor GetGamemode() {
		return Gamemode;
	}

	public RhythmGameLoadParameters GetParameters() {
		return Parameters;
	}

	public object? GetService(Type serviceType) {
		return Services.GetService(serviceType);
	}

	public ISongChart GetSongChart() {
		return Chart;
	}

	public void EndFrame() {
		endingFrame = true;
	}

	public bool IsSeeking { get; private set; } = false;

	public override void Initialize(params object?[] args) {
		using (StaticSequentialProfiler.StartStackFrame("CD_GameLevel.RichPresenceUpdate")) {
			RichPresenceState presence = default;
			presence.Details = "In Game";
			presence.State   = $"{Gamemode.GetName()} - '{Chart.GetSong().FetchMetadata().Name}'";
			RichPresenceSystem.SetPresence(in presence);
		}
		
		Render3D = false;

		// Resolving each recorded part entry forces every singleton part into existence here.
		// Entity parts are added to the level at this point, not lazily later.
		foreach (RhythmGamePartEntry type in Services.GetServices<RhythmGamePartEntry>()) {
			Services.GetRequiredService(type.Type);
		}

		backgroundPreRenderers = [.. Services.GetServices<IRhythmGameBackgroundPreRenderer>()];
		cameraRig              = Services.GetService<ICameraRig>();
		effects                = Services.GetService<ScreenEffectsComponent>();

		components         = [.. Services.GetServices<IRhythmGameComponent>()];
		entityPostRenderers = [.. Services.GetServices<IRhythmGameEntityPostRenderer>()];
		postRenderers      = [.. Services.GetServices<IRhythmGamePostRenderer>()];
		preRenderers       = [.. Services.GetServices<IRhythmGamePreRenderer>()];
		renderers          = [.. Services.GetServices<IRhythmGameRenderer>()];
		// OrderBy is stable, so thinkers sharing a phase keep their registration order.
		thinkers           = [.. Services.GetServices<IRhythmGameThinker>().OrderBy(thinker => thinker.Phase)];

		// Every component's Prepare runs on the thread pool at once, and the main thread waits on
		// the combined task.
		Task allPrepared = Task.WhenAll(components.Select(part => Task.Run(() => {
			// Make this thread take priority to help keep it responsive while CPU intensive work is being done.
			Thread currentThread    = Thread.CurrentThread;
			ThreadPriority priority = currentThread.Priority;
			
			currentThread.Priority = ThreadPriority.Highest;
			try {
				part.Prepare();
			} finally {
				currentThread.Priority = priority;
			}
		})));

		Interlude.SpinUntilComplete(allPrepared);

		// Still block, in case for exceptions.
		allPrepared.GetAwaiter().GetResult();

		// Load runs one component at a time on this thread, after every Prepare has finished.
		foreach (IRhythmGameComponent part in components) {
			part.Load();
		}

		Conductor       conductor = Component<Conductor>();
		ChartTiming timing    = Chart.GetTiming();

		foreach (TempoChange tempoChange in timing.TempoChanges) {
			conductor.AddTempoChange(tempoChange.Time, tempoChange.Beat, tempoChange.BPM);
		}

		foreach (TimeSignatureChange timeSignatureChange in timing.TimeSignatureChanges) {
			conductor.AddTimeSignatureChange(timeSignatureChange.Beat, timeSignatureChange.Percentage);
		}

		// A chart with no time signature changes gets a single entry at beat 0 so the conductor
		// always has one to work from.
		if (timing.TimeSignatureChanges.Count == 0) {
			conductor.AddTimeSignatureChange(0, 1f);
		}

		// Music is loaded after the conductor's timing so speed and any seek below apply to a
		// loaded track.
		Component<MusicComponent>().Load(Chart.GetAudioTrack());
		
		InitSpeedFromCvar();

		// A missing parameter returns default 0, which means the game starts without seeking.
		int startingBeat = Parameters.Get<int>(RhythmGameLoadParameters.START_MEASURE);

		if (startingBeat != 0) {
			SeekTo(conductor.MeasureToSeconds(startingBeat));
		}

		// When load profiling is on, the results are shown in an engine interrupt as one 16-pixel
		// text row per entry. The list starts at y=8, with accumulators first, then a blank row,
		// then the stack.
		if (StaticSequentialProfiler.Profiling) {
			StaticSequentialProfiler.End(out ProfilerResult stack, out List<KeyValuePair<string, ProfilerAccumulator>> accumulators);
			
			PanicSystem.Interrupt(() => {
				Graphics2D.SetDrawColor(255, 255, 255);
				
				string[] strings = stack.ToStringArray();
				int offset = 0;

				Graphics2D.DrawText(8, 8 + (offset++ * 16), "Accumulators:", "Consolas");
				
				for (int i = 0; i < accumulators.Count; i++) {
					Graphics2D.DrawText(8, 8 + (offset * 16), $"  {accumulators[i].Key}: {accumulators[i].Value.Timer.Elapsed.TotalMilliseconds:F4} ms", "Consolas");
					
					offset++;
				}
				
				offset++;
				Graphics2D.DrawText(8, 8 + (offset++ * 16), "Stack:", "Consolas");
				for (int i = 0; i < strings.Length; i++) {
					Graphics2D.DrawText(8, 8 + (offset * 16), "  " + strings[i], "Consolas");
					
					offset++;
				}
			});
		}

		Component<GameEventManager>().Fire(new LevelLoadedGameEvent());

		// The loading interlude is ended on the main thread once all setup above has completed.
		MainThread.RunASAP(Interlude.End);
	}

	public void InitSpeedFromCvar() {
		Component<MusicComponent>().SetSpeed(musicspeed.GetDouble());
	}

	public override void OnUnload() {
		// Event listeners are cleared before the container is disposed, so disposed parts are not
		// reached through events.
		Component<GameEventManager>().Clear();
		Services.Dispose();
	}

	public override void PostRender(FrameState frameState) {
		foreach (IRhythmGamePostRenderer postRenderer in postRenderers) {
			postRenderer.PostRender(frameState);
		}
		
		// Screen effects bracket the frame: Begin runs in PreRender, and End and Draw run here
		// after every post renderer.
		effects?.End();
		effects?.Draw(frameState);
	}

	public override void PostRenderEntities(FrameState frameState) {
		foreach (IRhythmGameEntityPostRenderer postRenderer in entityPostRenderers) {
			postRenderer.PostRenderEntities(frameState);
		}
	}

	public override void PreRender(FrameState frameState) {
		float w = EngineCore.GetWindowWidth();
		float h = EngineCore.GetWindowHeight();
		
		// The background is cleared only when screen effects exist, immediately after they begin.
		if (effects != null) {
			effects.Begin(w, h);
			EngineCore.Window.ClearBackground(Nucleus.Common.Types.Color.Blank);
		}
		
		foreach (IRhythmGamePreRenderer preRenderer in preRenderers) {
			preRenderer.PreRender(frameState);
		}
	}

	public override void PreRenderBackground(FrameState frameState) {
		foreach (IRhythmGameBackgroundPreRenderer preRenderer in backgroundPreRenderers) {
			preRenderer.PreRenderBackground(frameState);
		}
	}

	public override void Render(FrameState frameState) {
		foreach (IRhythmGameRenderer renderer in renderers) {
			renderer.Render(frameState);
		}
	}

	public void Restart() {
		SeekTo(0);
	}

	public void SeekTo(double time) {
		MusicComponent music = Component<MusicComponent>();
		
		// The time is clamped to the track, for example SeekTo(-3) becomes 0 and anything past
		// Duration becomes Duration. The clamped value is what components and the event receive.
		time = Math.Clamp(time, 0, music.Duration);
		
		// Components can read IsSeeking during the Reset and SeekTo calls below to tell a seek
		// from normal play.
		IsSeeking = true;

		// Every component is reset before the music moves, and every one is repositioned only
		// after the music is at the new time.
		foreach (IRhythmGameComponent part in components) {
			part.Reset();
		}
		
		music.SeekTo(time);
			
		foreach (IRhythmGameComponent part in components) {
			part.SeekTo(time);
		}
		
		IsSeeking = false;

		Conductor conductor = Component<Conductor>();
		
		// The conductor drops its cached time so the next read reflects the new music position.
		conductor.InvalidateTime();
		
		GameEventManager gem = Component<GameEventManager>();
		gem.Fire(new SeekFinishedGameEvent(time));
	}

	public override void Think(FrameState frameState) {
		// The flag is cleared at the start of each frame; a thinker that calls EndFrame stops the
		// thinkers after it for this frame only.
		endingFrame = false;
		
		foreach (IRhythmGameThinker thinker in thinkers) {
			thinker.Think(frameState);

			if (endingFrame)
				return;
		}
	}

	private readonly   RhythmGamemode                 Gamemode;
	/// <summary>
	/// The root container owns every part singleton and is disposed on unload or when a content
	/// slot check fails.
	/// </summary>
	private readonly   ServiceProvider                Services;
	private readonly   ISongChart                     Chart;
	private readonly   RhythmGameLoadParameters       Parameters;

	private ICameraRig?           cameraRig;
	private ScreenEffectsComponent? effects;
	private bool                    endingFrame;

	/// <summary>
	/// The arrays start empty so render hooks before Initialize iterate over nothing.
	/// </summary>
	private IRhythmGameBackgroundPreRenderer[] backgroundPreRenderers = [];
	private IRhythmGameComponent[]             components             = [];
	private IRhythmGameEntityPostRenderer[]    entityPostRenderers     = [];
	private IRhythmGamePostRenderer[]          postRenderers          = [];
	private IRhythmGamePreRenderer[]           preRenderers           = [];
	private IRhythmGameRenderer[]              renderers              = [];
	private IRhythmGameThinker[]               thinkers               = [];
}

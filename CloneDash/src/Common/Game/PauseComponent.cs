/*
 * Coordinates pausing of a rhythm level. Every pause-state change first fires a
 * PauseRequestGameEvent that observers may cancel, then sets level.Paused, with the music paused
 * or resumed alongside. TogglePauseMenu either pauses and builds a pause window with four buttons,
 * or, when the music is paused, removes the window and starts an unpause countdown. That countdown
 * fires an UnpauseStartGameEvent, records UnpauseTime from level.Realtime and schedules a timer of
 * 3 that calls FullUnpause, which resumes the music and clears UnpauseTime back to zero.
 */
using CloneDash.Menu;
using Nucleus;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Elements;

namespace CloneDash.Common.Game;

public partial class PauseComponent : IRhythmGameThinker {
	private RhythmGameLevel level;
	private MusicComponent music;
	private GameEventManager events;
	private InputComponent input;

	public PauseComponent (
		RhythmGameLevel level,
		MusicComponent music,
		GameEventManager events,
		InputComponent input
	) {
		this.level = level;
		this.music = music;
		this.events = events;
		this.input = input;
	}

	/// <summary>
	/// Time elapsed since the countdown began, meaningful only while UnpauseTime is nonzero; for
	/// example, Realtime 12.5 and UnpauseTime 10 give 2.5.
	/// </summary>
	public double DeltaUnpauseTime => level.Realtime - UnpauseTime;

	public RhythmGameThinkPhase Phase => RhythmGameThinkPhase.Input;

	public Panel PauseWindow { get; private set; }

	public double UnpauseTime { get; private set; }

	public void ForcePause () {
		music.Pause();
		SetPauseGuarded(true);
	}

	public void ForceUnpause () {
		music.Resume();
		SetPauseGuarded(false);
	}

	public void FullUnpause () {
		music.Resume();
		SetPauseGuarded(false);
		// Zero marks that no countdown is running, so StartUnpause may start a new one.
		UnpauseTime = 0;
	}
	
	/// <summary>
	/// Tries to set pause state, asking observers first. Returns false if the
	/// pause request game event is cancelled, otherwise sets immediately
	/// without starting the visual pause/unpause sequence.
	/// </summary>
	public bool SetPauseGuarded (bool paused) {
		if (!RequestPause(paused, false))
			return false;

		level.Paused = paused;
		return true;
	}

	public bool StartPause () {
		// fromMenu is true here, letting observers tell menu pauses from forced ones through
		// FromMenu.
		if (!RequestPause(true, true)) return false;

		level.Paused = true;
		music.Pause();
		// Resetting UnpauseTime lets a later StartUnpause begin a new countdown.
		UnpauseTime = 0;
		return true;
	}

	public void StartUnpause () {
		// A countdown is already running until FullUnpause resets UnpauseTime to 0.
		if (UnpauseTime != 0) return;
		events.Fire(new UnpauseStartGameEvent());
		UnpauseTime = level.Realtime;
		level.Timers.Simple(3, () => FullUnpause());
	}

	public void TogglePauseMenu () {
		// Paused music means the menu is open, so this branch closes it; otherwise StartPause runs
		// and the window is built only if no observer cancelled.
		if (music.IsValid() && music.IsPaused) {
			StartUnpause();

			Panel pauseWindow = PauseWindow;
			if (IValidatable.IsValid(ref pauseWindow)) {
				PauseWindow.Remove();
			}
		}
		else if (StartPause()) {
			PauseWindow = new Panel(level.RootPanel) { Size = new(300, 400) };
			PauseWindow.Center();

			FlexPanel menu = new(PauseWindow) {
				Dock = Nucleus.UI.Dock.Fill,
				Direction = Nucleus.Types.Axis.Vertical,
				ChildrenResizingMode = FlexChildrenResizingMode.PreferProportions,
				DockPadding = RectangleF.TLRB(4)
			};

			new PauseMenuButton(menu, "ui/pause_play.png") {
				BorderSize = 0,
				Text = "Return to Game",
				TextSize = 24
			}.OnButtonClick += (self, clickedButton) => {
				PauseWindow.Remove();
				StartUnpause();
			};

			new PauseMenuButton(menu, "ui/pause_restart.png") {
				BorderSize = 0,
				Text = "Restart Level",
				TextSize = 24
			}.OnButtonClick += (self, clickedButton) => {
				// Restarting unpauses at once through FullUnpause, skipping the countdown.
				level.Restart();
				PauseWindow.Remove();
				FullUnpause();
			};

			new PauseMenuButton(menu, "ui/pause_settings.png") {
				BorderSize = 0,
				Text = "Open Preferences...",
				TextSize = 24
			}.OnButtonClick += (self, clickedButton) => {
				Panel panel = new(level.RootPanel);
				panel.SetPaintBackgroundEnabled(false);
				panel.Anchor = Nucleus.Types.Anchor.Center;
				panel.Origin = Nucleus.Types.Anchor.Center;
				panel.DynamicallySized = true;
				panel.Size = new(0.9f);
				var titlebar = new Titlebar(panel) {
					Dock = Dock.Top
				};
				titlebar.MinimizeButton.SetVisible(false);
				titlebar.MaximizeButton.SetVisible(false);
				titlebar.CloseButton.OnButtonClick += (_, _) => { panel.Remove(); };
				titlebar.SetText("Settings");
				new SettingsEditor(panel) {
					Dock = Dock.Fill,
					DockMargin = RectangleF.TLRB(0, 8, 8, 0)
				};
				panel.MakePopup();
			};

			new PauseMenuButton(menu, "ui/pause_exit.png") {
				BorderSize = 0,
				Text = "Exit to Menu",
				TextSize = 24
			}.OnButtonClick += (self, clickedButton) => {
				LevelTransitions.LoadMainMenu();
			};
		}
	}

	// Returns false if any observer cancelled the request.
	private bool RequestPause (bool paused, bool fromMenu) {
		var pauseEvent = new PauseRequestGameEvent(paused, fromMenu);
		// Passed by ref so observers' changes to Cancel are visible after Fire returns.
		events.Fire(ref pauseEvent);
		return !pauseEvent.Cancel;
	}
}

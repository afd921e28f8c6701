/*
 * The base scene HUD: score label and number, combo number with its in/standby/out motion and
 * grade, health and fever bars, the pause button, pop-up hit, health and score texts over the pathways, the battle
 * texts (ready-go, full combo, resume countdown), fever tips, the multi-hit counter, hurt flash and
 * warning, and the result when the song is cleared or failed (also printed to the console): the
 * victory and failure screens on canvases of the install, imported with their behaviours and
 * localization (a plain overlay where the install has none). Variants override the asset loading
 * and combo/score drawing hooks.
 */
using AssetStudio;
using CloneDash.Characters;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Common.Settings;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Game.Statistics;
using Nucleus;
using Nucleus.Common;
using Nucleus.Common.Audio;
using Nucleus.Common.Graphics;
using Nucleus.Common.Types;
using Nucleus.Core;
using Nucleus.ManagedMemory;
using Nucleus.Types;
using Color = Nucleus.Common.Types.Color;
using Texture = Nucleus.Common.Graphics.Texture;

namespace CloneDash.Scenes;

public class MD1SceneUI(IMuseDash1SceneInstance scene, RhythmGameLevel game) : IMuseDash1SceneUI
{
	private const string FONT = "Teko";
	private const float WARNING_LENGTH = 1.5f;
	private static readonly string[] sharedTextures = ["GoldGreat", "GoldPerfect", "ScoreGreat", "ScorePerfect", "ScorePass", "score_English", "power_slider_white", "fever_button", "BtnFeverTipsStart"];
	private static readonly Dictionary<string, Texture2D?> preloaded = [];
	// The canvases' root objects, sounds and the fail panel's parts in the install.
	private const string VICTORY_CANVAS = "PnlVictory", LIKE_CANVAS = "PnlVictoryLike", FAIL_CANVAS = "PnlFail", FAIL_TEXT_CANVAS = "PnlFailText";
	private const string VICTORY_MUSIC = "bgm_victory", FAIL_MUSIC = "bgm_fail", CLICK_SOUND = "sfx_click";
	private const string FAIL_CHARACTER = "GirlShow/Point", FAIL_RESTART = "Buttons/BtnRestart", FAIL_MENU = "Buttons/BtnMenu";
	private const float FAIL_IN_SHOW_DELAY = 1;
	private static readonly UnityCanvasSettings CanvasSettings = new(nameof(MD1SceneUI), false, 60, 100, new(1920, 1080), 0.5f);

	protected readonly IMuseDash1SceneInstance Scene = scene;
	protected readonly RhythmGameLevel Game = game;

	public TextImageRenderItem? ComboNumber, ScoreNumber;
	public ITexture? GoldGreat, GoldPerfect, ScoreGreat, ScorePerfect, ScorePass, ScoreLabel;
	public MuseDash1HudPanel? FullComboText, ReadyGo, Resume321;
	public IShader? StyledTextShader;
	/// <summary>The HUD's own clock, advanced by Think; text animations run on it.</summary>
	public double Time;
	public ComboGrade ComboTextGrade;

	private readonly List<TextImageRenderItem> texts = [];
	private readonly MuseDash1FeverTips feverTips = new();
	private readonly MuseDash1MultiHitTip multiHitTip = new();
	private readonly MuseDash1MultiHitCombo multiHitCombo = new();
	private MuseDash1PauseButton? pauseButton;
	private int score, combo;
	private float health = 1, maxHealth = 1, fever, maxFever = 1;
	private double feverLeft, feverDuration;
	private bool allPerfect, fullCombo, seeking;
	private double comboTime, hurtTime = double.NegativeInfinity, hpAddTime = double.NegativeInfinity, warningTime = double.NegativeInfinity;
	private MuseDash1ComboTextState comboState;
	private StatisticsData? victory;
	private bool failed;
	private StatisticsPanel? victoryPanel;
	private ICharacterVictoryInstance? victoryCharacter;
	private MuseDash1FailAssets? failAssets;
	private UnityCanvasPanel? failPanel;
	private ICharacterFailureInstance? failureCharacter;
	private AudioPlaybackHandle failMusic;

	protected virtual MuseDash1ComboTextClips ComboTextClips => MuseDash1HudAnimations.ComboText;
	protected virtual Color ScoreLabelColor => new(255, 214, 120);
	protected virtual Vector2F ScoreLabelPosition => new(110f, -96f);
	protected virtual string ScoreLabelTexture => "score_English";
	protected virtual Vector2F ScoreNumberPosition => new(110f, -40f);
	protected virtual float ScoreNumberScale => 48f / (ScoreNumber?.FontResolution ?? 90f);
	protected virtual IShader? ScoreNumberShader => StyledTextShader;

	/// <summary>Looks up the HUD's shared textures in the install once, before a level is built.</summary>
	public static void PreloadAssets()
	{
		foreach (string name in sharedTextures)
			if (!preloaded.ContainsKey(name))
				preloaded[name] = MuseDash1Compatibility.StreamingAssets?.FindAssetByName<Texture2D>(name);
	}

	/// <summary>A texture of the install by name; a missing one is blank.</summary>
	public ITexture LoadTextureByName(string name)
	{
		if (!preloaded.TryGetValue(name, out Texture2D? texture))
			preloaded[name] = texture = MuseDash1Compatibility.StreamingAssets?.FindAssetByName<Texture2D>(name);
		return texture == null ? new Texture(default) : UnityAssetUtils.ConvertTexture(Game, texture);
	}

	/// <summary>The combo number's scale, from its in/standby/out motion.</summary>
	public Vector2F GetComboTextScale() => ComboTextClips.Sample(comboState, (float)(Time - comboTime));

	public virtual void SetupComboNumber() =>
		ComboNumber = new(0, double.PositiveInfinity, new(0, -40f), 0, new(1, 1), "0", FONT, Color.White, null) { BorderSize = 4 };

	public virtual void SetupScoreNumber() =>
		ScoreNumber = new(0, double.PositiveInfinity, ScoreNumberPosition, 0, new(1, 1), "0", FONT, Color.White, null) { BorderSize = 4 };

	public virtual void LoadScoreAssets()
	{
		GoldGreat = LoadTextureByName("GoldGreat");
		GoldPerfect = LoadTextureByName("GoldPerfect");
		ScoreGreat = LoadTextureByName("ScoreGreat");
		ScorePerfect = LoadTextureByName("ScorePerfect");
		ScorePass = LoadTextureByName("ScorePass");
	}

	public virtual void LoadBattleTextAssets()
	{
		FullComboText = MuseDash1BattleTexts.FullCombo();
		ReadyGo = MuseDash1BattleTexts.ReadyGo();
		Resume321 = MuseDash1BattleTexts.Resume321();
	}

	public virtual void LoadComboModels() => ScoreLabel = LoadTextureByName(ScoreLabelTexture);

	/// <summary>A dark band behind the combo number.</summary>
	public virtual void RenderComboBackground()
	{
		if (combo <= 0)
			return;
		Graphics2D.SetDrawColor(0, 0, 0, 110);
		Graphics2D.DrawRectangle(-170, -100, 340, 180);
	}

	public virtual void RenderComboForeground()
	{
		if (ComboNumber == null || combo <= 0)
			return;
		ComboNumber.Scale = GetComboTextScale();
		ComboNumber.Render(Time, StyledTextShader);
		Graphics2D.SetDrawColor(ScoreLabelColor);
		Graphics2D.DrawText(0, 50, "COMBO", FONT, 36, TextAlignment.Center, TextAlignment.Center);
	}

	public void Initialize()
	{
		StyledTextShader = Game.Shaders.LoadFragmentShaderFromFile("shaders", "styled_text.fs");
		SetupComboNumber();
		SetupScoreNumber();
		LoadScoreAssets();
		LoadBattleTextAssets();
		LoadComboModels();
		FullComboText?.Initialize(LoadTextureByName);
		ReadyGo?.Initialize(LoadTextureByName);
		Resume321?.Initialize(LoadTextureByName);
		feverTips.Initialize(LoadTextureByName);
		multiHitTip.Initialize();
		multiHitCombo.Initialize();
		if (Game.RootPanel != null)
			pauseButton = new(Game.RootPanel) { Clicked = () => Game.Component<PauseComponent>().TogglePauseMenu() };
	}

	public void Reset()
	{
		foreach (TextImageRenderItem text in texts)
			text.Dispose();
		texts.Clear();
		FullComboText?.Stop();
		ReadyGo?.Stop();
		Resume321?.Stop();
		feverTips.Reset();
		multiHitTip.Hide();
		multiHitCombo.Hide();
		comboState = MuseDash1ComboTextState.None;
		hurtTime = hpAddTime = warningTime = double.NegativeInfinity;
		victory = null;
		failed = false;
		CloseScreens();
	}

	/// <summary>Removes the victory and failure screens, so a restarted or sought song plays on.</summary>
	private void CloseScreens()
	{
		victoryPanel?.Remove();
		failPanel?.Remove();
		(victoryPanel, victoryCharacter, failAssets, failPanel, failureCharacter) = (null, null, null, null, null);
		if (failMusic.IsValid())
			CommonDependencies.audiosystem.DestroyPlayback(ref failMusic);
	}

	public void SetSeeking(bool seeking) => this.seeking = seeking;

	public void Think(double dt)
	{
		Time += dt;
		texts.RemoveAll(text => Time > text.StartTime + text.Length && Dispose(text));
		FullComboText?.Think((float)dt);
		ReadyGo?.Think((float)dt);
		Resume321?.Think((float)dt);
		feverTips.Think(dt);
		multiHitTip.Think(dt);
		multiHitCombo.Think(dt);
		victoryCharacter?.Think();
		FavoritesSystem.Think();
	}

	private static bool Dispose(TextImageRenderItem text)
	{
		text.Dispose();
		return true;
	}

	public void RenderUI()
	{
		float width = EngineCore.GetWindowWidth(), height = EngineCore.GetWindowHeight(), unit = width / 1920f;
		Vector2F offset = Graphics2D.Offset;

		// Score at the top left, in reference pixels from the screen's top-left corner.
		Graphics2D.Offset = new(offset.X, offset.Y + 140 * unit);
		if (ScoreLabel != null && ScoreLabel.IsValid())
		{
			Graphics2D.SetTexture(ScoreLabel);
			Graphics2D.SetDrawColor(ScoreLabelColor);
			Graphics2D.DrawTexturedRectangle(ScoreLabelPosition.X * unit, ScoreLabelPosition.Y * unit, 200 * unit, 50 * unit);
		}
		else
		{
			Graphics2D.SetDrawColor(ScoreLabelColor);
			Graphics2D.DrawText(ScoreLabelPosition.X * unit, ScoreLabelPosition.Y * unit, "SCORE", FONT, 40 * unit, TextAlignment.Near, TextAlignment.Center);
		}
		if (ScoreNumber != null)
		{
			ScoreNumber.StartPosition = new(ScoreNumberPosition.X * unit + ScoreNumber.ImageSize.X * ScoreNumberScale * unit / 2, ScoreNumberPosition.Y * unit);
			ScoreNumber.Scale = new(1, 1);
			ScoreNumber.StartScale = new(ScoreNumberScale * unit, ScoreNumberScale * unit);
			ScoreNumber.Render(Time, ScoreNumberShader);
		}

		// Combo in the middle of the left half.
		Graphics2D.Offset = new(offset.X + width * 0.25f, offset.Y + height * 0.4f);
		RenderComboBackground();
		RenderComboForeground();
		Graphics2D.Offset = offset;

		RenderBars(width, height, unit);
		RenderPauseButton(width, unit);
		Graphics2D.Offset = new(offset.X + width / 2, offset.Y + height - 80 * unit);
		feverTips.Render();
		Graphics2D.Offset = offset;
		multiHitCombo.Render(StyledTextShader!);

		ReadyGo?.Render(width, height);
		FullComboText?.Render(width, height);
		Resume321?.Render(width, height);

		if (Time - hurtTime < MuseDash1HudAnimations.HURT_LENGTH)
		{
			Graphics2D.SetDrawColor(255, 0, 0, (int)(255 * MuseDash1HudAnimations.HURT_ALPHA * (1 - (Time - hurtTime) / MuseDash1HudAnimations.HURT_LENGTH)));
			Graphics2D.DrawRectangle(0, 0, width, height);
		}
		if (Time - warningTime < WARNING_LENGTH && (int)((Time - warningTime) * 4) % 2 == 0)
		{
			Graphics2D.SetDrawColor(255, 40, 40, 220);
			Graphics2D.DrawText(width * 0.75f, height * 0.3f, "WARNING", FONT, 80 * unit, TextAlignment.Center, TextAlignment.Center);
		}
		if (victory != null && victoryPanel == null || failed && failAssets == null)
			RenderResult(width, height, unit);
	}

	private void RenderBars(float width, float height, float unit)
	{
		float barWidth = 600 * unit, barHeight = 24 * unit, x = 40 * unit, y = height - 120 * unit;
		Graphics2D.SetDrawColor(0, 0, 0, 140);
		Graphics2D.DrawRectangle(x, y, barWidth, barHeight);
		Graphics2D.DrawRectangle(x, y + 40 * unit, barWidth, barHeight);
		// A heal swells the health bar for a moment.
		float swell = Time - hpAddTime < MuseDash1HudAnimations.HP_ADD_LENGTH ? MuseDash1HudAnimations.SampleHpAdd((float)(Time - hpAddTime)) : 1;
		Graphics2D.SetDrawColor(255, 70, 110);
		Graphics2D.DrawRectangle(x, y - barHeight * (swell - 1) / 2, barWidth * Math.Clamp(health / Math.Max(maxHealth, 1), 0, 1), barHeight * swell);
		float feverFill = feverDuration > 0 && feverLeft > 0 ? (float)(feverLeft / feverDuration) : maxFever > 0 ? fever / maxFever : 0;
		Graphics2D.SetDrawColor(feverLeft > 0 ? new Color(255, 214, 120) : new Color(0, 234, 255));
		Graphics2D.DrawRectangle(x, y + 40 * unit, barWidth * Math.Clamp(feverFill, 0, 1), barHeight);
		Graphics2D.SetDrawColor(255, 255, 255);
		Graphics2D.DrawText(x + barWidth + 12 * unit, y + barHeight / 2, $"{MathF.Ceiling(health)}/{maxHealth}", FONT, 28 * unit, TextAlignment.Near, TextAlignment.Center);
	}

	/// <summary>Two bars at the top right, over the clickable pause area.</summary>
	private void RenderPauseButton(float width, float unit)
	{
		float size = 96 * unit;
		if (pauseButton != null)
			(pauseButton.Position, pauseButton.Size) = (new(width - size - 20 * unit, 20 * unit), new(size, size));
		Graphics2D.SetDrawColor(255, 255, 255, (int)(255 * MuseDash1HudAnimations.PAUSE_ALPHA));
		Graphics2D.DrawRectangle(width - size + 4 * unit, 40 * unit, 16 * unit, size - 40 * unit);
		Graphics2D.DrawRectangle(width - size + 36 * unit, 40 * unit, 16 * unit, size - 40 * unit);
	}

	private void RenderResult(float width, float height, float unit)
	{
		Graphics2D.SetDrawColor(0, 0, 0, 170);
		Graphics2D.DrawRectangle(0, 0, width, height);
		Graphics2D.SetDrawColor(255, 255, 255);
		string[] lines = ResultLines();
		for (int i = 0; i < lines.Length; i++)
			Graphics2D.DrawText(width / 2, height * 0.3f + i * 56 * unit, lines[i], FONT, (i == 0 ? 72 : 44) * unit, TextAlignment.Center, TextAlignment.Center);
	}

	private string[] ResultLines() => victory is { } stats
		? [$"CLEAR  {stats.Grade}{(allPerfect ? "  ALL PERFECT" : fullCombo ? "  FULL COMBO" : "")}", $"Score {stats.Score}   Max combo {stats.MaxCombo}   Accuracy {stats.Accuracy.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}%",
			$"Perfect {stats.Perfects}   Great {stats.Greats}   Pass {stats.Passes}   Miss {stats.Misses}", $"Early {stats.Earlys}   Late {stats.Lates}"]
		: ["FAILED", $"Score {score}"];

	public void PreRenderWorldspace() { }

	public void PostRenderWorldspace()
	{
		foreach (TextImageRenderItem text in texts)
			text.Render(Time, StyledTextShader);
		multiHitTip.Render();
	}

	/// <summary>The fail text's canvas, over the stage and under the HUD; it sets its own projection.</summary>
	public void RenderFailText() => failAssets?.Text.Render(EngineCore.GetWindowWidth(), EngineCore.GetWindowHeight());

	public void UpdateAllPerfect(bool allPerfect = true) => this.allPerfect = allPerfect;
	public void UpdateFullCombo(bool fullCombo = true) => this.fullCombo = fullCombo;

	public void UpdateScore(int score)
	{
		this.score = score;
		if (ScoreNumber != null)
			ScoreNumber.Text = score.ToString();
	}

	public void UpdateCombo(int combo)
	{
		if (combo == this.combo)
			return;
		if (combo > 0 && this.combo == 0 || combo == 0 && this.combo > 0)
		{
			comboState = combo > 0 ? MuseDash1ComboTextState.In : MuseDash1ComboTextState.Out;
			comboTime = Time;
		}
		this.combo = combo;
		ComboTextGrade = combo >= (int)ComboGrade.High ? ComboGrade.High : combo >= (int)ComboGrade.Middle ? ComboGrade.Middle : combo >= (int)ComboGrade.Low ? ComboGrade.Low : ComboGrade.NotApplicable;
		if (ComboNumber != null)
			ComboNumber.Text = combo.ToString();
	}

	public void UpdateHP(float health, float max) => (this.health, maxHealth) = (health, max);
	public void UpdateFeverProgress(float fever, float max) => (this.fever, maxFever) = (fever, max);
	public void UpdateInFever(double timeLeft, double duration) => (feverLeft, feverDuration) = (timeLeft, duration);

	public void StartMultiHitText()
	{
		multiHitTip.Play();
		multiHitCombo.SetCount(0);
	}

	public void UpdateMultiHitText(int hits) => multiHitCombo.SetCount(hits);

	public void EndMultiHitText()
	{
		multiHitTip.Hide();
		multiHitCombo.Hide();
	}

	public void CreatePerfectHitText(double precision, PathwaySet pathways, bool inFever, EarlyLate earlyLate) =>
		AddText(pathways, inFever ? "PERFECT!" : "PERFECT", inFever ? new Color(255, 214, 120) : new Color(120, 230, 255), earlyLate);

	public void CreateGreatHitText(double precision, PathwaySet pathways, bool inFever, EarlyLate earlyLate) =>
		AddText(pathways, "GREAT", inFever ? new Color(255, 214, 120) : new Color(255, 170, 220), earlyLate);

	public void CreateHealthText(int health, PathwaySet pathways) => AddText(pathways, $"+{health} HP", new Color(255, 90, 120), EarlyLate.None);
	public void CreateScoreText(int score, PathwaySet pathways) => AddText(pathways, $"+{score}", new Color(255, 230, 90), EarlyLate.None);

	private void AddText(PathwaySet pathways, string text, Color color, EarlyLate earlyLate)
	{
		if (seeking)
			return;
		if (earlyLate != EarlyLate.None)
			text += $" {earlyLate.ToString().ToUpperInvariant()}";
		for (PathwaySet left = pathways; !left.IsEmpty; left = left.Without(left.First))
		{
			PathwayId pathway = left.First;
			Vector2F at = Scene.GetPathwayPosition(pathway);
			texts.Add(new(Time, 0.5, at, 0, new(0.6f, 0.6f), text, FONT, color, UITextAnimationFns.UpwardFadeout) { Worldspace = true, BorderSize = 3 });
		}
	}

	public void PlayReadyGo() => ReadyGo?.Play();

	public void PlayFullComboText()
	{
		if (!seeking)
			FullComboText?.Play();
	}

	public void PlayFeverTips(MuseDash1FeverTipsClip clip) => feverTips.Play(clip);
	public void PlayHpAdd() => hpAddTime = Time;
	public void PlayHurtFlash() => hurtTime = Time;
	public void PlayResume321() => Resume321?.Play();
	public void StartWarning() => warningTime = Time;

	/// <summary>
	/// Shows the clear on the victory screen with the chart's best before it; a played (not
	/// autoplayed) clear is kept as a new high score. Continue goes to the main menu, Restart opens
	/// the chart again.
	/// </summary>
	public void OpenVictory(StatisticsData stats)
	{
		victory = stats;
		foreach (string line in ResultLines())
			Logs.Print(line);
		if (Game.RootPanel == null || ImportVictoryCanvas() is not { } assets)
			return;

		ISongChart chart = Game.GetSongChart();
		ISong song = chart.GetSong();
		bool autoplay = Game.GetParameters().Get<bool>("Autoplay");
		int best = LocalHighScoreSystem.GetHighScore(chart);
		if (!autoplay)
			LocalHighScoreSystem.SetHighScore(chart, stats.Score);

		victoryCharacter = Game.Component<MuseDash1CharacterComponent>().Character?.GetCharacter().CreateVictory();
		victoryCharacter?.Initialize(Game);
		victoryCharacter?.PlayAudio();
		MuseDash1VictoryScreen screen = new(assets, stats, chart, best > 0 ? best : null, FavoritesSystem.IsSongFavorited(song), false,
			liked => _ = liked ? FavoritesSystem.FavoriteSong(song) : FavoritesSystem.UnfavoriteSong(song),
			autoplay, victoryCharacter, ReopenChart, LevelTransitions.LoadMainMenu);
		victoryPanel = new(Game.RootPanel, assets, screen) { Size = new(1, 1), DynamicallySized = true };
	}

	/// <summary>
	/// The song stops with the failure, so the level fails rather than clears. The fail text shows
	/// at once; the panel with the character's barrages and failure figure after a moment, and it
	/// offers to restart or go to the main menu.
	/// </summary>
	public void OpenFailure()
	{
		failed = true;
		Game.Component<MusicComponent>().Pause();
		foreach (string line in ResultLines())
			Logs.Print(line);
		if (Game.RootPanel == null || ImportFailCanvas() is not { } assets)
			return;

		failAssets = assets;
		ICharacterDescriptor? character = Game.Component<MuseDash1CharacterComponent>().Character?.GetCharacter();
		failureCharacter = character?.CreateFailure();
		failureCharacter?.Initialize(Game);
		if (failureCharacter != null && assets.Canvas.Find(FAIL_CHARACTER) is { } point)
			point.CustomRender = failureCharacter.Render;

		// The barrages are the character's (by its place in the install's list, found by its BGM, which
		// names it even after the install is read again), each line one.
		int role = character is MuseDash1CharacterDescriptor md1 ? MuseDash1Compatibility.Characters.FindIndex(c => c.BGM == md1.ConfigData.BGM) : -1;
		string[] barrages = FailBarrageConfigData.GetBarrages(role);
		List<CanvasNode> lines = assets.Behaviours.BarrageLines;
		for (int i = 0; i < lines.Count; i++)
			if (lines[i].Text is { } text)
				text.Text = barrages.Length > 0 ? barrages[i % barrages.Length] : "";
		foreach (MuseDash1BarrageText line in assets.Behaviours.BarrageTexts)
			line.Restart();

		// The level stops thinking once it has failed, so the panel moves the text and the figure on.
		UnityCanvasPanel panel = failPanel = new(Game.RootPanel, assets.Canvas) { Size = new(1, 1), DynamicallySized = true, Visible = false, Clicked = ClickFailure };
		panel.Thinking += _ =>
		{
			assets.Text.Update(Math.Min(Game.RealtimeDeltaF, 0.1f));
			failureCharacter?.Think();
		};
		Game.Timers.Simple(assets.FailInShowDelay, () =>
		{
			if (failPanel != panel)
				return;
			panel.Visible = true;
			failureCharacter?.PlayAudio();
			failMusic = MuseDash1VictoryScreen.Play(assets.Music);
		});
	}

	private bool ClickFailure(float x, float y)
	{
		if (failAssets is not { } assets || failPanel is not { Visible: true })
			return false;
		bool restart = assets.Canvas.Find(FAIL_RESTART) is { } restartButton && assets.Canvas.HitTest(restartButton, x, y);
		if (!restart && !(assets.Canvas.Find(FAIL_MENU) is { } menuButton && assets.Canvas.HitTest(menuButton, x, y)))
			return false;
		CloseScreens();
		MuseDash1VictoryScreen.Play(assets.Click);
		if (restart)
			ReopenChart();
		else
			LevelTransitions.LoadMainMenu();
		return true;
	}

	private void ReopenChart() =>
		LevelTransitions.LoadSongChart($"Loading '{Game.GetSongChart().GetSong().FetchMetadata().Name}'...", Game.GetSongChart(), Game.GetParameters());

	/// <summary>The victory canvas and its like button from the install, with their sounds; null without them.</summary>
	public static MuseDash1VictoryAssets? ImportVictoryCanvas()
	{
		MuseDash1CanvasBehaviours behaviours = new(), likeBehaviours = new();
		if (ImportCanvas(VICTORY_CANVAS, behaviours) is not { } canvas)
			return null;
		UnityCanvas? like = ImportCanvas(LIKE_CANVAS, likeBehaviours);
		return new(canvas, behaviours, like, likeBehaviours.LikeButton, Sound(VICTORY_MUSIC), Sound(CLICK_SOUND),
			Sound(MuseDash1VictoryScreen.LIKE_SOUND), Sound(MuseDash1VictoryScreen.UNLIKE_SOUND));
	}

	/// <summary>The fail panel (whose behaviours hold the barrage lines) and the fail text's canvas; null without them.</summary>
	private static MuseDash1FailAssets? ImportFailCanvas()
	{
		MuseDash1CanvasBehaviours behaviours = new();
		if (ImportCanvas(FAIL_CANVAS, behaviours) is not { } canvas || ImportCanvas(FAIL_TEXT_CANVAS, new()) is not { } text)
			return null;
		return new(canvas, behaviours, text, Sound(FAIL_MUSIC), Sound(CLICK_SOUND),
			Sound(MuseDash1VictoryScreen.LIKE_SOUND), Sound(MuseDash1VictoryScreen.UNLIKE_SOUND), FAIL_IN_SHOW_DELAY);
	}

	private static IAudioClip? Sound(string name) => MuseDash1Compatibility.LoadSoundFromName(EngineCore.Level, name);

	/// <summary>
	/// A canvas of the install by its root object's name, or null: its behaviours are captured or
	/// localized, its fonts follow the language, and ui_canvas_report logs it.
	/// </summary>
	private static UnityCanvas? ImportCanvas(string name, MuseDash1CanvasBehaviours behaviours)
	{
		if (MuseDash1Compatibility.StreamingAssets is not { } files || files.FindAssetByName<GameObject>(name) is not { } root)
			return null;
		HashSet<SerializedFile> pinned = [];
		UnityCanvas canvas = UnityCanvas.Import(root, CanvasSettings,
			// Imports again only when another file of the install could be pinned.
			missing =>
			{
				int before = pinned.Count;
				files.LoadDependenciesContaining(name, [.. missing], pinned);
				return pinned.Count > before;
			},
			(canvas, node, behaviour, className, data) => behaviours.Capture(canvas, node, behaviour, className, data)
				|| MuseDash1Localization.Apply(canvas, node, behaviour, className, data));
		MuseDash1Localization.ApplyGlobalFonts(canvas, files.assetsFileList);
		canvas.Report();
		return canvas;
	}

	public bool ShowingVictoryScreen() => victory != null;
	public bool ShowingFailureScreen() => failed;

	public void Dispose()
	{
		foreach (TextImageRenderItem text in texts)
			text.Dispose();
		texts.Clear();
		ComboNumber?.Dispose();
		ScoreNumber?.Dispose();
		multiHitCombo.Dispose();
		pauseButton?.Remove();
		CloseScreens();
	}
}

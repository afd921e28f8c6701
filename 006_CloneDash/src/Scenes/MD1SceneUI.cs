/*
 * The base scene HUD: score label and number, combo number with its in/standby/out motion and
 * grade, health and fever bars, the pause button, pop-up hit, health and score texts over the pathways, the battle
 * texts (ready-go, full combo, resume countdown), fever tips, the multi-hit counter, hurt flash and
 * warning, and the result shown when the song is cleared or failed (also printed to the console).
 * Variants override the asset loading and combo/score drawing hooks.
 */
using AssetStudio;
using CloneDash.Common.Game;
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Compatibility.MuseDash;
using CloneDash.Compatibility.Unity;
using CloneDash.Game;
using CloneDash.Game.Statistics;
using Nucleus;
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
		if (victory != null || failed)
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

	public void RenderFailText()
	{
		if (!failed)
			return;
		Graphics2D.SetDrawColor(255, 80, 80);
		Graphics2D.DrawText(EngineCore.GetWindowWidth() / 2, EngineCore.GetWindowHeight() * 0.2f, "FAILED", FONT, 96, TextAlignment.Center, TextAlignment.Center);
	}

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

	public void OpenVictory(StatisticsData stats)
	{
		victory = stats;
		foreach (string line in ResultLines())
			Logs.Print(line);
	}

	/// <summary>The song stops with the failure, so the level fails rather than clears.</summary>
	public void OpenFailure()
	{
		failed = true;
		Game.Component<MusicComponent>().Pause();
		foreach (string line in ResultLines())
			Logs.Print(line);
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
	}
}

/*
 * Draws the scaled HUD over the level each frame, or only the results panel once the level is
 * cleared or failed. Load subscribes to the clear and fail events, which add a single Continue
 * button to the level's root panel; Reset removes it again. PostRender picks which set of drawers
 * runs, and each drawer reads the combo, health, judge, score and rules components it was built
 * with, without changing them.
 */
namespace CloneDash.Compatibility.UnbeatableWhiteLabel;

using Common.Game;
using Nucleus.Core;
using Nucleus.Types;
using Nucleus.UI;
using Colors = Nucleus.Common.Types.Color;

/// <summary>
/// Draws the in-play HUD (score, accuracy, combo, health bar, fading last judgement) or, once the
/// level is cleared or failed, only the results panel, with Continue under it back to the main menu.
/// </summary>
public class UnbeatableWhiteLabelHudComponent(
    ComboComponent combo,
    GameEventManager events,
    HealthComponent health,
    UnbeatableWhiteLabelJudgeComponent judge,
    RhythmGameLevel level,
    ResultComponent results,
    UnbeatableWhiteLabelNoteRules rules,
    UnbeatableWhiteLabelScoreComponent score) : IRhythmGamePostRenderer, IRhythmGameComponent
{
    private ComboComponent combo = combo;
    private HealthComponent health = health;
    private UnbeatableWhiteLabelJudgeComponent judge = judge;
    private RhythmGameLevel level = level;
    private ResultComponent results = results;
    private UnbeatableWhiteLabelNoteRules rules = rules;
    private UnbeatableWhiteLabelScoreComponent score = score;

    private const string FONT = "Noto Sans";
    private const string FONT_BOLD = "Noto Sans Bold";
    private static readonly Colors BackColor = new(0, 0, 0, 170);
    private static readonly Colors HealthColor = new(255, 73, 114, 255);
    /// <summary>
    /// Seconds the last judgement stays visible, measured against level.Realtime, the same clock
    /// that stamps LastJudgementTime.
    /// </summary>
    private const double JUDGEMENT_DISPLAY_TIME = 0.6;
    private static readonly Colors TextColor = new(245, 245, 245, 255);
    private Button? continueButton;

    public void Load()
    {
        // Both clear and fail lead to the same button, so ShowContinue must stay idempotent.
        events.Listen((ref SongClearedGameEvent _) => ShowContinue());
        events.Listen((ref SongFailedGameEvent _) => ShowContinue());
    }

    /// <summary>
    /// A restart takes Continue away with the results.
    /// </summary>
    public void Reset()
    {
        // Without this, a restarted level would keep the old button, and the guard in ShowContinue
        // would stop a fresh one from being made.
        continueButton?.Remove();
        continueButton = null;
    }

    private void ShowContinue()
    {
        // Guards against a second button if both events fire or one fires twice before Reset.
        if (continueButton != null)
            return;
        continueButton = new Button(level.RootPanel, "Continue")
        {
            Anchor = Anchor.Bottom, Origin = Anchor.Bottom, Position = new(0, -24), Size = new(240, 48)
        };
        // Clicking leaves the level and loads the main menu.
        continueButton.OnButtonClick += (_, _) => CloneDash.LevelTransitions.LoadMainMenu();
    }

    public void PostRender(FrameState frameState)
    {
        // Every size and offset is designed for a 900-pixel-tall window; at 1080 pixels scale is
        // 1.2, so the 56-point combo number draws at 67.2.
        var scale = frameState.WindowHeight / 900f;

        // The results panel replaces the in-play HUD entirely, so score, combo, health and
        // judgement are not drawn on top of it.
        if (results.Cleared || results.Failed)
        {
            this.RenderResults(frameState, scale);
            return;
        }

        this.RenderScore(scale);
        this.RenderCombo(frameState, scale);
        this.RenderHealth(frameState, scale);
        this.RenderJudgement(frameState, scale);
    }

    private static string GetJudgementText(UnbeatableWhiteLabelJudgement judgement)
    {
        var text = UnbeatableWhiteLabelJudgement.TierNames[judgement.Tier];
        // Only judgements with positive bonus score get the signed offset appended.
        if (!judgement.HasBonusScore) return text;

        // Offset is in seconds, so it is multiplied by 1000 and shown as three digits with its
        // sign. An offset of 0.042 gives a linear scale of about 0.904, tier 5 and a bonus of
        // about 0.26, so the text reads "PERFECT + 042".
        var samples = (int)Math.Abs(judgement.Offset * 1000);
        return $"{text} {(judgement.Offset < 0 ? "-" : "+")} {samples:D3}";
    }

    private void RenderCombo(FrameState frameState, float scale)
    {
        // A combo of zero draws nothing.
        if (this.combo.Value <= 0) return;

        Graphics2D.SetDrawColor(TextColor);
        Graphics2D.DrawText(frameState.WindowWidth / 2f, 40f * scale, $"{this.combo.Value}".AsSpan(),
            FONT_BOLD.AsSpan(),
            56f * scale, Anchor.Top);
        Graphics2D.DrawText(frameState.WindowWidth / 2f, 100f * scale, "COMBO".AsSpan(), FONT.AsSpan(), 20f * scale,
            Anchor.Top);
    }

    private void RenderHealth(FrameState frameState, float scale)
    {
        var width = 420f * scale;
        var heightHealth = 18f * scale;
        var x = (frameState.WindowWidth - width) / 2f;
        var y = frameState.WindowHeight - 50f * scale;
        // A non-positive maximum yields an empty bar instead of a division by zero.
        var fill = this.health.Max <= 0 ? 0 : this.health.Value / this.health.Max;

        Graphics2D.SetDrawColor(BackColor);
        Graphics2D.DrawRectangle(new Vector2F(x, y), new Vector2F(width, heightHealth));
        Graphics2D.SetDrawColor(HealthColor);
        Graphics2D.DrawRectangle(new Vector2F(x, y), new Vector2F(width * fill, heightHealth));
        Graphics2D.SetDrawColor(TextColor);
        Graphics2D.DrawText(x + width / 2f, y - 6f * scale, $"{(int)this.health.Value} / {(int)this.health.Max}".AsSpan(),
            FONT.AsSpan(),
            18f * scale,
            Anchor.Bottom);
    }

    private void RenderJudgement(FrameState frameState, float scale)
    {
        // Nothing is drawn until the judge has recorded at least one judgement since its last
        // reset.
        if (this.judge.LastJudgement is not { } judgement) return;

        var time = this.level.Realtime - this.judge.LastJudgementTime;
        if (time >= JUDGEMENT_DISPLAY_TIME) return;

        // Opacity falls linearly from 255 to 0 over the display time, so 0.3 seconds after the
        // judgement it is 127.
        var alpha = (int)(255 * (1 - time / JUDGEMENT_DISPLAY_TIME));
        // Misses use the health bar colour so they stand out from hits.
        var color = judgement.Miss ? HealthColor : TextColor;
        Graphics2D.SetDrawColor(color, alpha);
        Graphics2D.DrawText(frameState.WindowWidth / 2f, frameState.WindowHeight * .3f,
            GetJudgementText(judgement).AsSpan(),
            FONT_BOLD.AsSpan(),
            34f * scale,
            Anchor.Center);
    }

    private void RenderResults(FrameState frameState, float scale)
    {
        var width = 520f * scale;
        var height = 560f * scale;
        var x = (frameState.WindowWidth - width) / 2f;
        var y = (frameState.WindowHeight - height) / 2f;

        Graphics2D.SetDrawColor(BackColor);
        // The whole screen is dimmed first, then the panel is drawn over it in the same
        // translucent colour, which makes the panel darker than its surroundings.
        Graphics2D.DrawRectangle(new Vector2F(0, 0), new Vector2F(frameState.WindowWidth, frameState.WindowHeight));
        Graphics2D.DrawRectangle(new Vector2F(x, y), new Vector2F(width, height));

        var centerX = x + width / 2f;
        var lineY = y + 30f * scale;
        var titleColor = this.results.Failed ? HealthColor : TextColor;
        Graphics2D.SetDrawColor(titleColor);
        Graphics2D.DrawText(centerX, lineY, (this.results.Failed ? "FAILED" : "CLEARED").AsSpan(),
            FONT_BOLD.AsSpan(),
            44f * scale,
            Anchor.Top);

        lineY += 80f * scale;
        Graphics2D.SetDrawColor(TextColor);
        // lineY is passed by reference, so each call moves the next row down by its own spacing.
        RenderResultLine(x, width, ref lineY, scale, "TOTAL SCORE", $"{(int)this.score.TotalScore}");
        RenderResultLine(x, width, ref lineY, scale, "BASE SCORE", $"{(int)this.score.BaseScore}");
        RenderResultLine(x, width, ref lineY, scale, "BONUS", $"{(int)this.score.BonusScore}");
        RenderResultLine(x, width, ref lineY, scale, "ACCURACY", $"{this.score.Accuracy * 100:F2}%");
        RenderResultLine(x, width, ref lineY, scale, "MAX COMBO", $"{this.rules.MaxCombo}");
        lineY += 16f * scale;
        // Counts down from TIER_COUNT (5) to 0, listing all six tier names from PERFECT to MISS.
        for (var index = UnbeatableWhiteLabelJudgement.TIER_COUNT; index >= 0; index--)
            RenderResultLine(x, width, ref lineY, scale,
                UnbeatableWhiteLabelJudgement.TierNames[index], $"{this.score.GetTierCount(index)}");
    }

    private static void RenderResultLine(float x, float width, ref float lineY, float scale, string label, string value)
    {
        Graphics2D.DrawText(x + 40f * scale, lineY, label.AsSpan(), FONT.AsSpan(), 22f * scale, Anchor.TopLeft);
        Graphics2D.DrawText(x + width - 40f * scale, lineY, value.AsSpan(), FONT_BOLD.AsSpan(), 22f * scale,
            Anchor.TopRight);
        // Advances the shared cursor by a fixed row height of 32 scaled pixels.
        lineY += 32f * scale;
    }

    private void RenderScore(float scale)
    {
        Graphics2D.SetDrawColor(TextColor);
        Graphics2D.DrawText(30f * scale, 24f * scale, $"{(int)this.score.TotalScore}".AsSpan(), FONT_BOLD.AsSpan(),
            40f * scale,
            Anchor.TopLeft);
        Graphics2D.DrawText(30f * scale, 74f * scale, $"ACCURACY {this.score.Accuracy * 100:F2}%".AsSpan(),
            FONT.AsSpan(),
            20f * scale, Anchor.TopLeft);
    }
}

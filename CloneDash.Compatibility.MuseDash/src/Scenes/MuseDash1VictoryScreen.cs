/*
 * Drives a Muse Dash style victory panel over an imported Unity canvas. The constructor fills the
 * canvas text nodes from the play's statistics, shows one grade image, sets the like icons,
 * attaches the character render and starts the victory music. The host then calls Update each
 * frame to roll the score up, scroll the song title marquees and stretch the background to the
 * canvas width. It also forwards clicks and like presses. Continue and Restart share a finished
 * flag, so only the first of them runs; each stops the music and plays the click sound before
 * calling its callback. A console command opens the same panel with dummy statistics.
 */
using CloneDash.Characters;
using CloneDash.Common.Gamemodes.MuseDash.V1;
using CloneDash.Common.Songs;
using CloneDash.Compatibility.Unity;
using CloneDash.Game.Statistics;
using CloneDash.Scenes.Levels.MainMenu;
using CloneDash.Settings;
using Nucleus;
using Nucleus.Commands;
using Nucleus.Common;
using Nucleus.Common.Audio;
using Nucleus.Common.Commands;
using Nucleus.Compatibility.AssetStudio;
using Nucleus.Maths.Font;
using Nucleus.Rendering;
using Nucleus.Types;
using Nucleus.UI;
using Nucleus.UI.Layout;
using Nucleus.UI.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Color = System.Drawing.Color;
using File = AssetStudio.File;

namespace CloneDash.Scenes;

[MarkForStaticConstruction]
public class MuseDash1VictoryScreen {
    /// <summary>
    /// Canvas paths looked up with Canvas.Find; they must match the imported canvas's node names
    /// exactly, spelling included.
    /// </summary>
    const string BACKGROUND = "PnlVictory_2D/Bg";
    const string INFO = "PnlVictory_2D/Info";
    const string CHARACTER = "PnlVictory_2D/GirlShow/Point";
    const string CONTINUE = "PnlVictory_2D/Buttons/BtnContinue";
    const string RESTART = "PnlVictory_2D/Buttons/BtnRestart";
    const string DIFFICULTY = "PnlVictory_3D/SongTittle/ImgDifficulty/TxtDifficulty";
    const string ACCURACY = "PnlVictory_3D/SongTittle/TxtAccurcacy/TxtValue";
    const string ADVANCED_JUDGMENT = "PnlVictory_3D/DetailInfo/Other/AdvJudgment";
    /// <summary>
    /// Maps each grade to the name of its image node; the constructor keeps active only the node
    /// with that name.
    /// </summary>
    static readonly Dictionary<StatisticsGrade, string> GradeObjects = new() {
        [StatisticsGrade.SSS] = "ImgGradeGoldS",
        [StatisticsGrade.SS] = "ImgGradeSilverS",
        [StatisticsGrade.S] = "ImgGradeS",
        [StatisticsGrade.A] = "ImgGradeA",
        [StatisticsGrade.B] = "ImgGradeB",
        [StatisticsGrade.C] = "ImgGradeC",
        [StatisticsGrade.D] = "ImgGradeD",
    };
    const string MAX_COMBO = "PnlVictory_3D/SongTittle/TxtMaxCombe/TxtValue";
    const string HIGH_SCORE = "PnlVictory_3D/TxtHighScore";
    const string HIGH_SCORE_VALUE = "PnlVictory_3D/TxtHighScore/TxtValue";
    const string NEW_BEST = "PnlVictory_3D/TxtScore/TxtValue/TxtNewBest";
    const string PERFECT = "PnlVictory_3D/DetailInfo/Other/TxtPerfect/TxtValue";
    const string GREAT = "PnlVictory_3D/DetailInfo/Other/TxtGreat/TxtValue";
    const string PASS = "PnlVictory_3D/DetailInfo/Other/TxtPass/TxtValue";
    const string MISS = "PnlVictory_3D/DetailInfo/Other/TxtMiss/TxtValue";
    const string EARLY = "PnlVictory_3D/DetailInfo/Other/AdvJudgment/TxtEarly/TxtValue";
    const string LATE = "PnlVictory_3D/DetailInfo/Other/AdvJudgment/TxtLate/TxtValue";
    const string SCORE = "PnlVictory_3D/TxtScore/TxtValue";

    public const string LIKE_SOUND = "sfx_count_finish";
    public const string UNLIKE_SOUND = "sfx_common_back";

    /// <summary>
    /// Restart is ignored for the first two seconds. The score roll starts after one second and
    /// lasts 0.75 seconds.
    /// </summary>
    const float RESTART_DELAY = 2f;
    const float SCORE_ROLL_DELAY = 1f;
    const float SCORE_ROLL_TIME = 0.75f;

    public static ConVar md_advancedjudgment = new("md_advancedjudgment", "1", FCvar.Saved, "Shows the EARLY/LATE counts on the victory screen, like Muse Dash's Advanced Judgment toggle.", min: 0, max: 1);

    public static ConCommand md_dummyvictory = new("md_dummyvictory", OpenDummyVictory, DummyVictoryAutocomplete, "Opens a dummy Muse Dash 1 victory panel on the current level. Optional grade: SSS, SS, S, A, B, C or D.");

    /// <summary>
    /// Offers the grade names only while the first argument is being typed.
    /// </summary>
    static void DummyVictoryAutocomplete(ConCommandBase cmd, string argsStr, TokenizedCommand args, int curArgPos, ref string[] returns, ref string[] returnHelp) {
        if (curArgPos == 1)
            returns = GradeObjects.Keys.Select(grade => grade.ToString()).ToArray();
    }

    /// <summary>
    /// Parses the optional grade case-insensitively, defaulting to SSS, and rejects names missing
    /// from GradeObjects. The panel needs a loaded level's root panel to attach to.
    /// </summary>
    static void OpenDummyVictory(ConCommand cmd, in TokenizedCommand args) {
        var gradeArg = args.Arg(1);
        var grade = StatisticsGrade.SSS;
        if (!gradeArg.IsEmpty)
            if (!System.Enum.TryParse(gradeArg, true, out grade) || !GradeObjects.ContainsKey(grade)) {
                Logs.Warn($"Unknown grade '{gradeArg}'. Use SSS, SS, S, A, B, C or D.");
                return;
            }

        if (EngineCore.LoadingLevel || EngineCore.Level?.RootPanel == null) {
            Logs.Warn("No level is ready yet; open the dummy victory panel once a level (like the main menu) has loaded.");
            return;
        }


        var assets = MD1SceneUI.ImportVictoryCanvas();
        if (assets == null) {
            Logs.Warn("Couldn't load the Muse Dash victory panel.");
            return;
        }

        // Declared before the call so the continue callback can capture it and remove the panel
        // once it exists.
        StatisticsPanel panel = null!;
        panel = new StatisticsPanel(EngineCore.Level.RootPanel, StatisticsData.CreateDummy(grade), assets, () => panel?.Remove()) {
            Size = new(1, 1),
            DynamicallySized = true,
        };
    }

    /// <summary>
    /// A null clip yields a Null handle, so callers can pass optional assets straight in. Every
    /// clip is bound to the hit-sound volume setting.
    /// </summary>
    internal static AudioPlaybackHandle Play(IAudioClip? clip) {
        if (clip == null) return AudioPlaybackHandle.Null;
        clip.BindVolumeToConVar(AudioSettings.snd_hitvolume);
        return CommonDependencies.audiosystem.PlaySound(clip);
    }

    /// <summary>Ends the victory music, so only the click sound plays on Continue and Restart.</summary>
    void StopMusic() {
        // Copied to a local because DestroyPlayback takes the handle by ref and a readonly field
        // cannot be passed that way.
        var handle = music;
        if (handle.IsValid()) CommonDependencies.audiosystem.DestroyPlayback(ref handle);
    }

    readonly MuseDash1VictoryAssets assets;
    readonly bool hidden;
    readonly AudioPlaybackHandle music;
    readonly System.Action onContinue;
    readonly System.Action<bool>? onLikedChanged;
    readonly System.Action onRestart;
    readonly int score;
    /// <summary>
    /// Set by the first Continue or Restart; it blocks further button and like actions.
    /// </summary>
    bool finished;
    bool liked;
    bool likePressed;
    /// <summary>
    /// Seconds the like node has been held, compared with the button's hold time on release.
    /// </summary>
    float likeTimer;
    /// <summary>
    /// Seconds since construction, used by the restart delay and the score roll.
    /// </summary>
    float time;

    public MuseDash1VictoryScreen(MuseDash1VictoryAssets assets, StatisticsData stats, ISongChart? chart, int? highScore, bool liked, bool hidden, System.Action<bool>? onLikedChanged, bool autoplay, ICharacterVictoryInstance? character, System.Action onRestart, System.Action onContinue) {
        this.assets = assets;
        this.hidden = hidden;
        this.liked = liked;
        this.onRestart = onRestart;
        this.onContinue = onContinue;
        this.onLikedChanged = onLikedChanged;
        score = stats.Score;

        // Runs first so the icons match the initial liked and hidden state.
        UpdateLikeIcons();

        // The song name lives on a marquee behaviour, so it needs setting on the live component rather than as just
        // text on the node.
        var title = chart?.GetSong().FetchMetadata().Name.ToString() ?? "";
        foreach (var marquee in assets.Behaviours.Marquees)
            marquee.SetText(title);
        SetText(DIFFICULTY, chart?.FetchMetadata().Difficulty ?? "");

        // Two decimals, so an accuracy of 98.5 shows as "98.50 %".
        SetText(ACCURACY, $"{stats.Accuracy:0.00} %");
        SetText(MAX_COMBO, stats.MaxCombo.ToString());
        SetText(PERFECT, stats.Perfects.ToString());
        SetText(GREAT, stats.Greats.ToString());
        SetText(PASS, stats.Passes.ToString());
        SetText(MISS, stats.Misses.ToString());
        SetText(EARLY, stats.Earlys.ToString());
        SetText(LATE, stats.Lates.ToString());
        // The running score counter - starts at 0 and rolls up towards the real score (see Update).
        SetText(SCORE, "0");

        if (highScore != null) {
            // Only the best-so-far is here to compare against - the NEW BEST badge goes on a score that beat it.
            SetText(HIGH_SCORE_VALUE, highScore.Value.ToString());
        } else {
            // Nothing to compare against is better blank than a made-up best score.
            HideText(HIGH_SCORE);
            HideText(HIGH_SCORE_VALUE);
        }

        // A score equal to the best so far shows no badge, because only a strictly higher score
        // counts.
        if (Canvas.Find(NEW_BEST) is { } newBest)
            // Only countable if it was a real play and there was a best-so-far to beat (an autorun doesn't count).
            newBest.Active = !autoplay && highScore is { } best && score > best;

        // Plays the In or Out animation to match the setting, as well as toggling the node.
        var judgmentOn = md_advancedjudgment.GetBool();
        if (Canvas.Find(ADVANCED_JUDGMENT) is { } advanced) {
            advanced.Active = judgmentOn;
            Canvas.Play(ADVANCED_JUDGMENT, judgmentOn ? "AdvJudgmentIn" : "AdvJudgmentOut");
        }

        // A grade with no entry leaves gradeObject null, so no grade image stays active.
        GradeObjects.TryGetValue(stats.Grade, out var gradeObject);
        foreach (var node in assets.Behaviours.GradeObjects) {
            node.Active = node.Name == gradeObject;
        }


        if (character != null) {
            // The girl's show point is where the character's art gets drawn.
            if (Canvas.Find(CHARACTER) is { } marker){
                marker.CustomRender = character.Render;
            }
        }

        // The handle is kept so StopMusic can end the music early.
        music = Play(assets.Music);
    }


    public CloneDash.Compatibility.Unity.UnityCanvas Canvas => assets.Canvas;

    /// <summary>
    /// Checks the like button, then Continue, then Restart, and returns true once one of them takes
    /// the click.
    /// </summary>
    public bool Click(float x, float y) {
        // Hit-test the like button itself rather than the like node.
        if (assets.Like != null && assets.LikeButton != null && assets.Like.HitTest(assets.LikeButton.Button, x, y)) {
            ToggleLike();
            return true;
        }
        if (Canvas.Find(CONTINUE) is { } continueButton && Canvas.HitTest(continueButton, x, y)) {
            Continue();
            return true;
        }
        if (Canvas.Find(RESTART) is { } restartButton && Canvas.HitTest(restartButton, x, y)) {
            Restart();
            return true;
        }
        return false;
    }

    /// <summary>
    /// Unlike Restart, Continue has no delay and works from the first frame.
    /// </summary>
    public void Continue() {
        if (finished) {
            return;
        }


        finished = true;
        StopMusic();
        Play(assets.Click);
        onContinue();
    }

    /// <summary>Starts holding the like node - only a short enough press toggles the like (see ReleaseLike).</summary>
    public void PressLike() {
        likePressed = true;
        likeTimer = 0;
    }

    /// <summary>
    /// A release counts as a tap only if it comes within the button's HoldTime; with no like button
    /// the limit is zero.
    /// </summary>
    public void ReleaseLike() {
        if (likePressed && likeTimer <= (assets.LikeButton?.HoldTime ?? 0f)) ToggleLike();
        likePressed = false;
    }

    public void Restart() {
        if (finished || time < RESTART_DELAY) {
            return;
        }


        finished = true;
        StopMusic();
        Play(assets.Click);
        onRestart();
    }

    /// <summary>
    /// Does nothing once finished, when the like is hidden or when there is no like button.
    /// Otherwise it plays the like or unlike sound and reports the new state.
    /// </summary>
    public void ToggleLike() {
        if (finished || hidden || assets.LikeButton == null)
            return;

        liked = !liked;
        Play(liked ? assets.LikeSound : assets.UnlikeSound);
        UpdateLikeIcons();
        onLikedChanged?.Invoke(liked);
    }

    /// <summary>
    /// The like timer only advances while the like node is held.
    /// </summary>
    public void Update(float deltaTime) {
        time += deltaTime;
        if (likePressed) likeTimer += deltaTime;

        // Roll the running score up from 0 to the final one.
        var t = System.Math.Clamp((time - SCORE_ROLL_DELAY) / SCORE_ROLL_TIME, 0f, 1f);
        SetText(SCORE, ((int)(score * t)).ToString());

        // Keep the overflowing song name scrolling for the whole life of the popup.
        foreach (var marquee in assets.Behaviours.Marquees)
            marquee.Update(deltaTime);

        // Runs every frame, so the background follows any change in canvas size.
        FillWideScreen();
    }

    void FillWideScreen() {
        // Widen the background past its parent to the canvas' full width, and let the info bar show the overflow.
        // The background is only ever widened, never shrunk.
        if (Canvas.Find(BACKGROUND) is { Parent: { } parent } background) {
            // A canvas 2400 wide over a parent 1920 wide gives an overflow of 240 per side: the
            // background's SizeDelta.X becomes 480 and the info mask spreads 240 outwards.
            var overflow = System.MathF.Max(0, (Canvas.Size.X - parent.RectSize.X) / 2);

            background.SizeDelta = background.SizeDelta with { X = overflow * 2 };

            if (Canvas.Find(INFO) is { } info)
                info.MaskOverflow = new(overflow, 0);
        }
    }

    /// <summary>
    /// Removes the node's text object rather than writing into it; a missing path is ignored
    /// silently.
    /// </summary>
    void HideText(string path) {
        if (Canvas.Find(path) is { } node) node.Text = null;
    }

    /// <summary>
    /// Writes into an existing text object; a missing node or text object only logs a warning.
    /// </summary>
    void SetText(string path, string text) {
        if (Canvas.Find(path)?.Text is { } node) node.Text = text;
        else Logs.Warn("[MuseDash1VictoryScreen] No text at '" + path + "'.");
    }

    /// <summary>
    /// The hide icon follows the hidden flag and the like icon follows liked; either part may be
    /// missing.
    /// </summary>
    void UpdateLikeIcons() {
        if (assets.LikeButton?.Hide is { } hide) hide.Active = hidden;
        if (assets.LikeButton?.Like is { } like) like.Active = liked;
    }
}

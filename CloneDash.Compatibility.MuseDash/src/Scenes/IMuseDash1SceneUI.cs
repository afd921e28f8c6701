/*
 * A scene's heads-up display as the HUD component drives it: built by the scene, fed the game's
 * values and moments each frame, drawing the HUD, its world-space parts and the fail text, and
 * opening the victory and failure screens.
 */
using CloneDash.Common.Gamemodes.MuseDash;
using CloneDash.Game;
using CloneDash.Game.Statistics;

namespace CloneDash.Scenes;

public interface IMuseDash1SceneUI : IDisposable
{
	void Initialize();
	void Reset();
	void SetSeeking(bool seeking);
	void Think(double dt);

	void RenderUI();
	void PreRenderWorldspace();
	void PostRenderWorldspace();
	void RenderFailText();

	void UpdateAllPerfect(bool allPerfect = true);
	void UpdateFullCombo(bool fullCombo = true);
	void UpdateScore(int score);
	void UpdateCombo(int combo);
	void UpdateHP(float health, float max);
	void UpdateFeverProgress(float fever, float max);
	void UpdateInFever(double timeLeft, double duration);

	void StartMultiHitText();
	void UpdateMultiHitText(int hits);
	void EndMultiHitText();

	void CreatePerfectHitText(double precision, PathwaySet pathways, bool inFever, EarlyLate earlyLate);
	void CreateGreatHitText(double precision, PathwaySet pathways, bool inFever, EarlyLate earlyLate);
	void CreateHealthText(int health, PathwaySet pathways);
	void CreateScoreText(int score, PathwaySet pathways);

	void PlayReadyGo();
	void PlayFullComboText();
	void PlayFeverTips(MuseDash1FeverTipsClip clip);
	void PlayHpAdd();
	void PlayHurtFlash();
	void PlayResume321();
	void StartWarning();

	void OpenVictory(StatisticsData stats);
	void OpenFailure();
	bool ShowingVictoryScreen();
	bool ShowingFailureScreen();
}

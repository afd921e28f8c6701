/*
 * The rules of a Muse Dash 1 level that characters and elfins change. The character sets the
 * rules first, then the elfin applies its quirks over them (ApplyElfinQuirks, which the Neon Egg
 * also uses for the form it hatches into).
 */
namespace CloneDash.Common.Gamemodes.MuseDash.V1;

public struct MuseDash1GameplayQuirks
{
	public int MissComboForgiveness;
	public float MaxHP;
	public double IFrameLength;
	public double HealthBonusGranted;
	public double HealthBonusThreshold;
	public int HealthBonusTimes;
	public double DyingSeconds;
	public float MaxFever;
	public double FeverDuration;
	public double PostFeverDismissalTime;

	public bool BreaksAvoids;
	public bool InvincibleInFever;
	public bool ConsumeFeverBeforeHealth;
	public bool PlayableAfterDeath;
	public bool AutoHoldsSustains;
	public bool BloodGivesIFrame;

	/// <summary>Health gained by each perfect.</summary>
	public int PerfectHpRevive;
	/// <summary>Health gained by each music note collected.</summary>
	public int MusicNoteAddHp;
	/// <summary>How many misses a song turns into greats.</summary>
	public int MissToGreat;
	/// <summary>Misses turn into greats while a hold note is held.</summary>
	public bool HoldMissToGreat;
	/// <summary>Counted hits build a shield that heals.</summary>
	public bool RhythmElfin;
	/// <summary>The elfin hatches into another at the first fever.</summary>
	public bool NeonEgg;

	/// <summary>Below this health the elfin revives the player once; 0 or less: never.</summary>
	public float ReviveDeadline;
	public double ReviveDuration;
	public double ReviveTick;
	public float ReviveHeal;
	public double ReviveIFrame;

	/// <summary>
	/// Applies the quirks of the Muse Dash 1 elfin with that UID ("elfin/musedash1/&lt;prefab&gt;");
	/// other elfins change nothing.
	/// </summary>
	public static void ApplyElfinQuirks(ReadOnlySpan<char> uid, ref MuseDash1GameplayQuirks quirks)
	{
		const string prefix = "elfin/musedash1/";
		if (!uid.StartsWith(prefix))
			return;
		switch (uid[prefix.Length..])
		{
			case "elfin_egg":
				quirks.NeonEgg = true;
				break;
			case "elfin_lin":
				quirks.HoldMissToGreat = true;
				break;
			case "elfin_doctor":
				quirks.RhythmElfin = true;
				break;
			case "elfin_devil":
				quirks.PerfectHpRevive = 1;
				quirks.MusicNoteAddHp = 1;
				break;
		}
	}
}

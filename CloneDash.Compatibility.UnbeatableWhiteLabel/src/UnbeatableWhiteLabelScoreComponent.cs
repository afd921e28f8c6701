/*
 * Keeps score and accuracy for a run from judgements fed one at a time through Add. Each
 * judgement's base and bonus points are multiplied by the current combo factor. The totals are
 * then divided by the weighted count a full combo over the beatmap's significant notes would
 * reach, and scaled by one million. Reset returns every counter to its starting value.
 */
using CloneDash.Common.Game;
using CloneDash.Unbeatable.Internal;
using System;

namespace CloneDash.Compatibility.UnbeatableWhiteLabel
{
    public class UnbeatableWhiteLabelScoreComponent : IRhythmGameComponent
    {
        private const double ACCURACY_BASELINE = 0.6;
        private const int COMBO_HITS_PER_TIER = 20;
        private const int COMBO_TIER_COUNT = 4;
        /// <summary>
        /// Sum of combo factors over a full combo; this is the denominator for both scores.
        /// </summary>
        private readonly int weightedNoteCount;
        /// <summary>
        /// Counts indexed by judgement tier 0 to 5.
        /// </summary>
        private readonly int[] tierCounts = new int[6];
        private double accuracyRaw, baseScoreRaw, bonusScoreRaw;
        public double Accuracy { get; private set; } = 1;
        /// <summary>
        /// Walks 20-note tiers with factors 1, 2, 4 and 8, then counts any notes left over at
        /// factor 8. For example, 50 notes give 20·1 + 20·2 + 10·4 = 100, and 100 notes give 20 +
        /// 40 + 80 + 160 + 20·8 = 460. The floor of 1 keeps an empty map from dividing by zero.
        /// </summary>
        public UnbeatableWhiteLabelScoreComponent(Beatmap beatmap)
        {
            int remainingNotes = beatmap.GetSignificantNoteCount();
            for (int tier = 1; tier <= COMBO_TIER_COUNT; tier++)
            {
                if (remainingNotes >= COMBO_HITS_PER_TIER)
                {
                    weightedNoteCount += COMBO_HITS_PER_TIER * GetComboFactor(tier);
                    remainingNotes -= COMBO_HITS_PER_TIER;
                }
                else
                {
                    weightedNoteCount += remainingNotes * GetComboFactor(tier);
                    remainingNotes = 0;
                    break;
                }
            }
            weightedNoteCount += remainingNotes * GetComboFactor(COMBO_TIER_COUNT);
            weightedNoteCount = Math.Max(1, weightedNoteCount);
        }
        public double BaseScore { get; private set; }
        public double BonusScore { get; private set; }
        public int ComboCount { get; private set; }
        public int ComboFactor => GetComboFactor(ComboTier);
        /// <summary>
        /// One tier per 20 combo hits, capped at 4: a combo of 45 gives tier 3 and factor 4.
        /// </summary>
        public int ComboTier => (int)Math.Min(4, 1 + Math.Floor(ComboCount / (double)COMBO_HITS_PER_TIER));
        public int HitCount { get; private set; }
        public int MissCount { get; private set; }
        public double TotalScore => BaseScore + BonusScore;
        public void Add(UnbeatableWhiteLabelJudgement judgement)
        {
            // The factor comes from the combo before this judgement, so a miss still scores at the
            // old factor.
            baseScoreRaw += ComboFactor * judgement.BaseScore;
            bonusScoreRaw += ComboFactor * judgement.BonusScore;
            if (judgement.Miss)
            {
                MissCount++;
                ComboCount = 0;
            }
            else
            {
                HitCount++;
                ComboCount++;
            }
            int tier = judgement.Tier;
            tierCounts[tier]++;
            // Tier 5 counts fully, and lower tiers count 0.6·tier/5: tier 3 adds 0.36.
            accuracyRaw += tier == 5 ? 1 : ACCURACY_BASELINE * tier / 5;
            BaseScore = baseScoreRaw / weightedNoteCount * 1e6;
            BonusScore = bonusScoreRaw / weightedNoteCount * 1e6;
            Accuracy = accuracyRaw / (HitCount + MissCount);
        }
        public int GetTierCount(int tier)
        {
            return tierCounts[tier];
        }
        public void Reset()
        {
            Array.Clear(tierCounts);
            accuracyRaw = 0;
            baseScoreRaw = 0;
            bonusScoreRaw = 0;
            Accuracy = 1;
            BaseScore = 0;
            BonusScore = 0;
            ComboCount = 0;
            HitCount = 0;
            MissCount = 0;
        }
        private static int GetComboFactor(int tier)
        {
            // Tiers 1 to 4 give factors 1, 2, 4 and 8.
            return 1 << (tier - 1);
        }
    }
}

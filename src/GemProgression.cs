/*
 * Defines the rank ranges for gems and the tables that turn a rank into numbers. ResolvedRank
 * combines a natural base rank with bonus levels into a clamped effective rank.
 * RankForContentLevel maps a content level onto a natural rank through a threshold table. Expand
 * stretches a five-rank progression table to fifteen ranks for active gems by scaling the rank 5
 * entry with AttackMultiplier.
 */
using System;
using HarmonyLib;

namespace ValheimWeaponGems
{
    // Natural ranks run 1-8. Effective ranks extend to 15, and above rank 5
    // active gems gain the corresponding attack multipliers.
    internal static class GemProgression
    {
        internal const int NaturalMax = 8;
        internal const int EffectiveMax = 15;
        internal readonly struct ResolvedRank
        {
            internal readonly int BaseRank;
            internal readonly int BonusLevels;
            internal readonly int EffectiveRank;
            internal ResolvedRank(int baseRank, int bonusLevels)
            {
                if (!IsNatural(baseRank)) throw new ArgumentOutOfRangeException(nameof(baseRank));
                BaseRank = baseRank; BonusLevels = bonusLevels;
                // The sum is taken in long so a large bonus cannot overflow before it is clamped
                // to 1–15. Example: base 8 with bonus 10 gives 15, base 2 with bonus −5 gives 1,
                // and base 3 with bonus 2 gives 5.
                EffectiveRank = (int)Math.Max(
                    1L, Math.Min(EffectiveMax, (long)baseRank + bonusLevels));
            }
        }

        internal static ResolvedRank Resolve(int baseRank) => new(baseRank, 0);
        internal static bool IsNatural(int rank) => rank is >= 1 and <= NaturalMax;
        internal static bool IsEffective(int rank) => rank is >= 1 and <= EffectiveMax;
        internal static int RankForContentLevel(int level)
        {
            // Scans the thresholds from the highest down and returns the index of the first one
            // the level reaches, plus one. Index 0 is never tested, so any level below 19 falls
            // through to rank 1. Example: level 100 passes 97 at index 4 and gives rank 5; level
            // 246 or more gives rank 8.
            for (int index = Thresholds.Length - 1; index > 0; index--)
                if (level >= Thresholds[index]) return index + 1;
            return 1;
        }

        internal static float AttackMultiplier(int rank)
        {
            // Example: rank 6 reads index 0 for 1.1, and rank 15 reads index 9 for 1.65.
            if (!IsEffective(rank)) throw new ArgumentOutOfRangeException(nameof(rank));
            // Ranks 1-5 use no multiplier; ranks 6-15
            // use this attack-only ladder.
            return rank > 5 ? AttackMultipliers[rank - 6] : 1f;
        }

        // A full-length table is copied as is. A five-rank table is only
        // allowed for active gems: ranks 6-15 scale the rank 5 value.
        internal static T[] Expand<T>(SocketGemKind kind, T[] original)
            where T : struct
        {
            if (original == null || original.Length is not (5 or EffectiveMax))
                throw new InvalidOperationException("Incomplete gem progression table.");
            // Clone copies a full table, so later changes to the result do not alter the caller's
            // array.
            if (original.Length == EffectiveMax) return (T[])original.Clone();
            if (kind != SocketGemKind.ActiveSkill)
                throw new InvalidOperationException("Support requires an explicit fifteen-rank table.");
            // Ranks 1–5 are copied unchanged. Example: a float table ending in 10 at rank 5
            // becomes 11 at rank 6 and 16.5 at rank 15.
            T[] expanded = new T[EffectiveMax];
            Array.Copy(original, expanded, 5);
            for (int rank = 6; rank <= EffectiveMax; rank++)
            {
                float multiplier = AttackMultiplier(rank);
                // Boxing the rank 5 entry lets the code test which concrete type T is. Each rank
                // type scales only its effectiveness, plus Toxic Rain's damage per second, and
                // carries its other fields over unchanged. An unrecognised T throws at rank 6,
                // before any extended value is written.
                object value = original[4]; // level 5
                object next;
                if (value is float f)
                    next = f * multiplier;
                else if (value is LacerateAttack.Rank lacerate)
                    next = new LacerateAttack.Rank(
                        lacerate.Effectiveness * multiplier, lacerate.BleedChance);
                else if (value is SpearLanceAttack.Rank spear)
                    next = new SpearLanceAttack.Rank(
                        spear.Effectiveness * multiplier, spear.Added);
                else if (value is PunctureAttack.Rank puncture)
                    next = new PunctureAttack.Rank(
                        puncture.Effectiveness * multiplier, puncture.MoreBleeding, puncture.Stamina);
                else if (value is IceShotAttack.Rank iceShot)
                    next = new IceShotAttack.Rank(
                        iceShot.Effectiveness * multiplier, iceShot.ChillFactor, iceShot.Stamina);
                else if (value is LightningArrowAttack.Rank lightningArrow)
                    next = new LightningArrowAttack.Rank(
                        lightningArrow.Effectiveness * multiplier, lightningArrow.ShockFactor, lightningArrow.Stamina);
                else if (value is TornadoShotAttack.Rank tornadoShot)
                    next = new TornadoShotAttack.Rank(
                        tornadoShot.Effectiveness * multiplier, tornadoShot.Stamina);
                else if (value is ToxicRainAttack.Rank toxicRain)
                    next = new ToxicRainAttack.Rank(
                        toxicRain.Effectiveness * multiplier, toxicRain.PoeDps * multiplier, toxicRain.Stamina);
                else
                    throw new InvalidOperationException(
                        "No typed attack progression for " + typeof(T).Name);
                expanded[rank - 1] = (T)next;
            }
            return expanded;
        }

        /// <summary>
        /// Holds one threshold per natural rank: entry i is the lowest content level that yields
        /// rank i + 1.
        /// </summary>
        private static readonly int[] Thresholds = { 0, 19, 43, 77, 97, 130, 181, 246 };
        /// <summary>
        /// Ten entries for ranks 6–15, read at index rank − 6.
        /// </summary>
        private static readonly float[] AttackMultipliers =
        {
            1.1f, 1.2f, 1.3f, 1.35f, 1.4f, 1.45f, 1.5f, 1.55f, 1.6f, 1.65f
        };

        /// <summary>
        /// Fifteen damage and cost pairs, one per effective rank. Damage keeps rising through the
        /// last entry, while cost stays at 40 from the eighth entry on.
        /// </summary>
        internal static readonly (int Damage, int Cost)[] SpellRanks =
        {
            (20, 8), (40, 12), (65, 16), (95, 21),
            (140, 27), (210, 31), (300, 35), (420, 40),
            (470, 40), (525, 40), (585, 40), (650, 40),
            (720, 40), (795, 40), (875, 40)
        };
    }
}

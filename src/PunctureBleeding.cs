/*
 * Tags the HitData produced by tracked Puncture attacks with a gem rank, and uses that tag to
 * strengthen native bleeding. A tracked Attack stamps the HitData passed through its ModifyDamage.
 * The mark then spreads to native budget copies, clones, projectiles set up from a marked hit, and
 * the impact hits of those projectiles. It survives HitData serialization as a short trailer. When
 * the passive tree reads the Piercing-to-Bleeding source share for a marked current hit, the value
 * is raised to at least 1, and bleeding preparation for a marked hit is multiplied by the rank's
 * MoreBleeding bonus. Track must run before the attack's ModifyDamage, or Stamp finds nothing.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    // Native wound mutation for Puncture.  A successful thrust, shot or hitbox
    // stamps its shared HitData; that identity then carries the increase
    // through native Pierce-source wounds, copies, clones, transport and save.
    internal static class PunctureBleeding
    {
        /// <summary>
        /// Rank is the gem rank. Captured is set once CrossAilments.Capture sees the hit, or when
        /// the mark arrives through Deserialize; while it is set, Copy grants no bleeding chance.
        /// </summary>
        private sealed class Mark { internal int Rank; internal bool Captured; }

        /// <summary>
        /// Marker int written ahead of the payload, so Read can tell a trailer from unrelated
        /// following data.
        /// </summary>
        private const int Trailer = 0x56575042;
        /// <summary>
        /// Weak tables keep marks without keeping Attack, HitData or Projectile objects alive; an
        /// entry disappears with its key.
        /// </summary>
        private static readonly ConditionalWeakTable<Attack, Mark> Attacks =
            new ConditionalWeakTable<Attack, Mark>();
        private static readonly ConditionalWeakTable<HitData, Mark> Hits =
            new ConditionalWeakTable<HitData, Mark>();
        private static readonly ConditionalWeakTable<Projectile, Mark> Projectiles =
            new ConditionalWeakTable<Projectile, Mark>();
        /// <summary>
        /// The patched source-percent read has no HitData argument, so PierceSource asks the native
        /// ailment code for the hit being evaluated.
        /// </summary>
        private static Func<HitData> currentHit;
        private static int bleedSubject;
        private static int pierceSourceStat;
        private static bool installed;

        /// <summary>
        /// Initialize clears installed when the projectile subscription cannot be made, so Ready
        /// needs all three conditions.
        /// </summary>
        internal static bool Ready => installed && BowProjectileHits.Ready &&
                                      BowProjectileHits.Subscribed("Puncture");

        internal static void Initialize(ManualLogSource log)
        {
            BowProjectileHits.Initialize(log);
            installed = Plugin.Install(log, "puncture-bleeding",
                "Puncture scoped native bleeding", delegate(Harmony h)
            {
                var pov = Plugin.PovAssembly;
                var subject = pov.GetType("PassiveTree.Subject", true);
                var stat = pov.GetType("PassiveTree.Stat", true);
                // Stat 1908 and subject 120 are used as raw numbers later, so they are first
                // checked by enum name; a mismatch throws and aborts the patch set rather than
                // patching against renumbered values.
                bleedSubject = Convert.ToInt32(Enum.Parse(subject, "Bleeding"));
                string sourceShare = Enum.GetName(stat, 1908);
                if (sourceShare != "SourceShare" ||
                    Enum.GetName(subject, 120) !=
                    "Piercing") throw new InvalidOperationException(
                        "Native bleeding SourceShare/Piercing contract changed: " +
                        sourceShare);
                pierceSourceStat = 1908;
                currentHit = AccessTools.MethodDelegate<Func<HitData>>(
                    AccessTools.DeclaredMethod(
                        pov.GetType("PassiveTree.Ailments", true), "get_Hit"));

                // Attacks are transient, native clones stay on the true spear
                // and arrow source, impact owns the predecessor, and HitData
                // preserves its exact native copies across persistence.
                h.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ModifyDamage",
                    new[] { typeof(HitData), typeof(float) }),
                    postfix: new HarmonyMethod(typeof(PunctureBleeding), "Stamp"));
                h.Patch(AccessTools.DeclaredMethod(
                    pov.GetType("PassiveTree.CriticalHits", true),
                    "CopyBudget", new[] { typeof(HitData), typeof(HitData) }),
                    postfix: new HarmonyMethod(typeof(PunctureBleeding), "Copy"));
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), "Clone"),
                    postfix: new HarmonyMethod(typeof(PunctureBleeding), "Clone"));
                h.Patch(AccessTools.DeclaredMethod(typeof(Projectile), "Setup"),
                    postfix: new HarmonyMethod(typeof(PunctureBleeding), "Setup"));
                h.Patch(AccessTools.DeclaredMethod(
                    pov.GetType("PassiveTree.CrossAilments", true),
                    "Capture"),
                    postfix: new HarmonyMethod(
                        typeof(PunctureBleeding), "Captured"));
                var sourcePercent = AccessTools.DeclaredMethod(pov.GetType(
                    "PassiveTree.ElementalBonuses", true), "Read",
                    new[] { typeof(Player), stat, subject, subject });
                // The null-conditional makes a failed lookup fail this check too, because
                // null?.ReturnType is null.
                if (sourcePercent?.ReturnType != typeof(float))
                    throw new MissingMethodException("Native bleeding source read");
                h.Patch(sourcePercent,
                    postfix: new HarmonyMethod(typeof(PunctureBleeding), "PierceSource"));
                var prepared = AccessTools.DeclaredMethod(pov.GetType(
                    "PassiveTree.DamagingAilments", true), "Prepare", new[] {
                    subject, typeof(Character), typeof(Player), typeof(float),
                    typeof(HitData), typeof(float).MakeByRefType(),
                    typeof(float).MakeByRefType() });
                if (prepared?.ReturnType != typeof(void)) throw new
                    MissingMethodException("Native wound preparation");
                h.Patch(prepared, postfix: new HarmonyMethod(
                    typeof(PunctureBleeding), "MoreBleeding"));

                // Priority -100 runs these postfixes after default-priority ones, so the trailer
                // is the last thing written, and the last thing read on the way back.
                var write = new HarmonyMethod(typeof(PunctureBleeding), "Write") {
                    priority = -100
                };
                var read = new HarmonyMethod(typeof(PunctureBleeding), "Read") {
                    priority = -100
                };
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), "Serialize"),
                    postfix: write);
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), "Deserialize"),
                    postfix: read);
            });
            // Without the subscription, projectile impacts could never be marked, so the whole
            // feature is reported as not installed.
            if (installed && BowProjectileHits.Ready)
            {
                BowProjectileHits.Subscribe("Puncture",
                    delegate(Projectile p, IDestructible target, HitData hit,
                        Vector3 dir) { MarkImpact(p, hit); }, null);
            } else installed = false;
        }

        /// <summary>
        /// ConditionalWeakTable.Add throws if the same Attack is tracked twice.
        /// </summary>
        internal static void Track(Attack attack, int rank)
        {
            Attacks.Add(attack, new Mark { Rank = rank });
        }

        /// <summary>
        /// An existing mark on the hit wins; a second tracked attack touching the same HitData does
        /// not overwrite its rank.
        /// </summary>
        private static void Stamp(Attack __instance, HitData __0)
        {
            Mark value;
            if (__0 != null && Attacks.TryGetValue(__instance, out value) &&
                !Hits.TryGetValue(__0, out _))
                Hits.Add(__0, new Mark { Rank = value.Rank });
        }

        /// <summary>
        /// __0 is the source and __1 the target. A target that is already marked keeps its own
        /// mark. The grant is re-applied on every copy while the target is not captured, so a fresh
        /// copy from an uncaptured rank-3 hit gets rank 3 and a full bleeding chance grant.
        /// </summary>
        private static void Copy(HitData __0, HitData __1)
        {
            if (__1 == null) return;
            Mark source = null;
            if (__0 != null) Hits.TryGetValue(__0, out source);
            if (source == null) return;
            if (!Hits.TryGetValue(__1, out Mark target))
            {
                target = new Mark { Rank = source.Rank, Captured = source.Captured };
                Hits.Add(__1, target);
            }
            if (!target.Captured) AttackBleedingChance.GrantHit(__1, 1f);
        }

        private static void Clone(HitData __instance, HitData __result)
        {
            Mark value;
            if (__result != null && Hits.TryGetValue(__instance, out value) &&
                !Hits.TryGetValue(__result, out _))
                Hits.Add(__result, new Mark {
                    Rank = value.Rank, Captured = value.Captured });
        }

        private static void Setup(Projectile __instance, HitData __3)
        {
            // Removing first keeps a reused projectile from carrying a stale rank when it is set
            // up with an unmarked hit.
            Projectiles.Remove(__instance);
            Mark hit;
            if (__3 != null && Hits.TryGetValue(__3, out hit))
                Projectiles.Add(__instance, new Mark { Rank = hit.Rank });
        }

        /// <summary>
        /// Called by the bow subscription when a projectile hits, so the impact HitData inherits
        /// the rank recorded in Setup.
        /// </summary>
        private static void MarkImpact(Projectile projectile, HitData hit)
        {
            Mark value;
            if (hit != null && Projectiles.TryGetValue(projectile, out value) &&
                !Hits.TryGetValue(hit, out _))
                Hits.Add(hit, new Mark { Rank = value.Rank });
        }

        /// <summary>
        /// Marks the hit as captured, so later copies of it skip the chance grant in Copy.
        /// </summary>
        private static void Captured(HitData __1)
        {
            if (__1 != null && Hits.TryGetValue(__1, out Mark value))
                value.Captured = true;
        }

        private static void PierceSource(
            object __1, object __2, object __3, ref float __result)
        {
            // Only the read of the SourceShare stat for Piercing into Bleeding is touched.
            // Math.Max then lifts a share of 0.4 to 1 and leaves 1.5 unchanged.
            if (Convert.ToInt32(__1) != pierceSourceStat ||
                Convert.ToInt32(__2) != 120 ||
                Convert.ToInt32(__3) != bleedSubject) return;
            var hit = currentHit();
            if (hit != null && Hits.TryGetValue(hit, out _))
                __result = Math.Max(1f, __result);
        }

        private static void MoreBleeding(object __0, HitData __4, ref float __5)
        {
            // Only bleeding preparations are changed. With a MoreBleeding value of 0.3, the first
            // by-ref float output is scaled by 1.3.
            if (Convert.ToInt32(__0) == bleedSubject && __4 != null &&
                Hits.TryGetValue(__4, out Mark value))
                __5 *= 1f + PunctureAttack.Stats(value.Rank).MoreBleeding;
        }

        /// <summary>
        /// Trailer layout is a 4-byte marker, a capture byte of 1 and a rank byte: six bytes, which
        /// is what Read checks for.
        /// </summary>
        private static void Write(HitData __instance, ref ZPackage __0)
        {
            if (!Hits.TryGetValue(__instance, out Mark value)) return;
            __0.Write(Trailer);
            __0.Write((byte)1);
            __0.Write((byte)value.Rank);
        }

        private static void Read(HitData __instance, ref ZPackage __0)
        {
            // Cleared first so a reused HitData never keeps a mark from earlier contents.
            Hits.Remove(__instance);
            int start = __0.GetPos();
            // Fewer than six bytes left means no trailer can follow.
            if (__0.Size() - start < 6) return;
            if (__0.ReadInt() != Trailer)
            {
                // Rewinding leaves the package exactly where it was when the marker does not
                // match.
                __0.SetPos(start);
                return;
            }
            byte capture = __0.ReadByte(), rank = __0.ReadByte();
            // Deserialized marks are always treated as captured, so copies made after transport do
            // not grant the chance again.
            if (capture == 1 && rank >= 1 && rank <= GemProgression.EffectiveMax)
                Hits.Add(__instance, new Mark { Rank = rank, Captured = true });
        }
    }
}

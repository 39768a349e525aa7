// Stand-in for Path of Valheiman's ailments: captured ailment payloads, chill/shock gauges, bleeding and poison over time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class Ailments
    {
        /// <summary>The hit whose ailments are being evaluated, or null outside an evaluation.</summary>
        public static HitData Hit { get; private set; }

        internal static HitData Enter(HitData hit) { HitData previous = Hit; Hit = hit; return previous; }
        internal static void Leave(HitData previous) => Hit = previous;

        /// <summary>Hits that start ailments: the player's own, not ailment ticks, on a living target.</summary>
        internal static Player Source(Character target, HitData hit)
            => target != null && hit != null && !target.IsDead() && !DamagingAilments.IsTick(hit) ? hit.GetAttacker() as Player : null;
    }

    /// <summary>
    /// The ailment payload a hit carries: 5 blocks of Kinds.Length floats. Block 0 increased magnitude and 1 more magnitude
    /// (as factor - 1) beyond what the hit's damage already got, 2 increased duration, 3 flat chance, 4 damage-over-time
    /// multiplier (as factor - 1).
    /// </summary>
    public static class CrossAilments
    {
        public static readonly Subject[] Kinds = { Subject.Chill, Subject.Shock, Subject.Bleeding, Subject.Poisoning };
        static readonly ConditionalWeakTable<HitData, float[]> Payloads = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float ReadFlat(HitData hit, Subject kind)
        {
            int i = Array.IndexOf(Kinds, kind);
            return i >= 0 && hit != null && Payloads.TryGetValue(hit, out float[] p) ? p[3 * Kinds.Length + i] : 0f;
        }

        /// <summary>Adds values slot by slot into the hit's payload, creating it when absent.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Put(HitData hit, float[] values)
        {
            if (hit == null || values == null) return;
            if (!Payloads.TryGetValue(hit, out float[] p)) Payloads.Add(hit, p = new float[Kinds.Length * 5]);
            for (int i = 0; i < p.Length && i < values.Length; i++) p[i] += values[i];
        }

        /// <summary>Records the attacker's ailment stats for this hit, replacing any earlier capture.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Capture(Character attacker, HitData hit, StatSet stats, Subjects scope)
        {
            if (hit == null) return;
            Payloads.Remove(hit);
            int n = Kinds.Length;
            var values = new float[n * 5];
            scope ??= Subjects.Of();
            for (int i = 0; i < n && stats != null; i++)
            {
                Subjects own = scope.And(Kinds[i]);
                values[i] = stats.Get(Stat.DamagePct, own) - stats.Get(Stat.DamagePct, scope);
                values[n + i] = stats.MulOf(Stat.DamagePct, own) / Mathf.Max(0.0001f, stats.MulOf(Stat.DamagePct, scope)) - 1f;
                values[2 * n + i] = stats.Get(Stat.DurationPct, own);
                values[4 * n + i] = DotMultiplier.Of(stats, own.And(Subject.DamageOverTime)) - 1f;
            }
            Put(hit, values);
        }

        internal static float Read(HitData hit, int block, Subject kind)
        {
            int i = Array.IndexOf(Kinds, kind);
            return i >= 0 && hit != null && Payloads.TryGetValue(hit, out float[] p) ? p[block * Kinds.Length + i] : 0f;
        }

        internal static void Copy(HitData src, HitData dst)
        {
            if (!Payloads.TryGetValue(src, out float[] p)) return;
            Payloads.Remove(dst);
            Payloads.Add(dst, (float[])p.Clone());
        }
    }

    public static class AilmentGauges
    {
        public static readonly float[] LastChance = new float[CrossAilments.Kinds.Length];
        sealed class Gauge { public float Value, Until; }
        static readonly ConditionalWeakTable<Character, Dictionary<Subject, Gauge>> Gauges = new();

        /// <summary>
        /// The effect a reference amount of damage has on target for a gauge ailment: 0.5 × (amount / max health)^0.4,
        /// capped at 30% for Chill and 50% otherwise. 10 cold on 100 health gives 0.2.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Whole(Character target, Subject kind, float reference)
        {
            if (target == null || !(reference > 0f)) return 0f;
            float ratio = reference / Mathf.Max(1f, target.GetMaxHealth());
            return Mathf.Min(kind == Subject.Chill ? 0.3f : 0.5f, 0.5f * Mathf.Pow(ratio, 0.4f));
        }

        /// <summary>The live effect of kind on c, 0 once it has run out.</summary>
        public static float Of(Character c, Subject kind)
            => c != null && Gauges.TryGetValue(c, out var map) && map.TryGetValue(kind, out Gauge g) && g.Until > Time.time ? g.Value : 0f;

        static void Raise(Character c, Subject kind, float value, float seconds)
        {
            if (!(value > 0f)) return;
            var map = Gauges.GetOrCreateValue(c);
            if (!map.TryGetValue(kind, out Gauge g)) map[kind] = g = new Gauge();
            if (g.Until <= Time.time || value >= g.Value) g.Value = value;
            g.Until = Mathf.Max(g.Until, Time.time + seconds);
        }

        /// <summary>Chill from cold and shock from lightning, on Character.Damage.</summary>
        public static class Elemental
        {
            public static void Postfix(Character __instance, HitData __0)
            {
                Player from = Ailments.Source(__instance, __0);
                if (from == null) return;
                HitData previous = Ailments.Enter(__0);
                try
                {
                    Raise(__instance, Subject.Chill, Whole(__instance, Subject.Chill, __0.m_damage.m_frost), 2f * EffectDuration.Factor(from, 1f));
                    Raise(__instance, Subject.Shock, Whole(__instance, Subject.Shock, __0.m_damage.m_lightning), 2f * EffectDuration.Factor(from, 1f));
                }
                finally { Ailments.Leave(previous); }
            }
        }

        /// <summary>Bleeding and poison from physical hits, on Character.Damage.</summary>
        public static class Physical
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Character __instance, HitData __0)
            {
                Player from = Ailments.Source(__instance, __0);
                if (from == null) return;
                HitData previous = Ailments.Enter(__0);
                try
                {
                    HitData.DamageTypes d = __0.m_damage;
                    float bleedSource = d.m_slash + d.m_pierce * ElementalBonuses.Read(from, Stat.SourceShare, Subject.Piercing, Subject.Bleeding);
                    if (Rolls(__0, Subject.Bleeding, 0f, bleedSource))
                    {
                        float dps = 0f, seconds = 0f;
                        DamagingAilments.Prepare(Subject.Bleeding, __instance, from, bleedSource, __0, ref dps, ref seconds);
                        Combat.Wounded(__instance, from, dps, seconds);
                    }
                    float poisonSource = d.m_slash + d.m_pierce + d.m_blunt + d.m_poison;
                    if (Rolls(__0, Subject.Poisoning, Tunables.Of("ailment.poison.base-chance"), poisonSource))
                    {
                        float dps = 0f, seconds = 0f;
                        DamagingAilments.Prepare(Subject.Poisoning, __instance, from, poisonSource, __0, ref dps, ref seconds);
                        DamagingAilments.Poison(__instance, from, dps, seconds);
                    }
                }
                finally { Ailments.Leave(previous); }
            }

            /// <summary>Chance = base + flat; e.g. base 0.1 and flat 0.5 give 0.6.</summary>
            static bool Rolls(HitData hit, Subject kind, float baseChance, float source)
            {
                float chance = baseChance + CrossAilments.ReadFlat(hit, kind);
                LastChance[Array.IndexOf(CrossAilments.Kinds, kind)] = chance;
                return source > 0f && chance > 0f && UnityEngine.Random.value < chance;
            }
        }

        /// <summary>Chill slows the chilled character's movement.</summary>
        internal static void Slow(SEMan __instance, ref float __0)
        {
            float chill = Of(CombatStats.SEOwner(__instance), Subject.Chill);
            if (chill > 0f) __0 *= 1f - chill;
        }

        /// <summary>Shocked characters take more damage from hits.</summary>
        internal static void Shocked(Character __instance, HitData __0)
        {
            float shock = Of(__instance, Subject.Shock);
            if (shock > 0f && __0 != null && !DamagingAilments.IsTick(__0)) __0.m_damage.Modify(1f + shock);
        }
    }

    public static class ElementalBonuses
    {
        /// <summary>The player's stat for the pair: e.g. SourceShare over (Piercing, Bleeding) is the share of pierce damage that feeds bleeding.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static float Read(Player player, Stat stat, Subject from, Subject to)
            => CombatStats.Get(CombatStats.StatsOf(player), stat, from, to);
    }

    public static class DotMultiplier
    {
        public static float Of(StatSet stats, Subjects scope) => 1f + (stats != null ? stats.Get(Stat.DotMultiplier, scope) : 0f);
    }

    public static class EffectDuration
    {
        public static float Factor(Player player, float seconds)
            => seconds * Mathf.Max(0f, 1f + CombatStats.Get(CombatStats.StatsOf(player), Stat.DurationPct));
    }

    public static class Combat
    {
        public static bool Bleeding(Character c) => c != null && AilmentTicks.On(c, false) is AilmentTicks t && t.Wound != null && t.Wound.Until > Time.time;

        /// <summary>Starts a bleed, or replaces the running one when at least as strong; a weaker one is refused.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Wounded(Character target, Player from, float dps, float duration)
        {
            if (target == null || !(dps > 0f) || !(duration > 0f)) return false;
            AilmentTicks ticks = AilmentTicks.On(target, true);
            if (Bleeding(target) && ticks.Wound.Dps > dps) return false;
            ticks.Settle(ticks.Wound, true);
            ticks.Wound = new AilmentTicks.Dot { Kind = Subject.Bleeding, From = from, Dps = dps, Last = Time.time, Until = Time.time + duration };
            return true;
        }
    }

    public static class DamagingAilments
    {
        public sealed class Packet { public Character C; public Player From; public long FromId; public Subject Kind; public float Owed; }
        static readonly ConditionalWeakTable<HitData, object> Ticks = new();

        internal static bool IsTick(HitData hit) => Ticks.TryGetValue(hit, out _);

        /// <summary>How much faster the player's ailments of kind deal their damage.</summary>
        public static float Rate(Player from, Subject kind)
            => Mathf.Max(0.1f, 1f + CombatStats.Get(CombatStats.StatsOf(from), Stat.AilmentSpeed, kind));

        /// <summary>The same total in less time: rate 2 doubles dps and halves seconds.</summary>
        public static void Faster(float rate, ref float dps, ref float seconds)
        {
            if (!(rate > 0f)) return;
            dps *= rate;
            seconds /= rate;
        }

        /// <summary>
        /// Bleeding deals 70% of its source per second for 5 s, poison 20% for 2 s; the hit's captured increases and
        /// multipliers of magnitude, duration and damage over time, then the player's ailment speed apply.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Prepare(Subject kind, Character target, Player from, float source, HitData hit, ref float dps, ref float seconds)
        {
            bool bleed = kind == Subject.Bleeding;
            dps = source * (bleed ? 0.7f : 0.2f) * (1f + CrossAilments.Read(hit, 0, kind)) * (1f + CrossAilments.Read(hit, 1, kind)) * (1f + CrossAilments.Read(hit, 4, kind));
            seconds = (bleed ? 5f : 2f) * Mathf.Max(0f, 1f + CrossAilments.Read(hit, 2, kind));
            Faster(Rate(from, kind), ref dps, ref seconds);
        }

        /// <summary>Adds an independent poison stack.</summary>
        internal static void Poison(Character target, Player from, float dps, float seconds)
        {
            if (target == null || !(dps > 0f) || !(seconds > 0f)) return;
            AilmentTicks.On(target, true).Poisons.Add(new AilmentTicks.Dot { Kind = Subject.Poisoning, From = from, Dps = dps, Last = Time.time, Until = Time.time + seconds });
        }

        /// <summary>Deals what an ailment owes as untyped damage; the tick itself starts no ailments and gets no outgoing modifiers.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Pay(Packet packet)
        {
            if (packet?.C == null || packet.C.IsDead() || !(packet.Owed > 0f) || float.IsInfinity(packet.Owed)) return;
            var hit = new HitData { m_point = packet.C.GetCenterPoint() };
            hit.m_damage.m_damage = packet.Owed;
            hit.SetAttacker(packet.From);
            Ticks.Add(hit, null);
            HitTag previous = HitContext.Replace(HitTag.None);
            try { packet.C.Damage(hit); }
            finally { HitContext.Pop(previous); }
        }
    }

    /// <summary>The running bleed and poison stacks of one character, paid out as they accrue.</summary>
    internal sealed class AilmentTicks : MonoBehaviour
    {
        internal sealed class Dot { public Subject Kind; public Player From; public float Dps, Last, Until, Owed; }
        internal Dot Wound;
        internal readonly List<Dot> Poisons = new();
        Character owner;

        internal static AilmentTicks On(Character c, bool create)
        {
            AilmentTicks t = c.GetComponent<AilmentTicks>();
            if (t == null && create) { t = c.gameObject.AddComponent<AilmentTicks>(); t.owner = c; }
            return t;
        }

        /// <summary>Accrues up to now (never past the end) and pays once at least 1 is owed, the ailment ended, or final.</summary>
        internal void Settle(Dot d, bool final = false)
        {
            if (d == null || owner == null) return;
            float now = Mathf.Min(Time.time, d.Until);
            if (now > d.Last) { d.Owed += d.Dps * (now - d.Last); d.Last = now; }
            if (d.Owed >= 1f || (final || now >= d.Until) && d.Owed > 0f)
            {
                var packet = new DamagingAilments.Packet { C = owner, From = d.From, FromId = d.From != null ? d.From.GetPlayerID() : 0L, Kind = d.Kind, Owed = d.Owed };
                d.Owed = 0f;
                DamagingAilments.Pay(packet);
            }
        }

        void Update()
        {
            if (Wound != null) { Settle(Wound); if (Wound.Until <= Time.time) Wound = null; }
            for (int i = Poisons.Count - 1; i >= 0; i--)
            {
                Settle(Poisons[i]);
                if (Poisons[i].Until <= Time.time) Poisons.RemoveAt(i);
            }
        }
    }
}

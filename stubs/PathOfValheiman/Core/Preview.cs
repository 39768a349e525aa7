// Stand-in for Path of Valheiman's talent comparison: what a talent would change on each weapon the player carries.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class Preview
    {
        public sealed class Row
        {
            public string Label, Fmt = "0.##", Suffix = "";
            public float Now, Next, Eps = 0.005f;
        }

        /// <summary>One weapon's numbers with the current stats (Now) and with the talent taken (Next).</summary>
        public sealed class Line
        {
            internal Line() { }
            public string Name;
            public Sprite Icon;
            public List<Row> Rows = new List<Row>();
            public float StamNow, StamNext, HitNow, HitNext, AverageHitNow, AverageHitNext, ApsNow, ApsNext, DpsNow, DpsNext;
            public float CritNow, CritNext, CritMultNow, CritMultNext, EitrNow, EitrNext;

            internal (string Label, float Now, float Next, float Eps)[] Pairs => new[]
            {
                ("Stamina cost", StamNow, StamNext, 0.05f), ("Damage", HitNow, HitNext, 0.005f), ("Average hit", AverageHitNow, AverageHitNext, 0.005f),
                ("Attacks per second", ApsNow, ApsNext, 0.005f), ("DPS", DpsNow, DpsNext, 0.005f), ("Critical chance", CritNow, CritNext, 0.001f),
                ("Critical multiplier", CritMultNow, CritMultNext, 0.005f), ("Eitr cost", EitrNow, EitrNext, 0.05f)
            };

            public bool Changed => Rows.Any(r => Math.Abs(r.Now - r.Next) >= r.Eps) || Pairs.Any(p => Math.Abs(p.Now - p.Next) >= p.Eps);
        }

        public static readonly List<Line> Lines = new List<Line>();
        private const float BaseSwing = 0.8f;

        /// <summary>The weapons in the local player's bag.</summary>
        public static List<ItemDrop.ItemData> Carried()
            => Player.m_localPlayer?.GetInventory().GetAllItems().Where(item => item.IsWeapon()).ToList() ?? new List<ItemDrop.ItemData>();

        private static Subjects Scope(ItemDrop.ItemData item, Attack attack, out WeaponProfile profile)
        {
            profile = WeaponAffixes.For(item, attack?.m_attackType == Attack.AttackType.Projectile, false, Player.m_localPlayer);
            bool spell = profile.Combat == CombatCategory.Spell;
            return HitContext.Of(profile, spell ? HitSource.Spell : HitSource.Attack, spell, attack?.m_attackType == Attack.AttackType.Projectile, false,
                attack?.m_attackType == Attack.AttackType.Area ? HitTag.Area : HitTag.None);
        }

        /// <summary>The typed damage an attack deals with these stats: converted, then increased per element.</summary>
        public static HitData.DamageTypes TypedRest(ItemDrop.ItemData item, StatSet stats, Attack attack, HitData.DamageTypes damage)
        {
            if (stats == null) return damage;
            Subjects scope = Scope(item, attack, out _);
            Conversion.Hit(ref damage, stats, scope, new Conversion.Converted(), 1f);
            Effects.Scale(ref damage, stats, scope);
            return damage;
        }

        /// <summary>Seconds per swing or cast with these stats; spell tells whether it is a cast.</summary>
        public static float Swing(ItemDrop.ItemData item, StatSet stats, ref bool spell, Attack attack)
        {
            Scope(item, attack, out WeaponProfile profile);
            spell = profile.Combat == CombatCategory.Spell;
            return BaseSwing / Effects.SwingFactor(Player.m_localPlayer, stats, item, profile, profile.Combat, false, spell, false, false);
        }

        public static void Crit(ItemDrop.ItemData item, StatSet stats, ref float chance, ref float mult, Attack attack)
        {
            Subjects scope = Scope(item, attack, out _);
            chance = Mathf.Clamp01(Tunables.Of("crit.base-chance") + (stats?.Get(Stat.CritChance, scope) ?? 0f));
            mult = 1.5f + (stats?.Get(Stat.CritMulti, scope) ?? 0f);
        }

        /// <summary>Writes the attack's numbers with these stats into the line's Now (now) or Next fields.</summary>
        public static void Fill(Line line, ItemDrop.ItemData item, Attack attack, StatSet stats, bool now)
        {
            Subjects scope = Scope(item, attack, out WeaponProfile profile);
            float hit = TypedRest(item, stats, attack, item.GetDamage()).GetTotalDamage() * attack.m_damageMultiplier;
            float chance = 0f, mult = 1f;
            bool spell = false;
            Crit(item, stats, ref chance, ref mult, attack);
            float average = hit * (1f + chance * (mult - 1f)), aps = 1f / Swing(item, stats, ref spell, attack);
            float costScale = stats == null ? 1f : Mathf.Max(0f, 1f + stats.Get(Stat.StaminaCostPct, Subjects.Of(CombatCategories.SubjectOf(profile.Combat))));
            float stamina = attack.m_attackStamina * costScale, eitr = attack.m_attackEitr * Mathf.Max(0f, 1f + (stats?.Get(Stat.EitrCostPct, scope) ?? 0f));
            float dps = average * aps * Mathf.Max(1, attack.m_projectiles);
            if (now) { line.StamNow = stamina; line.HitNow = hit; line.AverageHitNow = average; line.ApsNow = aps; line.DpsNow = dps; line.CritNow = chance; line.CritMultNow = mult; line.EitrNow = eitr; }
            else { line.StamNext = stamina; line.HitNext = hit; line.AverageHitNext = average; line.ApsNext = aps; line.DpsNext = dps; line.CritNext = chance; line.CritMultNext = mult; line.EitrNext = eitr; }
        }

        /// <summary>Lists, for every carried weapon, what changes from now to next (per item, when perItem gives the stats).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Build(StatSet now, StatSet next, Func<ItemDrop.ItemData, bool, StatSet> perItem)
        {
            Lines.Clear();
            foreach (var item in Carried())
                AddAlt(item, Localization.instance.Localize(item.m_shared.m_name), item.GetIcon(), perItem?.Invoke(item, false) ?? now, perItem?.Invoke(item, true) ?? next);
        }

        /// <summary>Adds one weapon's line, with a row per changed number, when anything changes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddAlt(ItemDrop.ItemData item, string name, Sprite icon, StatSet now, StatSet next)
        {
            var line = new Line { Name = name, Icon = icon };
            Fill(line, item, item.m_shared.m_attack, now, true);
            Fill(line, item, item.m_shared.m_attack, next, false);
            foreach (var pair in line.Pairs)
                if (Math.Abs(pair.Now - pair.Next) >= pair.Eps) line.Rows.Add(new Row { Label = pair.Label, Now = pair.Now, Next = pair.Next, Eps = pair.Eps });
            if (line.Changed) Lines.Add(line);
        }
    }
}

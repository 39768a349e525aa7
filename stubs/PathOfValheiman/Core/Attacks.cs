// Stand-in for Path of Valheiman's attack rules: slams, secondary attacks, blasts, charged and free attacks, rain aiming.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class Slams
    {
        /// <summary>An area blow into the ground.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool IsSlam(Attack attack) => attack != null && attack.m_attackType == Attack.AttackType.Area;
    }

    public static class SecondaryAttacks
    {
        /// <summary>True when the attack is the weapon's secondary attack (attacks start as clones, so the
        /// animation tells them apart).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Secondary(Attack attack)
        {
            var shared = attack == null ? null : CombatStats.WeaponOf(attack)?.m_shared;
            return shared?.m_secondaryAttack != null && attack.m_attackAnimation.Length > 0
                && attack.m_attackAnimation == shared.m_secondaryAttack.m_attackAnimation
                && attack.m_attackAnimation != shared.m_attack?.m_attackAnimation;
        }
    }

    public static class Blasts
    {
        /// <summary>The subjects a swing's reach (and, for an area blow, its area) are read for.</summary>
        public static Subjects SwingScope(WeaponProfile profile, bool projectile, bool area)
        {
            bool spell = profile?.Combat == CombatCategory.Spell;
            return HitContext.Of(profile, spell ? HitSource.Spell : HitSource.Attack, spell, projectile, false, area ? HitTag.Area : HitTag.None);
        }

        /// <summary>How far melee reach stretches: 1 plus the increases.</summary>
        public static float RangeFactor(StatSet stats, Subjects scope) => stats == null ? 1f : Mathf.Max(0.1f, 1f + stats.Get(Stat.RangePct, scope));

        /// <summary>How far an area's radius stretches: the square root of its area multiplier.</summary>
        public static float AreaFactor(StatSet stats, Subjects scope)
            => stats == null ? 1f : Mathf.Sqrt(Mathf.Max(0.01f, (1f + stats.Get(Stat.AreaPct, scope)) * stats.MulOf(Stat.AreaPct, scope)));

        internal static void AfterMelee(Attack __instance) => NearZone(__instance);

        /// <summary>The local player's melee swing also blasts foes close around them for a share of the weapon's hit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void NearZone(Attack attack)
        {
            StatSet stats = Effects.S;
            if (stats == null || CombatStats.OwnerOf(attack) is not Player player || player != Player.m_localPlayer) return;
            Subjects scope = SwingScope(WeaponAffixes.For(attack), false, true);
            float share = stats.Get(Stat.BlastPct, scope);
            if (share <= 0f) return;
            var near = new List<Character>();
            AreaReach.InRange(player.transform.position, Tunables.Of("blast.radius") * AreaFactor(stats, scope), near);
            foreach (Character target in near)
            {
                if (!HitBuilder.Hostile(player, target)) continue;
                Vector3 dir = (target.transform.position - player.transform.position).normalized;
                HitBuilder.Deliver(target, HitBuilder.Make(attack, target, target.GetCenterPoint(), dir, share, HitTag.Area), HitTag.Area);
            }
        }
    }

    public static class ChargedAttacks
    {
        /// <summary>True once the local player has rested from attacking long enough to charge the next one.</summary>
        public static bool Ready
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => Player.m_localPlayer != null && Time.time - Series.LastStart >= Tunables.Of("charged.after-seconds");
        }
    }

    public static class NextAttack
    {
        /// <summary>The local player's free-attack chance: a lucky attack costs no stamina.</summary>
        public static class Cost
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Postfix(Attack __instance, ref float __result)
            {
                StatSet stats = Effects.S;
                if (stats == null || __result <= 0f || CombatStats.OwnerOf(__instance) != Player.m_localPlayer) return;
                if (Random.value < stats.Get(Stat.FreeAttackChance, null)) __result = 0f;
            }
        }
    }

    public static class Marksman
    {
        public static class Rain
        {
            /// <summary>Where the player's arrow rain lands: the first solid hit along the look direction, at most 40 m out.</summary>
            public static Vector3 AimPoint(Player player)
            {
                Vector3 eye = player.transform.position + Vector3.up * 1.6f, look = player.GetLookDir();
                int solid = LayerMask.GetMask("terrain", "static_solid", "piece", "Default");
                return Physics.Raycast(eye, look, out RaycastHit hit, 40f, solid) ? hit.point : eye + look * 40f;
            }
        }
    }
}

/*
 * Turns a tracked two-handed attack into a vertical hop whose area release waits for the landing.
 * SelectDonor picks a Warfare secondary attack to lend its animation, and Track registers the
 * started Attack in a weak table. From then on, the Attack.Update postfix launches the player
 * once, watches for touchdown and fires the deferred trigger, while the OnAttackTrigger prefix
 * holds back the release until landing. Valid cancels a flight for good on any disqualifying
 * state. The AddRootMotion prefix removes animation movement during the attack, and the IsSlam
 * postfix counts tracked attacks as slams.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>Remaps Warfare's two-handed forward jump to a self-ground-slam native AoE.</summary>
internal static class JumpSlamAttack
{
    internal const string PrefabId = "VWG_GemActiveJumpSlam";
    private const string Animation = "JumpSecondaryAttack_TW";
    private static readonly string[] Donors = { "SledgeDemolisher_TW", "SledgeFlametal_TW" };
    /// <summary>
    /// Entries are keyed weakly by Attack instance, so a flight disappears along with its attack;
    /// adding the same Attack twice throws.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Flight> Flights = new();
    private static bool ready;
    private static ManualLogSource? logger;
    private static ItemDrop.ItemData? lastWeapon;
    private static string? lastReason;
    private static ConfigEntry<float>? cost, damage, rankStep, velocity;
    private static Action<Character, Vector3, bool>? forceJump;
    private static Action<Humanoid>? trigger;
    private static AccessTools.FieldRef<Attack, bool>? started;
    private static AccessTools.FieldRef<Humanoid, Attack>? currentAttack;
    /// <summary>
    /// Before Initialize binds the config, these readers fall back to the same defaults the config
    /// uses.
    /// </summary>
    internal static float Stamina => cost?.Value ?? 18f;

    /// <summary>
    /// The rank bonus stops growing at rank 5. With defaults, rank 3 gives 1 + 2 × 0.05 = 1.10 and
    /// rank 8 gives 1.20, each then multiplied by AttackMultiplier(rank).
    /// </summary>
    internal static float Effectiveness(int rank) =>
        ((damage?.Value ?? 1f) + (Mathf.Clamp(rank, 1, 5) - 1) * (rankStep?.Value ?? .05f))
        * GemProgression.AttackMultiplier(rank);

    internal static string Describe(int rank) =>
        $"Active Skill Gem · Attack · Melee · Area · Slam\n\nSkill Level: {rank}\n"
        + $"Weapon Damage: {Effectiveness(rank):P0}\nBase Stamina Cost: {Stamina:0}\n"
        + "Hop vertically and slam on landing with a two-handed sledge or heavy blunt hammer. Requires Warfare's jump animation.";

    internal static void Initialize(ConfigFile config, ManualLogSource log)
    {
        logger = log;
        cost = Range("BaseStamina", 18, .1f, 100, "Base stamina cost before native modifiers.");
        damage = Range("RankOneEffectiveness", 1, .05f, 4, "Weapon damage multiplier at rank 1.");
        rankStep = Range("EffectivenessPerRank", .05f, 0, 1, "Additive damage effectiveness per rank after rank 1.");
        velocity = Range("VerticalLaunchSpeed", 2.8f, 1, 4, "Vertical hop speed in meters per second.");
        // ready holds the result of Install; SelectDonor refuses every weapon until it is true.
        ready = Plugin.Install(log, "jump-slam", "Jump Slam landing release", harmony =>
        {
            forceJump = AccessTools.MethodDelegate<Action<Character, Vector3, bool>>(
                Method(typeof(Character), "ForceJump", typeof(Vector3), typeof(bool)), null, true);
            MethodInfo onAttackTrigger = Method(typeof(Humanoid), "OnAttackTrigger");
            // This delegate targets the same OnAttackTrigger that is prefixed below. UpdateFlight
            // calls it only after setting Landed, so WaitForLanding lets that call through.
            trigger = AccessTools.MethodDelegate<Action<Humanoid>>(onAttackTrigger, null, true);
            currentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
            started = AccessTools.FieldRefAccess<Attack, bool>("m_wasInAttack");
            harmony.Patch(onAttackTrigger, prefix: Hook(nameof(WaitForLanding)));
            harmony.Patch(Method(typeof(Attack), nameof(Attack.Update), typeof(float)),
                              postfix: Hook(nameof(UpdateFlight)));
            harmony.Patch(Method(typeof(Character), nameof(Character.AddRootMotion), typeof(Vector3)),
                              prefix: Hook(nameof(DiscardRootMotion)));
            // With throwOnError set, a missing PassiveTree.Slams type throws here instead of
            // returning null.
            Type slams = Plugin.PovAssembly.GetType("PassiveTree.Slams", true)!;
            harmony.Patch(Method(slams, "IsSlam", typeof(Attack)),
                              postfix: Hook(nameof(ClassifySlam)));
        });

        ConfigEntry<float> Range(string key, float value, float min, float max, string description) =>
            config.Bind("JumpSlam", key, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max)));
    }

    internal static Attack? SelectDonor(ItemDrop.ItemData? weapon, int rank) =>
        SelectDonor(weapon, rank, out _);

    internal static Attack? SelectDonor(ItemDrop.ItemData? weapon, int rank, out string reason)
    {
        // The checks run in order, and the first failure becomes the reason; null means all of
        // them passed.
        reason = !ready ? "landing hooks unavailable"
            : !GroundSlamAttack.Ready ? "native attack selection unavailable"
            : !MeleeGemWeapons.HeavyBlunt(weapon) ? "weapon is not compatible heavy blunt"
            : rank is < 1 or > GemProgression.EffectiveMax ? "rank outside effective range 1–15" : null;
        if (reason is not null) { Trace(weapon, rank, reason); return null; }
        // Donors are tried in array order, and the first whose secondary attack passes
        // IsSingleArea for the Warfare jump animation is returned.
        foreach (string name in Donors)
        {
            Attack? candidate = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
            if (MeleeGemWeapons.IsSingleArea(candidate, Animation)) { reason = $"remap ready; donor={name}/{Animation}"; Trace(weapon, rank, reason); return candidate; }
        }
        reason = "neither registered Warfare donor has a usable jump attack";
        Trace(weapon, rank, reason);
        return null;
    }

    private static void Trace(ItemDrop.ItemData? weapon, int rank, string reason)
    {
        string state = $"rank {rank}: {reason}";
        // A line is logged only when the weapon instance or the rank-and-reason text changes, so
        // repeated polling with the same result stays quiet.
        if (ReferenceEquals(lastWeapon, weapon) && lastReason == state) return;
        lastWeapon = weapon;
        lastReason = state;
        logger?.LogDebug($"VWG Jump Slam candidate {weapon?.m_dropPrefab?.name}: {state}.");
    }

    internal static void Track(Attack attack, Player player, ItemDrop.ItemData weapon) =>
        Flights.Add(attack, new Flight { Player = player, Weapon = weapon, View = player.GetComponent<ZNetView>(), Body = player.GetComponent<Rigidbody>() });

    internal static bool CanRelease(Attack attack) => Flights.TryGetValue(attack, out Flight f) && f.Landed && Valid(attack, f);

    private static bool WaitForLanding(Humanoid __instance)
    {
        Attack? attack = currentAttack!(__instance);
        // Untracked attacks pass through untouched; a tracked but invalid attack is suppressed and
        // never releases.
        if (attack is null || !Flights.TryGetValue(attack, out Flight f)) return true;
        if (!Valid(attack, f)) return false;
        if (f.Landed) return true;
        // The trigger arrived before touchdown, so it is remembered and the original is skipped;
        // UpdateFlight replays it on landing.
        f.Pending = true;
        return false;
    }

    private static void UpdateFlight(Attack __instance)
    {
        // Nothing happens until the attack reports m_wasInAttack.
        if (!Flights.TryGetValue(__instance, out Flight f) || !Valid(__instance, f) || !started!(__instance)) return;
        if (!f.Launched)
        {
            // The hop must begin from the ground; if the attack starts in the air, the flight is
            // cancelled.
            if (!f.Player.IsOnGround()) { f.Cancelled = true; return; }
            f.Launched = true;
            forceJump!(f.Player, Vector3.up * velocity!.Value, false);
            // Returning here keeps the landing test off the launch frame, while the player is
            // still grounded.
            return;
        }
        // Landing needs both ground contact and a vertical speed of at most 0.1. This way the
        // frames right after launch, when the player is still grounded but rising at the launch
        // speed, do not count.
        if (!f.Landed && f.Body.linearVelocity.y <= .1f && f.Player.IsOnGround())
        {
            f.Landed = true;
            if (f.Pending) trigger!(f.Player);
        }
    }

    private static bool Valid(Attack attack, Flight flight)
    {
        // Cancelled is sticky: once set, the checks are skipped and false is returned from then
        // on. The flight stays valid only while it is still on the local player who owns its view,
        // with the same current attack and weapon, and that player is not done, dead, staggering,
        // dodging, swimming or teleporting.
        if (!flight.Cancelled && (attack.IsDone() || !flight.Player || flight.Player != Player.m_localPlayer || !flight.View || !flight.Body
            || !flight.View.IsValid() || !flight.View.IsOwner() || currentAttack!(flight.Player) != attack
            || flight.Player.GetCurrentWeapon() != flight.Weapon || flight.Player.IsDead() || flight.Player.IsStaggering()
            || flight.Player.InDodge() || flight.Player.IsSwimming() || flight.Player.IsTeleporting()))
            flight.Cancelled = true;
        return !flight.Cancelled;
    }

    private static void DiscardRootMotion(Character __instance, ref Vector3 __0)
    {
        if (__instance != Player.m_localPlayer || __instance is not Humanoid player) return;
        Attack? attack = currentAttack!(player);
        // Animation root motion is zeroed for the local player's tracked, unfinished attack, so
        // the jump animation adds no horizontal travel to the hop.
        if (attack is not null && Flights.TryGetValue(attack, out _) && !attack.IsDone()) __0 = Vector3.zero;
    }

    private static void ClassifySlam(Attack? __0, ref bool __result)
    {
        if (__0 is not null && Flights.TryGetValue(__0, out _)) __result = true;
    }

    private static HarmonyMethod Hook(string name) =>
        new(AccessTools.DeclaredMethod(typeof(JumpSlamAttack), name) ?? throw new MissingMethodException(typeof(JumpSlamAttack).FullName, name)) { priority = Priority.First };

    private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        AccessTools.DeclaredMethod(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);

    private sealed class Flight
    {
        internal Player Player = null!;
        internal ItemDrop.ItemData Weapon = null!;
        internal ZNetView View = null!;
        internal Rigidbody Body = null!;
        /// <summary>
        /// Launched means the hop was applied, Landed means touchdown was seen, Pending means a
        /// trigger is waiting for landing, and Cancelled means the flight was abandoned for good.
        /// </summary>
        internal bool Launched, Landed, Pending, Cancelled;
    }
}

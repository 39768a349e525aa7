/*
 * Replaces the primary attack that Humanoid.StartAttack clones, so that a local player holding a
 * qualifying staff fires a single straight bolt. The bolt is built from the Spark staff's cast
 * data and the registered neutral projectile, and other skill attacks get first claim on the
 * swing. A second IL rewrite makes Attack.GetAttackEitr read its cost from that selected attack
 * instead of the weapon's shared primary attack. Initialize must run first: it stores the log,
 * installs the patches and sets the flags that the hooks and InitializeStaffDamage check. Blood
 * Seal qualifies only when its ward suppression patch installed, and the diagnostic hooks log each
 * milestone once.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Logging;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class StaffBasicAttack
{
    /// <summary>
    /// Prefab names matched against m_dropPrefab.name; Spark's prefab is read only as the source of
    /// animation, speed and costs for the template.
    /// </summary>
    const string BloodSeal = "PT_StaffBloodSeal";
    const string Rotstaff = "PT_StaffRot";
    const string Spark = "PT_StaffSpark";
    const float BloodSealBaseBlunt = 6f;
    /// <summary>
    /// Getter for Attack's private m_weapon, bound inside the attack-selection group before its
    /// patches are applied; IsBasicAttack and several hooks call it, so they must not run before
    /// Initialize.
    /// </summary>
    static AccessTools.FieldRef<Attack, ItemDrop.ItemData> attackWeapon;
    static ManualLogSource log;
    /// <summary>
    /// Cached Spark-based attack, built on the first qualifying clone and rebuilt when the
    /// registered projectile changes; callers always receive a clone, so per-cast cost edits never
    /// reach the cache.
    /// </summary>
    static Attack template;
    /// <summary>
    /// ready copies AttackSelectionReady for the hooks; loggedFallback keeps the fallback warning
    /// to one line per session.
    /// </summary>
    static bool ready, loggedFallback;
    /// <summary>
    /// Staff name of the last damage log, paired with lastLoggedDamageQuality at the end of the
    /// class, so LogWeaponDamage logs only when either changes.
    /// </summary>
    static string lastLoggedDamageStaff;
    /// <summary>
    /// One-shot diagnostic flags, never reset; Attack.Start keeps separate flags so an accepted and
    /// a rejected start can each log once.
    /// </summary>
    static bool loggedStart, loggedRejectedStart;
    static bool loggedAnimation, loggedAttackEvent;
    static bool loggedProjectileBurst, loggedProjectileSetup;
    static AccessTools.FieldRef<Character, ZSyncAnimation> characterAnimation;
    /// <summary>
    /// True only when both the StartAttack and GetAttackEitr transpilers installed; the ward and
    /// diagnostic groups are skipped without it.
    /// </summary>
    internal static bool AttackSelectionReady { get; private set; }

    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        // Both transpilers go in one group because GetAttackEitr must read the cost from the
        // attack that ClonePrimary selected. If this group fails, Initialize stops before the ward
        // and diagnostic groups.
        AttackSelectionReady = Plugin.Install(log, "staff-attack-selection",
            "staff and spell attack selection and Eitr lookup", harmony =>
        {
            var start = AccessTools.DeclaredMethod(typeof(Humanoid), nameof(Humanoid.StartAttack),
                new[] { typeof(Character), typeof(bool) })
                ?? throw new MissingMethodException("Humanoid.StartAttack(Character, bool)");
            var cost = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.GetAttackEitr),
                new[] { typeof(Character), typeof(ItemDrop.ItemData) })
                ?? throw new MissingMethodException("Attack.GetAttackEitr(Character, ItemData)");
            attackWeapon = AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
            harmony.Patch(start, transpiler: Hook(nameof(ReplacePrimaryClone)));
            harmony.Patch(cost, transpiler: Hook(nameof(UseSelectedEitrAttack)));
        });
        Plugin.Install(log, "staff-projectile", "neutral staff projectile registration hook", harmony =>
        {
            var awake = AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes)
                ?? throw new MissingMethodException("ZNetScene.Awake()");
            harmony.Patch(awake, postfix: Hook(nameof(RegisterProjectile)));
            // The postfix only sees later Awake calls; if a scene already exists, register at
            // once, fetching its private m_namedPrefabs the way Harmony's ___m_namedPrefabs
            // injection does for the postfix.
            if (ZNetScene.instance != null)
                RegisterProjectile(ZNetScene.instance,
                    AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>(
                        ZNetScene.instance, "m_namedPrefabs"));
        });
        ready = AttackSelectionReady;
        if (!ready) return;
        // wardReady decides whether Blood Seal gets the basic attack and its blunt base damage; if
        // this group fails, Blood Seal keeps its native attack.
        wardReady = Plugin.Install(log, "staff-blood-seal-ward", "Blood Seal ward suppression", harmony =>
        {
            // Resolved from the other loaded assembly; GetType with throwOnError true throws if
            // the nested type is missing.
            Type caster = Plugin.PovAssembly.GetType("PassiveTree.StarterStaves+Ward_Cast", true)!;
            var ward = AccessTools.DeclaredMethod(caster, "Prefix",
                new[] { typeof(Attack), typeof(bool).MakeByRefType() });
            // BypassWard prefixes this prefix, so the target must be static void with (Attack, ref
            // bool) parameters that line up with __0 and __1.
            if (ward?.IsStatic != true || ward.ReturnType != typeof(void))
                throw new MissingMethodException(caster.FullName, "Prefix(Attack, ref bool)");
            harmony.Patch(ward, prefix: Hook(nameof(BypassWard)));
        });
        Plugin.Install(log, "staff-basic-diagnostics", "basic staff attack diagnostics", harmony =>
        {
            characterAnimation = AccessTools.FieldRefAccess<Character, ZSyncAnimation>("m_zanim");
            var burst = AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes);
            var start = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Start));
            var animation = AccessTools.DeclaredMethod(typeof(ZSyncAnimation), "RPC_SetTrigger",
                new[] { typeof(long), typeof(string) });
            var trigger = AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes);
            var setup = AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.Setup),
                new[] { typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData),
                        typeof(ItemDrop.ItemData) });
            harmony.Patch(burst, prefix: Hook(nameof(LogProjectileBurst)), transpiler: Hook(nameof(ObserveProjectileDamage)));
            harmony.Patch(start, postfix: Hook(nameof(LogAttackStart)));
            harmony.Patch(animation, postfix: Hook(nameof(LogAnimatorTrigger)));
            harmony.Patch(trigger, prefix: Hook(nameof(LogAttackEvent)));
            harmony.Patch(setup, postfix: Hook(nameof(LogProjectileSetup)));
        });
    }

    static HarmonyMethod Hook(string name) =>
        new(AccessTools.DeclaredMethod(typeof(StaffBasicAttack), name));
    /// <summary>
    /// Blood Seal counts as a basic-attack staff only once its ward suppression is installed; any
    /// other name needs only IsStaff.
    /// </summary>
    static bool UsesBasicAttack(string prefab) =>
        MagicStaffFamilies.IsStaff(prefab) && (prefab != BloodSeal || wardReady);
    internal static bool StaffCombatReady(string id) =>
        MagicStaffFamilies.IsStaff(id) && (id != BloodSeal || wardReady);
    internal static bool DamageReplacementReady => ready;
    static bool wardReady;

    /// <summary>
    /// Does nothing until the selection patches are in; Rotstaff always gets 20 base blunt, and
    /// Blood Seal gets its constant only when the ward patch installed.
    /// </summary>
    internal static void InitializeStaffDamage(ObjectDB db, ZNetScene scene)
    {
        if (!ready) return;
        if (wardReady) SetNativeDamage(db, scene, BloodSeal, BloodSealBaseBlunt);
        SetNativeDamage(db, scene, Rotstaff, 20f);
    }

    /// <summary>
    /// Looks the prefab up in ObjectDB, then in ZNetScene, and returns without change when neither
    /// yields item shared data.
    /// </summary>
    static void SetNativeDamage(ObjectDB db, ZNetScene scene, string name, float blunt)
    {
        GameObject prefab = db?.GetItemPrefab(name);
        if (prefab == null && scene != null) prefab = scene.GetPrefab(name);
        ItemDrop.ItemData.SharedData shared = prefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        if (shared == null) return;

        HitData.DamageTypes oldDamage = shared.m_damages;
        float oldScaling = shared.m_damagesPerLevel.GetTotalDamage();
        // Replaces every base damage type with pure blunt, written into the prefab's SharedData
        // object.
        shared.m_damages = new HitData.DamageTypes { m_blunt = blunt };
        // For Rotstaff, per-level scaling collapses into blunt equal to its old total: 4 fire + 2
        // poison per level becomes 6 blunt per level, and a second call keeps 6.
        if (name == Rotstaff) shared.m_damagesPerLevel = new HitData.DamageTypes { m_blunt = oldScaling };
        // Logs only when the old base was not already pure blunt of this amount: an old 20 blunt
        // logs nothing, an old 20 blunt plus 5 fire logs.
        if (oldDamage.m_blunt != blunt || oldDamage.GetTotalDamage() != blunt)
            log.LogInfo(name + " initialized: " + blunt.ToString("0.##") + " base blunt, all other base types zero; " +
                shared.m_damagesPerLevel.m_blunt.ToString("0.##") + " blunt per quality step.");
    }

    /// <summary>
    /// Harmony fills __instance and ___m_namedPrefabs from the private field; errors are logged and
    /// swallowed so a registration failure does not escape ZNetScene.Awake.
    /// </summary>
    static void RegisterProjectile(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
    {
        try
        {
            NeutralMagicProjectile.Register(__instance, ___m_namedPrefabs, log);
        }
        catch (Exception error)
        {
            log.LogError("NeutralMagicProjectile registration failed: " + error);
        }
    }

    /// <summary>
    /// Finds the one ldloc.0, ldfld m_shared, ldfld m_attack, callvirt Clone sequence in
    /// StartAttack, where local 0 holds the weapon item. It turns that Clone call into
    /// ClonePrimary(attack, this, weapon).
    /// </summary>
    static IEnumerable<CodeInstruction> ReplacePrimaryClone(IEnumerable<CodeInstruction> instructions)
    {
        var shared = AccessTools.DeclaredField(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        var primary = AccessTools.DeclaredField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack));
        var clone = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Clone), Type.EmptyTypes);
        var code = instructions.ToList();
        // Index i is the Clone call; starting at 3 keeps i - 3 in range, and Math.Max guards
        // bodies shorter than three instructions.
        var sites = Enumerable.Range(3, Math.Max(0, code.Count - 3)).Where(i =>
            code[i - 3].opcode == OpCodes.Ldloc_0 && code[i - 2].opcode == OpCodes.Ldfld &&
            Equals(code[i - 2].operand, shared) && code[i - 1].opcode == OpCodes.Ldfld &&
            Equals(code[i - 1].operand, primary) && code[i].opcode == OpCodes.Callvirt &&
            Equals(code[i].operand, clone)).ToArray();
        // Exactly one match, with no exception block on the call, is required; anything else
        // throws rather than rewrite an unknown shape.
        if (sites.Length != 1 || code[sites[0]].blocks.Count != 0)
            throw new InvalidOperationException("Unexpected primary attack clone sequence.");

        int site = sites[0];
        // The Clone instruction is reused in place, so any labels on it still land on the new
        // sequence; the stack then holds attack, caster and weapon for the call.
        code[site].opcode = OpCodes.Ldarg_0; code[site].operand = null;
        code.Insert(site + 1, new CodeInstruction(OpCodes.Ldloc_0));
        code.Insert(site + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(StaffBasicAttack), nameof(ClonePrimary))));
        return code;
    }

    /// <summary>
    /// Other skill attacks are asked first, in this fixed order, and the first non-null one wins;
    /// the basic staff bolt is considered only when none claims the swing.
    /// </summary>
    static Attack ClonePrimary(Attack original, Humanoid caster, ItemDrop.ItemData weapon)
    {
        if (PunctureAttack.GetRequestedAttack(caster, weapon) is Attack puncture) return puncture;
        if (ViperStrikeAttack.GetRequestedAttack(caster, weapon) is Attack viper) return viper;
        if (FrostBladesAttack.GetRequestedAttack(caster, weapon) is Attack frost) return frost;
        if (LacerateAttack.GetRequestedAttack(caster, weapon) is Attack lacerate) return lacerate;
        if (SpearLanceAttack.GetRequestedAttack(caster, weapon) is Attack lance) return lance;
        if (RapidAssaultAttack.GetRequestedAttack(caster, weapon) is Attack assault) return assault;
        if (GroundSlamAttack.GetRequestedAttack(caster, weapon) is Attack slam) return slam;
        if (CleaveAttack.GetRequestedAttack(caster, weapon) is Attack cleave) return cleave;
        if (FireballSpell.GetRequestedAttack(caster, weapon) is Attack fireball) return fireball;
        // Any caster other than the local player, or any weapon without a qualifying staff prefab,
        // gets the native clone from this method.
        if (!ready || Player.m_localPlayer == null || caster != Player.m_localPlayer ||
            !(weapon?.m_dropPrefab != null && UsesBasicAttack(weapon.m_dropPrefab.name)))
        {
            return original.Clone();
        }
        GameObject projectile = NeutralMagicProjectile.GetRegisteredPrefab(ZNetScene.instance);
        // With no registered projectile, warn once and use the native attack.
        if (projectile == null) return Fallback(original);
        // The cache is rebuilt when missing or when it points at a different projectile object
        // than the one currently registered.
        if (template == null || template.m_attackProjectile != projectile)
        {
            GameObject sparkPrefab = ObjectDB.instance?.GetItemPrefab(Spark);
            Attack sparkCast = sparkPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack;
            // Spark must exist with an animation and a positive speed; otherwise template is left
            // as it was, so the build is retried on a later swing.
            if (sparkCast == null || string.IsNullOrEmpty(sparkCast.m_attackAnimation) ||
                sparkCast.m_projectileVel <= 0f)
                return Fallback(original);
            // A default Attack serves only as the baseline in the comparison log.
            var defaults = new Attack();
            log.LogInfo("StaffBasicAttack compared with native Spark: chain levels " +
                defaults.m_attackChainLevels + " -> " + sparkCast.m_attackChainLevels +
                ", random variants " + defaults.m_attackRandomAnimations + " -> " +
                sparkCast.m_attackRandomAnimations + ". Spark looping=" + sparkCast.m_loopingAttack +
                ", per-burst costs=" + sparkCast.m_perBurstResourceUsage +
                ", burst interval=" + sparkCast.m_burstInterval.ToString("0.###") + " s.");
            // One Spark cast animation firing a single straight bolt.
            template = new Attack {
                m_attackType = Attack.AttackType.Projectile,
                m_attackAnimation = sparkCast.m_attackAnimation,
                m_attackChainLevels = sparkCast.m_attackChainLevels,
                m_attackRandomAnimations = sparkCast.m_attackRandomAnimations,
                m_attackOriginJoint = sparkCast.m_attackOriginJoint,
                m_attackHeight = sparkCast.m_attackHeight,
                m_attackOffset = sparkCast.m_attackOffset,
                m_attackRange = sparkCast.m_attackRange,
                m_attackProjectile = projectile,
                m_projectileVel = sparkCast.m_projectileVel,
                m_projectileVelMin = sparkCast.m_projectileVel,
                m_projectileAccuracy = 0f,
                m_projectileAccuracyMin = 0f,
                m_projectiles = 1,
                m_projectileBursts = 1,
                m_attackEitr = sparkCast.m_attackEitr,
                m_attackStamina = sparkCast.m_attackStamina,
                m_damageMultiplier = 1f
            };
            log.LogInfo("StaffBasicAttack selected: " + template.m_attackAnimation + ", " + projectile.name + ", " +
                "speed " + template.m_projectileVel + ", weapon-sourced damage, no splash.");
        }
        // Each cast gets its own clone of the cached template, so the cost overwrites below touch
        // only this cast.
        Attack basic = template.Clone();
        if (weapon.m_dropPrefab.name != BloodSeal)
        {
            // Only Blood Seal uses the Spark costs; every other staff keeps its own costs.
            basic.m_attackEitr = original.m_attackEitr;
            basic.m_attackStamina = original.m_attackStamina;
            // Health cost fields are copied from the native attack as well.
            if (MagicStaffFamilies.IsStaff(weapon.m_dropPrefab.name))
            {
                basic.m_attackHealth = original.m_attackHealth;
                basic.m_attackHealthPercentage = original.m_attackHealthPercentage;
                basic.m_attackHealthLowBlockUse = original.m_attackHealthLowBlockUse;
            }
        }
        return basic;
    }

    /// <summary>
    /// Shared exit when the projectile or Spark data is missing: the warning is logged once, and
    /// the native clone is returned every time.
    /// </summary>
    static Attack Fallback(Attack original)
    {
        if (!loggedFallback)
        {
            loggedFallback = true;
            log.LogWarning("StaffBasicAttack is missing the registered bolt or Spark cast data. Using the native attack.");
        }
        return original.Clone();
    }

    /// <summary>
    /// Recognizes a replacement attack by its projectile object matching the template's and by a
    /// qualifying weapon; it stays false until the first template is built.
    /// </summary>
    static bool IsBasicAttack(Attack attack) => ready && template != null &&
        attack.m_attackProjectile == template.m_attackProjectile &&
        UsesBasicAttack(attackWeapon(attack)?.m_dropPrefab?.name);

    /// <summary>
    /// In GetAttackEitr, finds the ldfld m_shared, ldfld m_attack, ldfld m_attackEitr chain. It
    /// replaces the middle load with SelectEitrAttack(shared, this), so the cost is read from
    /// whichever attack that call returns.
    /// </summary>
    static IEnumerable<CodeInstruction> UseSelectedEitrAttack(IEnumerable<CodeInstruction> instructions)
    {
        var shared = AccessTools.DeclaredField(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.m_shared));
        var primary = AccessTools.DeclaredField(typeof(ItemDrop.ItemData.SharedData), nameof(ItemDrop.ItemData.SharedData.m_attack));
        var cost = AccessTools.DeclaredField(typeof(Attack), nameof(Attack.m_attackEitr));
        var code = instructions.ToList();
        // Index i is the m_attack load; the range keeps both i - 1 and i + 1 inside the list.
        var sites = Enumerable.Range(1, Math.Max(0, code.Count - 2)).Where(i =>
            code[i - 1].opcode == OpCodes.Ldfld && Equals(code[i - 1].operand, shared) &&
            code[i].opcode == OpCodes.Ldfld && Equals(code[i].operand, primary) &&
            code[i + 1].opcode == OpCodes.Ldfld && Equals(code[i + 1].operand, cost)).ToArray();
        if (sites.Length != 1 || code[sites[0]].blocks.Count != 0)
            throw new InvalidOperationException("Unexpected primary eitr cost lookup.");

        int site = sites[0];
        // The SharedData stays on the stack as the first argument, and ldarg.0 pushes the Attack
        // instance as the second.
        code[site].opcode = OpCodes.Ldarg_0; code[site].operand = null;
        code.Insert(site + 1, new CodeInstruction(OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(StaffBasicAttack), nameof(SelectEitrAttack))));
        return code;
    }

    /// <summary>
    /// Uses the running attack's own cost only when it is a replacement cast whose weapon has this
    /// SharedData; otherwise it uses the native primary attack. A Blood Seal bolt therefore pays
    /// Spark's Eitr, while another staff's bolt carries its native amount.
    /// </summary>
    static Attack SelectEitrAttack(ItemDrop.ItemData.SharedData shared, Attack attack) =>
        (IsBasicAttack(attack) || FireballSpell.IsCast(attack) || CleaveAttack.IsCast(attack)) &&
        attackWeapon(attack)?.m_shared == shared ? attack : shared.m_attack;

    /// <summary>
    /// Postfix on Attack.Start, where __0 is the character and __5 the weapon argument; only
    /// players' basic attacks are logged.
    /// </summary>
    static void LogAttackStart(Attack __instance, Humanoid __0, ItemDrop.ItemData __5, bool __result)
    {
        if (!(__0 is Player player) || !IsBasicAttack(__instance) ||
            (__result ? loggedStart : loggedRejectedStart)) return;
        if (__result) loggedStart = true; else loggedRejectedStart = true;
        string result = __result ? "accepted" : "rejected";
        // GetAttackEitr runs through the rewritten cost lookup, so this reports what the selected
        // attack charges.
        float paidCost = __instance.GetAttackEitr(player, __5);
        log.LogInfo($"StaffBasicAttack Attack.Start {result}. Eitr available {player.GetEitr():0.##}, " +
            $"effective cost {paidCost:0.##}, maximum {player.GetMaxEitr():0.##}; " +
            $"stamina available {player.GetStamina():0.##}, base cost {__instance.m_attackStamina:0.##}.");
    }

    /// <summary>
    /// Logs the first trigger whose name begins with the template animation, sent through the local
    /// player's own ZSyncAnimation while a qualifying staff is held. It also logs whether the
    /// animator declares a trigger with that exact name.
    /// </summary>
    static void LogAnimatorTrigger(ZSyncAnimation __instance, string __1, Animator ___m_animator)
    {
        var player = Player.m_localPlayer;
        if (loggedAnimation || template == null || player == null ||
            __instance != characterAnimation(player) ||
            !UsesBasicAttack(player.GetCurrentWeapon()?.m_dropPrefab?.name) ||
            !__1.StartsWith(template.m_attackAnimation, StringComparison.Ordinal))
            return;
        loggedAnimation = true;
        bool found = ___m_animator.parameters.Any(parameter =>
            parameter.type == AnimatorControllerParameterType.Trigger && parameter.name == __1);
        log.LogInfo($"StaffBasicAttack animator received '{__1}'. " +
            $"Matching trigger parameter: {found}.");
    }

    static void LogAttackEvent(Attack __instance)
    {
        if (!loggedAttackEvent && IsBasicAttack(__instance))
        {
            loggedAttackEvent = true;
            log.LogInfo("StaffBasicAttack reached Attack.OnAttackTrigger.");
        }
    }

    static void LogProjectileBurst(Attack __instance)
    {
        if (!loggedProjectileBurst && IsBasicAttack(__instance))
        {
            loggedProjectileBurst = true;
            log.LogInfo("StaffBasicAttack reached FireProjectileBurst for NeutralMagicProjectile.");
        }
    }

    /// <summary>
    /// __0 is the projectile owner and __4 the item argument of Setup.
    /// </summary>
    static void LogProjectileSetup(Projectile __instance, Character __0, ItemDrop.ItemData __4)
    {
        // Instantiated objects carry Unity's "(Clone)" suffix, so only spawned copies of the
        // neutral projectile match.
        if (loggedProjectileSetup || __0 == null || __0 != Player.m_localPlayer ||
            !UsesBasicAttack(__4?.m_dropPrefab?.name) ||
            __instance.gameObject.name != "NeutralMagicProjectile(Clone)")
            return;
        loggedProjectileSetup = true;
        log.LogInfo("StaffBasicAttack spawned NeutralMagicProjectile and completed Projectile.Setup.");
    }

    /// <summary>
    /// Prefix on the other assembly's Ward_Cast.Prefix. Returning true lets that prefix run; for a
    /// basic or Fireball cast from Blood Seal, it sets the ref bool to false and skips that prefix.
    /// </summary>
    static bool BypassWard(Attack __0, ref bool __1)
    {
        if ((!IsBasicAttack(__0) && !FireballSpell.IsCast(__0)) || attackWeapon(__0)?.m_dropPrefab?.name != BloodSeal)
            return true;

        __1 = false;
        return false;
    }

    /// <summary>
    /// Inserts a pass-through call right after m_weapon.GetDamage() in FireProjectileBurst. The
    /// DamageTypes result stays on the stack, the Attack is pushed after it, and LogWeaponDamage
    /// returns the value unchanged.
    /// </summary>
    static IEnumerable<CodeInstruction> ObserveProjectileDamage(IEnumerable<CodeInstruction> instructions)
    {
        var weapon = AccessTools.DeclaredField(typeof(Attack), "m_weapon");
        var damage = AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), Type.EmptyTypes);
        var code = instructions.ToList();
        var sites = Enumerable.Range(1, Math.Max(0, code.Count - 1)).Where(i =>
            code[i - 1].opcode == OpCodes.Ldfld && Equals(code[i - 1].operand, weapon) &&
            code[i].opcode == OpCodes.Callvirt && Equals(code[i].operand, damage)).ToArray();
        if (sites.Length != 1 || code[sites[0]].blocks.Count != 0)
            throw new InvalidOperationException("Unexpected projectile weapon damage sequence.");

        int site = sites[0];
        code.Insert(site + 1, new CodeInstruction(OpCodes.Ldarg_0));
        code.Insert(site + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(StaffBasicAttack), nameof(LogWeaponDamage))));
        return code;
    }

    /// <summary>
    /// Returns damage untouched in every case; it logs only for basic attacks whose staff or
    /// quality differs from the last log.
    /// </summary>
    static HitData.DamageTypes LogWeaponDamage(HitData.DamageTypes damage, Attack attack)
    {
        if (!IsBasicAttack(attack)) return damage;

        ItemDrop.ItemData item = attackWeapon(attack);
        string staff = item.m_dropPrefab.name;
        // Repeated Rotstaff Q2 bolts log once; switching to Q3 or to another staff logs again.
        if (lastLoggedDamageQuality == item.m_quality && lastLoggedDamageStaff == staff) return damage;

        lastLoggedDamageStaff = staff;
        lastLoggedDamageQuality = item.m_quality;
        log.LogInfo($"StaffBasicAttack {staff} Q{item.m_quality}: weapon GetDamage resolved " +
            $"{damage.m_blunt:0.##} blunt, {damage.GetTotalDamage():0.##} total. " +
            "That same damage enters the projectile hit before combat modifiers.");
        return damage;
    }

    /// <summary>
    /// Starts at -1 so the first basic-attack hit never matches and always logs.
    /// </summary>
    static int lastLoggedDamageQuality = -1;
}

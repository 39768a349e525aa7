/*
 * Turns a gem skill into a staff-style projectile cast by building an Attack modelled on the
 * PT_StaffSpark staff attack, then steers the game's and PoV's projectile code through Harmony
 * patches. TryStart stores a pending Cast in request and asks the player to start an attack.
 * GetRequestedAttack turns that request into a new Attack recorded in Casts, and
 * AllowRequestedStart blocks any other attack start while the request is pending. The patched
 * burst, damage, element, shot count, swing speed and stamina code look the Attack up in Casts, or
 * PreviewProjectiles for previews, to apply gem damage, extra and spread shots, cast speed and
 * free stamina. RegisterProjectile builds one networked projectile prefab per spell definition
 * whenever a ZNetScene awakes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class FireballSpell
{
    /// <summary>
    /// Preview attacks from CreatePreviewAttack. These only feed AddSupportShots, because the
    /// damage hooks look in Casts alone.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, PreviewEffects> PreviewProjectiles = new();
    /// <summary>
    /// Live casts keyed by the Attack that GetRequestedAttack built. The weak table lets an entry
    /// go once its Attack is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Cast> Casts = new();
    /// <summary>
    /// Preview items whose cast speed LinkedSpeed reports ahead of any live cast.
    /// </summary>
    private static readonly ConditionalWeakTable<ItemDrop.ItemData, PreviewEffects> PreviewWeapons = new();
    /// <summary>
    /// Projectile objects built by RegisterProjectile, keyed by PrefabId. RegisteredProjectile only
    /// trusts an entry while the current ZNetScene still returns that same object.
    /// </summary>
    private static readonly Dictionary<string, GameObject> Projectiles = new(StringComparer.Ordinal);
    /// <summary>
    /// Fallback sphere materials per PrefabId, reused across scene reloads unless Unity has
    /// destroyed them.
    /// </summary>
    private static readonly Dictionary<string, Material> FallbackMaterials = new(StringComparer.Ordinal);
    private static readonly AccessTools.FieldRef<Humanoid, Attack> CurrentAttack = AccessTools.FieldRefAccess<Humanoid, Attack>("m_currentAttack");
    /// <summary>
    /// Weapon prefab names whose PoV profile has already been logged, so each is reported once.
    /// </summary>
    private static readonly HashSet<string> LoggedProfiles = new(StringComparer.Ordinal);
    private sealed class PreviewEffects
    {
        internal ResolvedSupports Supports;
    }
    private sealed class Cast
    {
        internal Player Player;
        internal ItemDrop.ItemData Weapon;
        internal int Level;
        internal string Skill;
        internal ResolvedSupports Supports;
        internal Attack Spark;
        internal bool AttackCreated;
        internal int Shots;
    }
    /// <summary>
    /// Pending cast, set only while TryStart is inside player.StartAttack and cleared in its
    /// finally block.
    /// </summary>
    private static Cast request;
    private static ManualLogSource log;
    /// <summary>
    /// True only after every core hook in Initialize's first block was installed.
    /// </summary>
    private static bool ready;
    private static MethodInfo weaponProfile;
    private static FieldInfo profileKind;
    private static FieldInfo profileGroups;
    private static FieldInfo profileCombat;
    private static MethodInfo isProjectileAttack;

    internal static void RegisterPreviewWeapon(ItemDrop.ItemData view, ResolvedSupports supports)
    {
        PreviewWeapons.Add(view, new PreviewEffects { Supports = supports });
    }

    internal static bool ProjectilePipelineReady => ready;

    /// <summary>
    /// Installs the core hooks as one all-or-nothing group on a single Harmony id. Projectile
    /// registration is installed either way, while the PoV-dependent integrations are only
    /// attempted when the core group succeeded. A repeat call after success does nothing; a repeat
    /// after failure tries again.
    /// </summary>
    internal static void Initialize(Assembly pov, ManualLogSource logger)
    {
        if (ready) return;
        log = logger;
        var harmony = new Harmony("com.valheimweapongems.prototype.fireball-spell");
        try
        {
            var burst = AccessTools.DeclaredMethod(typeof(Attack), "FireProjectileBurst", Type.EmptyTypes);
            var start = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Start));
            // A missing method gives null, whose return type check fails, so absence and a changed
            // signature both throw here.
            if (burst?.ReturnType != typeof(void) || start?.ReturnType != typeof(bool))
                throw new MissingMethodException("Attack.FireProjectileBurst or Attack.Start");
            // The transpiler swaps the weapon's damage for gem damage and reroutes projectile
            // setup. The prefix resets the per-burst shot counter.
            harmony.Patch(burst, transpiler: Hook(nameof(UseGemDamage)), prefix: Hook(nameof(BeginBurst)));
            harmony.Patch(start, prefix: Hook(nameof(AllowRequestedStart)));
            var stamina = AccessTools.DeclaredMethod(typeof(Attack), "GetAttackStamina", Type.EmptyTypes);
            if (stamina?.ReturnType != typeof(float))
                throw new MissingMethodException("Attack.GetAttackStamina");
            var free = Hook(nameof(KeepFireballStaminaFree));
            // Runs after other postfixes so the zero set for casts is the final stamina cost.
            free.priority = Priority.Last;
            harmony.Patch(stamina, postfix: free);
            ready = true;
            log.LogInfo("VWG core spell hooks installed.");
        }
        catch (Exception exception)
        {
            ready = false;
            log.LogWarning("VWG core spells unavailable: " + exception.GetBaseException().Message);
            // Removes any of the three patches already applied, so the game never runs with half
            // the core group.
            try { harmony.UnpatchSelf(); }
            catch (Exception cleanup) { log.LogError($"VWG core spell cleanup failed: {cleanup}"); }
        }

        // Registration does not depend on ready, so projectile prefabs still exist even if the
        // cast hooks failed.
        Plugin.Install(log, "spell-projectiles", "spell projectile registration hook", harmony =>
        {
            var awake = AccessTools.DeclaredMethod(typeof(ZNetScene), "Awake", Type.EmptyTypes)
                ?? throw new MissingMethodException(nameof(ZNetScene) + ".Awake()");
            var prefabs = AccessTools.FieldRefAccess<ZNetScene, Dictionary<int, GameObject>>("m_namedPrefabs");
            harmony.Patch(awake, postfix: Hook(nameof(RegisterSceneProjectiles)));
            // Covers a scene that woke before this patch existed, which the Awake postfix would
            // otherwise never see.
            if (ZNetScene.instance != null) RegisterProjectile(ZNetScene.instance, prefabs(ZNetScene.instance));
        });
        if (!ready) return;

        Plugin.Install(log, "spell-profile", "native spell profile diagnostics", harmony =>
        {
            // These reflected members are kept in static fields for LogNativeProfile and checked
            // before its patch is applied.
            var projectile = pov.GetType("PassiveTree.ProjectileMods", true);
            var weapon = pov.GetType("PassiveTree.WeaponAffixes", true);
            isProjectileAttack = AccessTools.DeclaredMethod(projectile, "IsProjectileAttack", [typeof(Attack)]);
            weaponProfile = AccessTools.DeclaredMethod(weapon, "For", [typeof(Attack)]);
            var profile = pov.GetType("PassiveTree.WeaponProfile", true);
            profileKind = AccessTools.DeclaredField(profile, "Kind");
            profileGroups = AccessTools.DeclaredField(profile, "Groups");
            profileCombat = AccessTools.DeclaredField(profile, "Combat");
            if (isProjectileAttack?.ReturnType != typeof(bool) || weaponProfile?.ReturnType != profile || profileKind == null || profileGroups == null || profileCombat == null)
                throw new MissingMemberException("PoV projectile or weapon profile classification.");
            var start = AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.Start));
            harmony.Patch(start, postfix: Hook(nameof(LogNativeProfile)));
        });

        // The stored result gates SetupSupportedShot's damage factor and spread, which only make
        // sense when extra shots are also being added.
        MultipleProjectilesReady = Plugin.Install(log, "spell-multiple-projectiles", "Multiple Projectiles Support", harmony =>
        {
            var projectiles = AccessTools.DeclaredMethod(pov.GetType("PassiveTree.ProjectileMods", true), "AdditionalFlat", [
                pov.GetType("PassiveTree.WeaponKind", true),
                pov.GetType("PassiveTree.StatSet", true),
                typeof(Attack)]);
            if (projectiles?.ReturnType != typeof(float))
                throw new MissingMethodException("PoV ProjectileMods.AdditionalFlat");
            harmony.Patch(projectiles, postfix: Hook(nameof(AddSupportShots)));
        });
        CastSpeedReady = Plugin.Install(log, "spell-cast-speed", "Faster Casting Support", harmony =>
        {
            var swing = AccessTools.DeclaredMethod(pov.GetType("PassiveTree.Effects", true), "SwingFactor");
            // LinkedSpeed is handed parameters 0 and 2, so their types are checked here before
            // AddCastSpeed rewrites the method.
            if (swing?.ReturnType != typeof(float) || swing.GetParameters().Length < 3
                || swing.GetParameters()[0].ParameterType != typeof(Player)
                || swing.GetParameters()[2].ParameterType != typeof(ItemDrop.ItemData))
                throw new MissingMethodException("PoV Effects.SwingFactor");
            harmony.Patch(swing, transpiler: Hook(nameof(AddCastSpeed)));
        });
        // These integrations are only reached when the core hooks are ready.
        FrostboltAudio.Initialize(logger);
        SpellVolleyResources.Initialize(pov, logger);
        BindCastElement(pov);
        SpellChains.Initialize(pov, logger);
    }

    internal static bool MultipleProjectilesReady { get; private set; }
    internal static bool CastSpeedReady { get; private set; }

    private static void RegisterSceneProjectiles(ZNetScene __instance, Dictionary<int, GameObject> ___m_namedPrefabs)
        => RegisterProjectile(__instance, ___m_namedPrefabs);

    private static HarmonyMethod Hook(string name) => new(AccessTools.DeclaredMethod(typeof(FireballSpell), name));

    /// <summary>
    /// Uses its own Harmony id, so a failure here unpatches only the element hook and leaves the
    /// core spell hooks in place.
    /// </summary>
    private static void BindCastElement(Assembly pov)
    {
        var harmony = new Harmony("com.valheimweapongems.prototype.spell-cast-element");
        try
        {
            var resolver = AccessTools.DeclaredMethod(pov.GetType("PassiveTree.ElementWeaver", true), "ElementOf", [typeof(Attack)]);
            if (resolver?.IsStatic != true || resolver.ReturnType != typeof(int))
                throw new MissingMethodException("PoV ElementWeaver.ElementOf(Attack)");
            harmony.Patch(resolver, transpiler: Hook(nameof(UseGemCastElement)));
            log.LogInfo("VWG live spell casts use PoV dominant-element detection with their resolved gem damage.");
        }
        catch (Exception exception)
        {
            harmony.UnpatchSelf();
            log.LogWarning("VWG spell cast element integration unavailable. " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Rewrites PoV's element lookup from GetDamage() then Dominant(damage) into GetDamage(),
    /// ResolveBaseDamage(damage, attack), Dominant(result). A live cast's element therefore comes
    /// from its gem damage instead of the staff's. The sole GetDamage call must be followed
    /// directly by the Dominant call, or the transpiler throws and the patch fails.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseGemCastElement(
        IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        var code = instructions.ToList();
        var getDamage = AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), Type.EmptyTypes);
        var dominant = AccessTools.DeclaredMethod(__originalMethod.DeclaringType, "Dominant", [typeof(HitData.DamageTypes)]);
        if (dominant?.IsStatic != true || dominant.ReturnType != typeof(int))
            throw new MissingMethodException("PoV ElementWeaver.Dominant(DamageTypes)");
        // Single throws when there are zero or several GetDamage calls, so an ambiguous method
        // body is refused rather than guessed at.
        var damageLookup = code.Single(instruction => instruction.Calls(getDamage));
        var dominantCall = code.IndexOf(damageLookup) + 1;
        if (dominantCall >= code.Count || !code[dominantCall].Calls(dominant))
            throw new InvalidOperationException("Unexpected PoV cast element damage lookup.");
        // Inserted in front of the Dominant call, so the damage value stays on the stack and the
        // method's Attack argument is pushed on top as ResolveBaseDamage's second parameter.
        code.Insert(dominantCall, new CodeInstruction(OpCodes.Ldarg_0));
        code.Insert(dominantCall + 1, new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(FireballSpell), nameof(ResolveBaseDamage))));
        return code;
    }

    /// <summary>
    /// Patches Attack.FireProjectileBurst in two places. The damage read from m_weapon is passed
    /// through ResolveProjectileBaseDamage. The interface call to IProjectile.Setup becomes a
    /// static call to SetupSupportedShot with this Attack appended as the last argument, so the
    /// projectile object becomes that method's first parameter.
    /// </summary>
    private static IEnumerable<CodeInstruction> UseGemDamage(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var getDamage = AccessTools.DeclaredMethod(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), Type.EmptyTypes);
        var weapon = AccessTools.DeclaredField(typeof(Attack), "m_weapon");
        // Starts at index 1 because each match needs the instruction before it; only a GetDamage
        // call directly after loading m_weapon counts.
        var lookups = Enumerable.Range(1, Math.Max(0, code.Count - 1)).Where(i => code[i].Calls(getDamage) && code[i-1].opcode == OpCodes.Ldfld && Equals(code[i-1].operand, weapon)).ToArray();
        if (lookups.Length != 1) throw new InvalidOperationException("Unexpected native projectile weapon damage lookup.");
        // ldarg_0 is this Attack in the instance method, passed with the damage still on the
        // stack.
        code.Insert(lookups[0] + 1, new CodeInstruction(OpCodes.Ldarg_0));
        code.Insert(lookups[0] + 2, new CodeInstruction(OpCodes.Call,
            AccessTools.DeclaredMethod(typeof(FireballSpell), nameof(ResolveProjectileBaseDamage))));
        var setup = AccessTools.DeclaredMethod(typeof(IProjectile), nameof(IProjectile.Setup),
            [typeof(Character), typeof(Vector3), typeof(float), typeof(HitData), typeof(ItemDrop.ItemData), typeof(ItemDrop.ItemData)]);
        var call = code.Single(instruction => instruction.Calls(setup));
        var attack = new CodeInstruction(OpCodes.Ldarg_0);
        // Branch labels and exception-block markers move to the new ldarg_0, so jumps that
        // targeted the call now also push the extra argument.
        call.MoveLabelsTo(attack);
        CodeInstructionExtensions.MoveBlocksTo(call, attack);
        code.Insert(code.IndexOf(call), attack);
        // The call must be a plain call, because the replacement is static rather than an
        // interface method.
        call.opcode = OpCodes.Call;
        call.operand = AccessTools.DeclaredMethod(typeof(FireballSpell), nameof(SetupSupportedShot));
        return code;
    }

    /// <summary>
    /// In PoV's SwingFactor, finds the WeaponAffixes.SpeedBonus call and requires the next two
    /// instructions to be adds. LinkedSpeed(player, item) is then added just after them, so support
    /// cast speed joins the same additive total; a CastSpeed of 0.2 adds 0.2 to that sum.
    /// </summary>
    private static IEnumerable<CodeInstruction> AddCastSpeed(IEnumerable<CodeInstruction> instructions)
    {
        var code = instructions.ToList();
        var speedIndex = code.FindIndex(instruction => instruction.operand is MethodInfo { Name: "SpeedBonus", DeclaringType.Name: "WeaponAffixes" });
        if (speedIndex < 0 || code.Skip(speedIndex + 1).Take(2).Count(instruction => instruction.opcode == OpCodes.Add) != 2)
            throw new InvalidOperationException("Unexpected PoV additive speed calculation.");
        code.InsertRange(speedIndex + 3, [
            new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_2),
            new CodeInstruction(OpCodes.Call, AccessTools.DeclaredMethod(typeof(FireballSpell), nameof(LinkedSpeed))),
            new CodeInstruction(OpCodes.Add)
        ]);
        return code;
    }

    /// <summary>
    /// A registered preview item takes priority. Otherwise the value is only nonzero while the
    /// player is in an attack that is a recorded cast made with this same item object; anything
    /// else adds 0.
    /// </summary>
    private static float LinkedSpeed(Player player, ItemDrop.ItemData weapon)
    {
        if (weapon == null || player == null) return 0;
        if (PreviewWeapons.TryGetValue(weapon, out var preview)) return preview.Supports.CastSpeed;
        var attack = CurrentAttack(player);
        return attack != null && player.InAttack() && Casts.TryGetValue(attack, out var cast)
            && ReferenceEquals(cast.Weapon, weapon) ? cast.Supports.CastSpeed : 0;
    }

    private static void BeginBurst(Attack __instance)
    {
        SpearLanceAttack.BeginBurst(__instance);
        // Restarts shot numbering for each burst, so SetupSupportedShot's spread pattern begins
        // again with a straight shot.
        if (Casts.TryGetValue(__instance, out var cast)) cast.Shots = 0;
    }

    /// <summary>
    /// __2 is the Attack argument of AdditionalFlat. A live cast is checked first, then a preview,
    /// and every other attack, null included, gets SpearLanceAttack's extra projectiles added to
    /// the result.
    /// </summary>
    private static void AddSupportShots(Attack __2, ref float __result)
    {
        if (__2 != null && Casts.TryGetValue(__2, out var cast)) __result += cast.Supports.ExtraProjectiles;
        else if (__2 != null && PreviewProjectiles.TryGetValue(__2, out var preview)) __result += preview.Supports.ExtraProjectiles;
        else __result += SpearLanceAttack.Supports(__2).ExtraProjectiles;
    }

    /// <summary>
    /// Replaces each IProjectile.Setup call in a burst. Extra-projectile casts get their damage
    /// scaled and, for the first SpreadProjectiles shots after the first, a 4-degree yaw that
    /// alternates sides. The spear and Frost Blade hooks run on every shot before and after the
    /// real Setup.
    /// </summary>
    private static void SetupSupportedShot(IProjectile projectile, Character owner, Vector3 velocity,
        float noise, HitData hit, ItemDrop.ItemData weapon, ItemDrop.ItemData ammo, Attack attack)
    {
        if (MultipleProjectilesReady && Casts.TryGetValue(attack, out var context) && context.Supports.ExtraProjectiles > 0)
        {
            hit.m_damage.Modify(context.Supports.ProjectileDamageFactor);
            var shot = context.Shots++;
            // With SpreadProjectiles 2: shot 0 flies straight, shot 1 turns -4 degrees, shot 2
            // turns +4 degrees and shot 3 flies straight.
            if (shot > 0 && shot <= context.Supports.SpreadProjectiles)
                velocity = Quaternion.AngleAxis(shot % 2 == 1 ? -4 : 4, Vector3.up) * velocity;
        }
        // Runs after the cast's own spread, so spear changes to velocity and damage are applied on
        // top of it.
        SpearLanceAttack.ModifyShot(attack, hit, ref velocity, projectile);
        projectile.Setup(owner, velocity, noise, hit, weapon, ammo);
        FrostBladeProjectile.AfterSetup(attack, projectile);
    }

    /// <summary>
    /// Used for the burst damage. Attacks that are not live casts keep the weapon's damage
    /// unchanged.
    /// </summary>
    private static HitData.DamageTypes ResolveProjectileBaseDamage(
        HitData.DamageTypes weaponDamage, Attack attack)
        => Casts.TryGetValue(attack, out var context)
            ? ExtraGems.PipelineBase(context.Skill, context.Level, context.Supports)
            : weaponDamage;

    /// <summary>
    /// Used for element detection, with the same pass-through for attacks that are not live casts.
    /// </summary>
    private static HitData.DamageTypes ResolveBaseDamage(HitData.DamageTypes weaponDamage, Attack attack)
        => Casts.TryGetValue(attack, out var context)
            ? ExtraGems.BaseDamage(context.Skill, context.Level, context.Supports)
            : weaponDamage;

    /// <summary>
    /// Live casts report their own supports; any other attack, null included, gets
    /// SpearLanceAttack's supports.
    /// </summary>
    internal static ResolvedSupports ProjectileSupports(Attack attack)
        => attack != null && Casts.TryGetValue(attack, out var context)
            ? context.Supports : SpearLanceAttack.Supports(attack);

    /// <summary>
    /// Postfix on Attack.Start, only for successful starts of live casts. It logs an info line when
    /// PoV classes the attack as a projectile spell and a warning otherwise.
    /// </summary>
    private static void LogNativeProfile(Attack __instance, bool __result)
    {
        if (!__result || !Casts.TryGetValue(__instance, out var cast)) return;
        var prefab = cast.Weapon.m_dropPrefab.name;
        // The name is recorded before inspection, so a prefab whose inspection throws is not tried
        // again.
        if (!LoggedProfiles.Add(prefab)) return;
        try
        {
            var profile = weaponProfile.Invoke(null, [__instance]);
            var kind = profileKind.GetValue(profile);
            var groups = profileGroups.GetValue(profile);
            var combat = profileCombat.GetValue(profile);
            var projectile = (bool)isProjectileAttack.Invoke(null, [__instance]);
            var message = $"VWG Fireball PoV profile for {prefab}: kind={kind}, groups={groups}, combat={combat}, projectile={projectile}.";
            if (combat.ToString() == "Spell" && projectile) log.LogInfo(message);
            else log.LogWarning(message);
        }
        catch (Exception exception)
        {
            log.LogWarning($"Could not inspect the native Fireball profile for {prefab}. " + exception.GetBaseException().Message);
        }
    }

    /// <summary>
    /// Runs on every ZNetScene.Awake, and once at startup if a scene already exists, for each gem
    /// definition that has a spell.
    /// </summary>
    internal static void RegisterProjectile(ZNetScene scene, Dictionary<int, GameObject> registry)
    {
        foreach (var definition in SocketGemKinds.Definitions)
            if (definition.Spell != null) RegisterProjectile(scene, registry, definition.Spell);
    }

    /// <summary>
    /// Builds one projectile prefab and adds it to the scene's named-prefab table under the stable
    /// hash of PrefabId. Errors are caught and logged, so one failing spell does not stop the
    /// others.
    /// </summary>
    private static void RegisterProjectile(ZNetScene scene, Dictionary<int, GameObject> registry,
        ProjectileSpellProfile profile)
    {
        var prefabName = profile.PrefabId;
        Projectiles.TryGetValue(prefabName, out var existing);
        if (scene == null) return;
        try
        {
            var hash = StringExtensionMethods.GetStableHashCode(prefabName);
            if (registry.TryGetValue(hash, out var registered))
            {
                // A hash that is present but not this module's own object belongs to another
                // prefab, so this spell refuses to overwrite it.
                if (!ReferenceEquals(registered, existing) || registered == null)
                    throw new InvalidOperationException("Projectile prefab hash collision for " + prefabName + ".");
                return; // Already registered for this active ZNetScene instance.
            }

            // The inactive template parent keeps the stored prefab's components from running
            // inside the scene.
            var template = new GameObject(prefabName + " template");
            template.SetActive(false);
            template.transform.SetParent(scene.transform, false);
            var projectile = new GameObject(prefabName);
            projectile.transform.SetParent(template.transform, false);
            // Copies are not saved with the world.
            projectile.AddComponent<ZNetView>().m_persistent = false;
            var component = projectile.AddComponent<Projectile>();
            component.m_gravity = 0;
            component.m_drag = 0;
            component.m_aoe = 0;
            component.m_hitMidFlight = false;
            // No gravity, drag or area damage, a thin 0.08 hit ray, a 3-second lifetime, and no
            // sticking after a hit.
            component.m_rayRadius = 0.08f;
            component.m_ttl = 3;
            component.m_stayAfterHitDynamic = false;
            component.m_stayAfterHitStatic = false;
            // ZNet instantiates replicated projectiles on both peers. Keep the
            // native transform-only synchronizer; the authoritative local shot
            // fails to create a child projectile while its parent view awakes.
            projectile.AddComponent<ZSyncTransform>();
            // The sphere fallback is only used when no donor visual could be copied, and it throws
            // if no material exists, which aborts this registration.
            if (!TryCopySpellVisual(scene, projectile.transform, profile))
                AddFallbackVisual(scene, projectile.transform, profile);
            if (profile.ImpactScale > 0)
            {
                // A failed impact copy only costs the impact effect; registration continues.
                try { AddImpactVisual(scene, template.transform, component, profile); }
                catch (Exception exception)
                {
                    log.LogWarning($"VWG {prefabName} impact omitted. " + exception.GetBaseException().Message);
                }
            }
            if (profile.CastClipPrefix != null || profile.ImpactClipPrefix != null)
                FrostboltAudio.Register(scene, registry, template.transform, component, profile);
            // Added last, so the scene only sees a fully built prefab; the Projectiles entry then
            // marks it as this module's own.
            registry.Add(hash, projectile);
            Projectiles[prefabName] = projectile;
            log.LogInfo("VWG registered " + prefabName + " with native projectile collision.");
        }
        catch (Exception exception) { log.LogWarning($"VWG {prefabName} projectile unavailable. " + exception.GetBaseException().Message); }
    }

    /// <summary>
    /// Picks the donor projectile in priority order: the explicit prefab, then the projectile of
    /// the visual staff's attack, then that of the fallback staff. A null name is skipped.
    /// </summary>
    internal static GameObject VisualProjectile(ZNetScene scene, ProjectileSpellProfile profile)
    {
        GameObject FromStaff(string name) => name == null ? null : scene.GetPrefab(name)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        return (profile.ExplicitProjectile == null ? null : scene.GetPrefab(profile.ExplicitProjectile))
            ?? FromStaff(profile.VisualStaff) ?? FromStaff(profile.FallbackStaff);
    }

    private static bool TryCopySpellVisual(ZNetScene scene, Transform parent, ProjectileSpellProfile profile)
    {
        var source = VisualProjectile(scene, profile);
        if (source == null)
            return false;

        // Kept inactive while stripping, and placed at the parent's origin with no local rotation.
        var visual = UnityEngine.Object.Instantiate(source, parent, false);
        visual.SetActive(false);
        visual.name = profile.PrefabId + " visuals";
        visual.transform.localPosition = Vector3.zero;
        visual.transform.localRotation = Quaternion.identity;
        // StripVisual destroys the copy itself when it fails.
        if (!StripVisual(visual)) return false;

        var renderers = visual.GetComponentsInChildren<Renderer>(true);
        // A copy with no enabled renderer would be invisible, so it is discarded in favour of the
        // fallback.
        if (!renderers.Any(renderer => renderer.enabled))
        {
            UnityEngine.Object.DestroyImmediate(visual);
            return false;
        }

        visual.SetActive(true);
        log.LogInfo($"VWG {visual.name} copied from {source.name}: " +
            $"{string.Join(", ", renderers.Select(renderer => $"{renderer.name} ({renderer.GetType().Name})"))}");
        return true;
    }

    /// <summary>
    /// Reduces a copied object to visual components only, then stops its particles and trails from
    /// colliding, destroying their objects or spawning outside the copy. Returns false, with the
    /// object already destroyed, when some behaviour component could not be removed.
    /// </summary>
    internal static bool StripVisual(GameObject visual)
    {
            // Remove every behavior component, preserving transforms, renderers, meshes and particles.
            foreach (var component in visual.GetComponentsInChildren<Component>(true).Reverse())
                if (component != null && !IsVisualComponent(component))
                    UnityEngine.Object.DestroyImmediate(component);
            // Some components cannot be destroyed while others depend on them, so the result is
            // checked instead of assumed.
            if (visual.GetComponentsInChildren<Component>(true).Any(component => component != null && !IsVisualComponent(component)))
            {
                UnityEngine.Object.DestroyImmediate(visual);
                return false;
            }

            foreach (var particle in visual.GetComponentsInChildren<ParticleSystem>(true))
            {
                var collision = particle.collision;
                collision.enabled = false;
                var trigger = particle.trigger;
                trigger.enabled = false;
                var main = particle.main;
                // None keeps a finished particle system from disabling or destroying its object.
                main.stopAction = ParticleSystemStopAction.None;
                var subEmitters = particle.subEmitters;
                // Walks backwards so removing a sub-emitter does not shift the indices still to be
                // visited.
                for (var i = subEmitters.subEmittersCount - 1; i >= 0; i--)
                {
                    var emitter = subEmitters.GetSubEmitterSystem(i);
                    if (emitter == null || !emitter.transform.IsChildOf(visual.transform))
                        subEmitters.RemoveSubEmitter(i);
                }
            }
            // Keeps a trail from destroying its object once it stops moving.
            foreach (var trail in visual.GetComponentsInChildren<TrailRenderer>(true)) trail.autodestruct = false;
        return true;
    }

    /// <summary>
    /// Gives the projectile a single hit effect built from the donor projectile's first enabled hit
    /// effect that has particles, or from the profile's named fallback. Any existing hit effects
    /// are replaced. If there is no source or stripping fails, the projectile's hit effects are
    /// left as they were.
    /// </summary>
    internal static void AddImpactVisual(ZNetScene scene, Transform shelf, Projectile projectile,
        ProjectileSpellProfile profile)
    {
        var visualComponent = VisualProjectile(scene, profile)?.GetComponent<Projectile>();
        var impactSource = visualComponent?.m_hitEffects.m_effectPrefabs?
            .FirstOrDefault(entry => entry.m_enabled && entry.m_prefab != null
                && entry.m_prefab.GetComponentInChildren<ParticleSystem>(true) != null)?.m_prefab
            ?? (profile.ImpactVisualFallback == null ? null : scene.GetPrefab(profile.ImpactVisualFallback));
        if (impactSource == null) return;

        // Parented to the template's inactive shelf, so the copy is stored as a dormant prefab.
        var impact = UnityEngine.Object.Instantiate(impactSource, shelf, false);
        impact.SetActive(false);
        impact.name = profile.PrefabId + " impact visuals";
        if (!StripVisual(impact)) return;
        impact.transform.localScale = Vector3.one * profile.ImpactScale;
        impact.AddComponent<SpellImpactLifetime>();
        impact.SetActive(true);
        projectile.m_hitEffects = new EffectList
        {
            m_effectPrefabs = [new EffectList.EffectData { m_prefab = impact, m_enabled = true, m_variant = -1 }]
        };
        log.LogInfo($"VWG {profile.PrefabId} impact visuals copied from {impactSource.name}.");
    }

    /// <summary>
    /// Renderer also covers trail and particle renderers.
    /// </summary>
    private static bool IsVisualComponent(Component component)
        => component is Transform or Renderer or MeshFilter or ParticleSystem or Light;

    private static void AddFallbackVisual(ZNetScene scene, Transform parent, ProjectileSpellProfile profile)
    {
        // A cached material that Unity has destroyed compares equal to null and is looked up
        // again.
        if (!FallbackMaterials.TryGetValue(profile.PrefabId, out var material) || material == null)
        {
            material = NeutralMagicProjectile.FindVisualMaterial(scene, log, profile.FallbackColor, profile.PrefabId);
            if (material == null) throw new InvalidOperationException($"No supported material found for {profile.PrefabId}.");
            FallbackMaterials[profile.PrefabId] = material;
        }
        log.LogWarning($"VWG {profile.PrefabId} donor visuals unavailable. Using the sphere fallback.");
        var mesh = GameObject.CreatePrimitive(PrimitiveType.Sphere);
        mesh.transform.SetParent(parent, false);
        mesh.transform.localScale = Vector3.one * 0.34f;
        var collider = mesh.GetComponent<Collider>();
        // Destroy is deferred to the end of the frame, so the collider is disabled first and
        // cannot collide in the meantime.
        collider.enabled = false; UnityEngine.Object.Destroy(collider);
        var renderer = mesh.GetComponent<MeshRenderer>();
        renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
    }

    /// <summary>
    /// A start also requires that no request is pending, that the skill's projectile is the one the
    /// current scene holds, and that the spark attack exists.
    /// </summary>
    internal static bool CanStart(string skill)
        => ready && StaffBasicAttack.AttackSelectionReady && request == null
            && RegisteredProjectile(SocketGemKinds.Find(skill)?.Spell) != null && SparkAttack() != null;

    /// <summary>
    /// Returns null unless the spark staff's attack has an animation and a positive launch speed,
    /// because casts copy both.
    /// </summary>
    internal static Attack SparkAttack()
    {
        var prefab = ObjectDB.instance?.GetItemPrefab("PT_StaffSpark");
        var spark = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        return spark != null && !string.IsNullOrEmpty(spark.m_attackAnimation)
            && spark.m_projectileVel > 0 ? spark : null;
    }

    /// <summary>
    /// request is visible to AllowRequestedStart and GetRequestedAttack only for the length of the
    /// StartAttack call. AttackCreated shows whether GetRequestedAttack actually built the cast,
    /// and only then is acceptance logged. The finally block clears request even when starting
    /// throws.
    /// </summary>
    internal static void TryStart(Player player, ItemDrop.ItemData weapon, int level, string skill)
    {
        if (!CanStart(skill)) return;
        var spark = SparkAttack();
        var rank = SocketGemKinds.ActiveRank(skill, level);
        var supports = ResolvedSupports.Resolve(weapon, skill);
        request = new Cast { Player = player, Weapon = weapon, Level = level, Skill = skill, Supports = supports, Spark = spark };
        try
        {
            if (player.StartAttack(null, false) && request.AttackCreated)
            {
                var payload = ExtraGems.BaseDamage(skill, level, supports);
                log.LogInfo($"VWG {skill} level {level} cast accepted. Base Cold {payload.m_frost:0.##}, Fire {payload.m_fire:0.##}, Lightning {payload.m_lightning:0.##}, Eitr {rank.Cost}. Extra projectiles {supports.ExtraProjectiles}, chains {supports.Chains}.");
            }
        }
        catch (Exception exception) { log.LogWarning("VWG Fireball could not start. " + exception.GetBaseException().Message); }
        finally { request = null; }
    }

    internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon)
    {
        // Only the requesting player with the same item object gets the spell; any other caller
        // gets null.
        if (request == null || request.Player != caster || !ReferenceEquals(request.Weapon, weapon)) return null;
        var spell = CreateAttack(request.Spark, request.Level, request.Skill);
        // Recording the attack here is what makes every damage, shot, speed and stamina hook treat
        // it as a live cast.
        Casts.Add(spell, request);
        if (FrostBladesConversion.Ready) FrostBladesConversion.Track(spell,
            new FrostBladesConversion.Context { Supports = request.Supports, SupportsOnly = true });
        SpellCombatDiagnostics.Track(spell, request.Skill, request.Level, request.Supports);
        FrostboltAudio.ConfigureCast(spell, weapon, SocketGemKinds.Find(request.Skill).Spell);
        request.AttackCreated = true;
        return spell;
    }

    /// <summary>
    /// Unlike SparkAttack, this only needs the spark attack to exist. The preview is stored in
    /// PreviewProjectiles, so it only affects the extra-shot count.
    /// </summary>
    internal static Attack CreatePreviewAttack(int level, string skill, ResolvedSupports supports)
    {
        var prefab = ObjectDB.instance?.GetItemPrefab("PT_StaffSpark");
        var spark = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack : null;
        if (spark == null || RegisteredProjectile(SocketGemKinds.Find(skill)?.Spell) == null) return null;
        var spell = CreateAttack(spark, level, skill);
        PreviewProjectiles.Add(spell, new PreviewEffects { Supports = supports });
        return spell;
    }

    /// <summary>
    /// Returns null when the scene's current prefab under that id is not this module's object, such
    /// as one left over from an earlier scene.
    /// </summary>
    private static GameObject RegisteredProjectile(ProjectileSpellProfile profile)
        => profile != null && Projectiles.TryGetValue(profile.PrefabId, out var projectile)
            && ZNetScene.instance?.GetPrefab(profile.PrefabId) == projectile ? projectile : null;

    /// <summary>
    /// Copies the spark's animation and aim setup but fires one straight projectile in one burst.
    /// Extra shots come from AddSupportShots, and the equal minimum and maximum speeds remove any
    /// random launch speed. The cost is the rank's eitr with no stamina, and the damage multiplier
    /// is 1.
    /// </summary>
    private static Attack CreateAttack(Attack spark, int level, string skill)
        => new()
        {
            m_attackType = Attack.AttackType.Projectile,
            m_attackAnimation = spark.m_attackAnimation,
            m_attackChainLevels = spark.m_attackChainLevels,
            m_attackRandomAnimations = spark.m_attackRandomAnimations,
            m_attackOriginJoint = spark.m_attackOriginJoint,
            m_attackHeight = spark.m_attackHeight,
            m_attackOffset = spark.m_attackOffset,
            m_attackRange = spark.m_attackRange,
            m_attackProjectile = RegisteredProjectile(SocketGemKinds.Find(skill).Spell),
            // Use PoV's ordinary staff launch speed for every projectile support.
            m_projectileVel = spark.m_projectileVel,
            m_projectileVelMin = spark.m_projectileVel,
            m_projectileAccuracy = 0,
            m_projectileAccuracyMin = 0,
            m_projectiles = 1,
            m_projectileBursts = 1,
            m_attackEitr = SocketGemKinds.ActiveRank(skill, level).Cost,
            m_attackStamina = 0,
            m_perBurstResourceUsage = false,
            m_damageMultiplier = 1
        };

    internal static bool IsCast(Attack attack) => Casts.TryGetValue(attack, out _);

    private static void KeepFireballStaminaFree(Attack __instance, ref float __result)
    {
        if (IsCast(__instance)) __result = 0;
    }
    /// <summary>
    /// Prefix on Attack.Start. While a request is pending for this player, any start of an attack
    /// that is not a recorded cast returns false and skips the original. Everything else runs
    /// normally.
    /// </summary>
    private static bool AllowRequestedStart(Attack __instance, Humanoid __0, ref bool __result)
    {
        if (request == null || request.Player != __0 || IsCast(__instance)) return true;
        __result = false;
        return false;
    }
}

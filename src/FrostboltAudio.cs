/*
 * Replaces a projectile spell's staff casting audio and adds an impact sound, using one-shot audio
 * emitters cloned from existing game effects. Initialize patches Attack.Update and
 * Attack.ProjectileAttackTriggered so that their reads of the weapon's shared start and trigger
 * effect lists pass through StartList and TriggerList. For attacks recorded in Casts, those hooks
 * swap in silenced copies of the lists. Register runs per spell profile: it builds the cast and
 * impact prefabs and stores the cast sound by prefab id. ConfigureCast then applies that sound to
 * one Attack, so cast replacement needs Initialize to succeed, then Register, then ConfigureCast.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class FrostboltAudio
{
    /// <summary>
    /// Per-attack silenced copies of the weapon's shared start and trigger lists, which the hooks
    /// return in place of the originals.
    /// </summary>
    private sealed class CastEffects
    {
        internal EffectList Start;
        internal EffectList Release;
    }

    /// <summary>
    /// Keyed weakly by Attack, so an entry lasts only as long as its attack object does;
    /// ConfigureCast fills it and StartList and TriggerList read it.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, CastEffects> Casts = new();
    /// <summary>
    /// Maps an original shared list to its silenced copy; a null value marks a list that can't be
    /// silenced because a sound prefab also carries other components.
    /// </summary>
    private static readonly Dictionary<EffectList, EffectList> SilentLists = new();
    /// <summary>
    /// Staff prefab names already warned about, so each mixed-effect staff is reported once until
    /// the next Register clears the set.
    /// </summary>
    private static readonly HashSet<string> WarnedPrefabs = new(StringComparer.Ordinal);
    /// <summary>
    /// Cast sound per projectile prefab id; ConfigureCast does nothing for profiles missing here.
    /// </summary>
    private static readonly Dictionary<string, EffectList> CastSounds = new();
    private static ManualLogSource log;
    private static bool castHooksReady;

    /// <summary>
    /// The logger is replaced on every call but patching happens once; a failed attempt leaves
    /// castHooksReady false, so a later call retries.
    /// </summary>
    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        if (castHooksReady)
            return;
        var harmony = new Harmony("com.valheimweapongems.prototype.frostbolt-audio");
        try
        {
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "Update"),
                transpiler: new HarmonyMethod(typeof(FrostboltAudio), nameof(ReplaceStartList)));
            harmony.Patch(AccessTools.DeclaredMethod(typeof(Attack), "ProjectileAttackTriggered"),
                transpiler: new HarmonyMethod(typeof(FrostboltAudio), nameof(ReplaceTriggerList)));
            castHooksReady = true;
        }
        catch (Exception error)
        {
            // Either transpiler throws when the game method doesn't have the expected shape;
            // removing this instance's patches avoids leaving only one of the two hooks active.
            harmony.UnpatchSelf();
            log.LogWarning($"VWG Frostbolt keeps native staff casting audio. {error.GetBaseException().Message}");
        }
    }

    internal static void Register(ZNetScene scene, Dictionary<int, GameObject> registry, Transform shelf,
        Projectile projectile, ProjectileSpellProfile profile)
    {
        // Dropping the old entry first means a failed rebuild leaves the profile with native
        // casting audio instead of an outdated sound.
        CastSounds.Remove(profile.PrefabId);
        // Example: prefab id "FrostboltProjectile" gives root "Frostbolt", so the new prefabs are
        // named "FrostboltCastSound" and "FrostboltImpactSound".
        var root = profile.PrefabId.Replace("Projectile", "");
        var castId = root + "CastSound";
        var impactId = root + "ImpactSound";
        // Both caches are emptied on each registration, so ConfigureCast re-examines effect lists
        // and can warn again afterwards.
        SilentLists.Clear();
        WarnedPrefabs.Clear();
        var staff = scene.GetPrefab(profile.VisualStaff)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
        var attack = staff?.m_attack;
        var visual = FireballSpell.VisualProjectile(scene, profile)?.GetComponent<Projectile>();

        // Without installed hooks no cast sound is stored, so ConfigureCast later leaves attacks
        // untouched.
        if (castHooksReady && profile.CastClipPrefix != null)
        {
            try
            {
                // Searches staff trigger, attack trigger, staff start, then attack start effects;
                // the named fallback prefab is searched only if none of these match.
                var source = FindEmitter(profile.CastClipPrefix,
                        staff?.m_triggerEffect, attack?.m_triggerEffect, staff?.m_startEffect, attack?.m_startEffect)
                    ?? (profile.CastEffectFallback == null
                        ? null
                        : EmitterIn(scene.GetPrefab(profile.CastEffectFallback), profile.CastClipPrefix));
                var effect = MakeSound(registry, shelf, castId, source);
                if (effect != null)
                    CastSounds[profile.PrefabId] = effect;
            }
            catch (Exception error)
            {
                log.LogWarning($"VWG {profile.PrefabId} cast sound unavailable. {error.GetBaseException().Message}");
            }
        }

        if (profile.ImpactClipPrefix == null)
            return;
        try
        {
            // The impact emitter comes from the visual projectile's hit effects, otherwise from
            // the fallback prefab.
            var source = FindEmitter(profile.ImpactClipPrefix, visual?.m_hitEffects)
                ?? (profile.ImpactEffectFallback == null
                    ? null
                    : EmitterIn(scene.GetPrefab(profile.ImpactEffectFallback), profile.ImpactClipPrefix));
            var effect = MakeSound(registry, shelf, impactId, source);
            if (effect != null)
            {
                // A new list is assigned rather than the old array being modified; existing hit
                // effects stay ahead of the added sound.
                var previous = projectile.m_hitEffects?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>();
                projectile.m_hitEffects = new EffectList
                {
                    m_effectPrefabs = previous.Concat(effect.m_effectPrefabs).ToArray()
                };
            }
        }
        catch (Exception error)
        {
            log.LogWarning($"VWG {profile.PrefabId} impact sound unavailable. {error.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Flattens the lists in argument order, tolerating null lists and arrays, skips disabled
    /// entries, and returns the first emitter EmitterIn accepts, or null.
    /// </summary>
    private static AudioSource FindEmitter(string clipPrefix, params EffectList[] lists)
    {
        return lists
            .SelectMany(list => list?.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
            .Where(entry => entry.m_enabled)
            .Select(entry => EmitterIn(entry.m_prefab, clipPrefix))
            .FirstOrDefault(source => source != null);
    }

    /// <summary>
    /// Looks through the prefab and all children, inactive ones included. A source qualifies only
    /// if it is enabled and not looping. When an enabled play-on-awake ZSFX with clips sits beside
    /// it, every one of those clips must match the prefix; otherwise the source must play on awake
    /// and its own clip must match. Matching is case-insensitive and fails on null clips.
    /// </summary>
    private static AudioSource EmitterIn(GameObject prefab, string clipPrefix)
    {
        return prefab == null ? null : prefab.GetComponentsInChildren<AudioSource>(true).FirstOrDefault(source =>
        {
            if (!source.enabled || source.loop)
                return false;
            var randomizer = source.GetComponent<ZSFX>();
            if (randomizer != null && randomizer.enabled && randomizer.m_playOnAwake &&
                randomizer.m_audioClips is { Length: > 0 })
            {
                return randomizer.m_audioClips.All(IsGameSound);
            }
            return source.playOnAwake && IsGameSound(source.clip);

            bool IsGameSound(AudioClip clip) => clip != null && clip.name.StartsWith(clipPrefix, StringComparison.OrdinalIgnoreCase);
        });
    }

    /// <summary>
    /// Clones the emitter's GameObject into a sound-only network prefab under shelf, registers it
    /// by the stable hash of id, and wraps it in a one-entry EffectList; it returns null only when
    /// no source was found.
    /// </summary>
    private static EffectList MakeSound(Dictionary<int, GameObject> registry, Transform shelf, string id, AudioSource source)
    {
        if (source == null)
        {
            log.LogWarning($"VWG {id}: no matching native one-shot emitter found.");
            return null;
        }
        var hash = id.GetStableHashCode();
        // A collision throws before anything is cloned; Register catches and logs it.
        if (registry.ContainsKey(hash))
            throw new InvalidOperationException($"Prefab collision for {id}.");
        var prefab = UnityEngine.Object.Instantiate(source.gameObject, shelf);
        try
        {
            // The clone stays inactive while it is edited and is reactivated only once its
            // components are final.
            prefab.SetActive(false);
            prefab.name = id;
            prefab.transform.localPosition = Vector3.zero;
            prefab.transform.localRotation = Quaternion.identity;
            prefab.transform.localScale = Vector3.one;
            // Children are destroyed from last to first, so the remaining indices stay valid.
            for (var child = prefab.transform.childCount - 1; child >= 0; child--)
                UnityEngine.Object.DestroyImmediate(prefab.transform.GetChild(child).gameObject);
            var sources = prefab.GetComponents<AudioSource>();
            // Cloned components keep their order, so the emitter's index among the source object's
            // AudioSources picks the matching copy.
            var emitter = sources[Array.IndexOf(source.GetComponents<AudioSource>(), source)];
            var randomizer = prefab.GetComponent<ZSFX>();
            // Everything else is destroyed, other AudioSources included, in reverse order so that
            // later components go before the ones they might require.
            foreach (var component in prefab.GetComponents<Component>().Reverse())
            {
                if (component != null && component != prefab.transform && component != emitter && component != randomizer)
                    UnityEngine.Object.DestroyImmediate(component);
            }
            // With a usable randomizer, the copy's own play-on-awake is switched off and the
            // randomizer keeps its setting; without one, the randomizer is removed and the
            // source's own clip remains.
            if (randomizer != null && randomizer.enabled && randomizer.m_playOnAwake &&
                randomizer.m_audioClips is { Length: > 0 } && randomizer.m_audioClips.Any(clip => clip != null))
            {
                emitter.playOnAwake = false;
            }
            else if (randomizer != null)
            {
                UnityEngine.Object.DestroyImmediate(randomizer);
            }
            // Any component that survived destruction means the clone isn't sound-only, so it is
            // rejected.
            if (prefab.GetComponents<Component>().Any(component =>
                    component != prefab.transform && component != emitter && component != randomizer))
            {
                throw new InvalidOperationException("Could not isolate the native emitter.");
            }
            // Fully 3D, and forced not to loop, so the four-second TimedDestruction below ends it.
            emitter.spatialBlend = 1f;
            emitter.loop = false;
            var netView = prefab.AddComponent<ZNetView>();
            netView.m_persistent = false;
            var lifetime = prefab.AddComponent<TimedDestruction>();
            lifetime.m_triggerOnAwake = true;
            lifetime.m_timeout = 4f;
            prefab.SetActive(true);
            var clips = randomizer != null && randomizer.m_audioClips != null
                ? string.Join(", ", randomizer.m_audioClips.Where(clip => clip != null).Select(clip => clip.name))
                : emitter.clip?.name;
            log.LogInfo($"VWG {id}: {source.transform.root.name}/{source.gameObject.name}, clips [{clips}].");
            // The prefab is registered only after every edit succeeds; on failure the catch
            // destroys the half-built clone and rethrows, leaving the registry untouched.
            registry.Add(hash, prefab);
            return new EffectList
            {
                m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 } }
            };
        }
        catch
        {
            UnityEngine.Object.Destroy(prefab);
            throw;
        }
    }

    internal static void ConfigureCast(Attack attack, ItemDrop.ItemData weapon, ProjectileSpellProfile profile)
    {
        if (!CastSounds.TryGetValue(profile.PrefabId, out var sound))
            return;
        try
        {
            var shared = weapon.m_shared;
            // Both shared lists must be silenceable, otherwise the staff keeps all of its native
            // audio.
            var start = WithoutSound(shared.m_startEffect);
            var release = WithoutSound(shared.m_triggerEffect);
            if (start == null || release == null)
            {
                if (WarnedPrefabs.Add(weapon.m_dropPrefab.name))
                    log.LogWarning($"VWG {profile.PrefabId} kept staff casting audio for {weapon.m_dropPrefab.name} because an effect mixes sound with other components.");
                return;
            }
            // ConditionalWeakTable.Add throws if this attack is already present; the catch logs
            // that and the earlier entry stays.
            Casts.Add(attack, new CastEffects { Start = start, Release = release });
            // The new sound goes on the attack's own trigger list, while the hooks hide the sounds
            // in the staff's shared lists.
            attack.m_triggerEffect = sound;
        }
        catch (Exception error)
        {
            log.LogWarning($"VWG {profile.PrefabId} kept native staff casting audio. {error.GetBaseException().Message}");
        }
    }

    /// <summary>
    /// Example: a list holding a flash prefab without audio and a prefab with AudioSource, ZSFX and
    /// ZNetView becomes a list with only the flash. If that sound prefab also had a particle
    /// system, the result is null.
    /// </summary>
    private static EffectList WithoutSound(EffectList original)
    {
        // A null list yields a fresh empty list, which isn't cached.
        if (original == null)
            return new EffectList();
        if (SilentLists.TryGetValue(original, out var cached))
            return cached;
        var effects = new List<EffectList.EffectData>();
        foreach (var entry in original.m_effectPrefabs ?? Array.Empty<EffectList.EffectData>())
        {
            // Disabled entries, null prefabs and prefabs with no AudioSource anywhere are kept
            // unchanged; the rest are dropped as sound-only.
            if (!entry.m_enabled || entry.m_prefab == null || entry.m_prefab.GetComponentInChildren<AudioSource>(true) == null)
            {
                effects.Add(entry);
                continue;
            }
            var hasOtherComponent = entry.m_prefab.GetComponentsInChildren<Component>(true).Any(component =>
                component != null && component is not Transform and not AudioSource and not ZSFX
                    and not ZNetView and not TimedDestruction and not ZSyncTransform);
            if (hasOtherComponent)
            {
                SilentLists.Add(original, null);
                return null;
            }
        }
        var replacement = new EffectList { m_effectPrefabs = effects.ToArray() };
        SilentLists.Add(original, replacement);
        return replacement;
    }

    /// <summary>
    /// The patched code calls this with the shared list it just loaded and the running Attack;
    /// attacks without an entry get the original list.
    /// </summary>
    private static EffectList StartList(EffectList original, Attack attack) =>
        Casts.TryGetValue(attack, out var effects) ? effects.Start : original;

    private static EffectList TriggerList(EffectList original, Attack attack) =>
        Casts.TryGetValue(attack, out var effects) ? effects.Release : original;

    private static IEnumerable<CodeInstruction> ReplaceStartList(IEnumerable<CodeInstruction> instructions) =>
        ReplaceSharedList(instructions, "m_startEffect", nameof(StartList));

    private static IEnumerable<CodeInstruction> ReplaceTriggerList(IEnumerable<CodeInstruction> instructions) =>
        ReplaceSharedList(instructions, "m_triggerEffect", nameof(TriggerList));

    private static IEnumerable<CodeInstruction> ReplaceSharedList(IEnumerable<CodeInstruction> instructions,
        string fieldName, string hookName)
    {
        var list = instructions.ToList();
        var field = AccessTools.DeclaredField(typeof(ItemDrop.ItemData.SharedData), fieldName);
        var hook = AccessTools.DeclaredMethod(typeof(FrostboltAudio), hookName);
        var loadIndex = list.FindIndex(instruction => instruction.LoadsField(field));
        // Exactly one load is required; otherwise this throws, and Initialize unpatches.
        if (loadIndex < 0 || list.Count(instruction => instruction.LoadsField(field)) != 1)
            throw new InvalidOperationException($"Unexpected Valheim attack effect load for {fieldName}.");
        // The stack goes from [list] to [list, Attack] to the hook's result, matching the hook's
        // (EffectList, Attack) parameters; argument 0 is the Attack instance.
        list.Insert(loadIndex + 1, new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));
        list.Insert(loadIndex + 2, new CodeInstruction(System.Reflection.Emit.OpCodes.Call, hook));
        return list;
    }
}

/*
 * Suppresses skill-gem rewards from another mod's loot by Harmony-patching four of its static
 * methods, found through reflection on Plugin.PovAssembly. Initialize reads one config flag and,
 * when it is on, installs each patch as a separately named Plugin.Install step that resolves its
 * types and signatures strictly and throws on any mismatch. Postfixes trim freshly generated drop
 * lists and Hall rack strings after the fact. Prefixes replace sigil migration and board unlocking
 * outright by setting the result and skipping the original. The logger and the compiled delegates
 * are stored during installation and read by the hooks later.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ValheimWeaponGems;

internal static class LootSuppression
{
    private static ManualLogSource log = null!;
    /// <summary>
    /// Bound to GemItems.Any. It and contentLevel are both assigned before the Materialize patch is
    /// applied in the same step, so FilterNewLoot can dereference them without a null check.
    /// </summary>
    private static Func<ItemDrop.ItemData, bool>? isBoardItem;
    /// <summary>
    /// Makes the migration deferral log once per session, however often Run is called.
    /// </summary>
    private static bool loggedMigration;
    private static Func<object, int>? contentLevel;

    internal static void Initialize(ConfigFile config, ManualLogSource logger)
    {
        // Only the value at load time counts, because patches applied below are never undone here.
        var enabled = config.Bind("Prototype", "SuppressPovSkillGemRewards", true,
            "Suppress newly rolled PoV skill gems and Awakening Chisels, and defer sigil gem grants. "
            + "Restart Valheim after changing this setting.").Value;
        if (!enabled)
        {
            logger.LogInfo("PoV skill-gem reward suppression is disabled. No reward patches applied.");
            return;
        }

        // Assigned only past the enabled check, so when suppression is off the logger stays unset
        // and no hook exists that could read it.
        log = logger;
        Plugin.Install(log, "loot-generated", "generated gem reward suppression", harmony =>
        {
            var povAssembly = Plugin.PovAssembly;
            var loot = povAssembly.GetType("PassiveTree.Loot.LootDrops", true)!;
            var context = povAssembly.GetType("PassiveTree.Loot.LootDrops+Context", true)!;
            var reward = povAssembly.GetType("PassiveTree.Loot.LootDrops+Reward", true)!;
            // The List<Reward> parameter type has to be built at runtime because Reward is only
            // reachable through reflection.
            var method = FindMethod(loot, "Materialize", typeof(List<ItemDrop.ItemData>), context,
                typeof(List<>).MakeGenericType(reward), typeof(Random));
            var level = AccessTools.DeclaredField(context, "Level");
            if (level?.FieldType != typeof(int)) throw new MissingFieldException(context.FullName, "Level");
            // Compiles (object ctx) => ((Context)ctx).Level once, so the postfix reads the level
            // without reflection on every call.
            var parameter = Expression.Parameter(typeof(object), "context");
            contentLevel = Expression.Lambda<Func<object, int>>(Expression.Field(
                Expression.Convert(parameter, context), level), parameter).Compile();
            var gemItems = povAssembly.GetType("PassiveTree.Gems.GemItems", true)!;
            var any = FindMethod(gemItems, "Any", typeof(bool), typeof(ItemDrop.ItemData));
            isBoardItem = (Func<ItemDrop.ItemData, bool>)any.CreateDelegate(typeof(Func<ItemDrop.ItemData, bool>));
            harmony.Patch(method, postfix: Hook("FilterNewLoot"));
        });
        Plugin.Install(log, "loot-halls", "Halls rack gem reward suppression", harmony =>
        {
            var povAssembly = Plugin.PovAssembly;
            var halls = povAssembly.GetType("PassiveTree.Encounters.Halls.HallsLoot", true)!;
            var run = povAssembly.GetType("PassiveTree.Encounters.Halls.HallsRun", true)!;
            var method = FindMethod(halls, "RackItems", typeof(string), run, typeof(int), typeof(int), typeof(Random));
            harmony.Patch(method, postfix: Hook("FilterNewRackItems"));
        });
        Plugin.Install(log, "loot-sigil", "sigil gem migration suppression", harmony =>
        {
            var povAssembly = Plugin.PovAssembly;
            var migration = povAssembly.GetType("PassiveTree.Gems.SigilMigration", true)!;
            harmony.Patch(FindMethod(migration, "Run", typeof(int), typeof(Player)), prefix: Hook("DeferSigilMigration"));
        });
        Plugin.Install(log, "loot-unlock", "native board unlock suppression", harmony =>
        {
            var povAssembly = Plugin.PovAssembly;
            var gemPlayer = povAssembly.GetType("PassiveTree.Gems.GemPlayer", true)!;
            harmony.Patch(FindMethod(gemPlayer, "Unlock", typeof(string), typeof(string), typeof(string)), prefix: Hook("DisableAwakeningChisel"));
        });
    }

    /// <summary>
    /// Looks only at methods declared on the type itself, with exact parameter types, and also
    /// requires a static method and an exact return type. Any mismatch throws, which stops the
    /// install step instead of patching an unintended overload.
    /// </summary>
    private static MethodInfo FindMethod(Type type, string name, Type result, params Type[] parameters)
    {
        var method = AccessTools.DeclaredMethod(type, name, parameters);
        if (method is null || !method.IsStatic || method.ReturnType != result)
            throw new MissingMethodException(type.FullName, name);
        return method;
    }

    /// <summary>
    /// Resolves one of this class's own private static hooks by name.
    /// </summary>
    private static HarmonyMethod Hook(string name) =>
        new(AccessTools.DeclaredMethod(typeof(LootSuppression), name));

    /// <summary>
    /// __0 is Materialize's first argument (the Context) and __result is the list it returned,
    /// which is edited in place.
    /// </summary>
    private static void FilterNewLoot(object __0, List<ItemDrop.ItemData> __result)
    {
        // A null context is treated as content level 0.
        var rank = GemProgression.RankForContentLevel(__0 is null ? 0 : contentLevel!.Invoke(__0));
        // Swaps the other mod's uncut support gems for this mod's replacement and stamps it with
        // the rank, but only while that gem can be cut.
        if (FireballGem.CanCut("VWG_GemUncutSupport"))
            for (var i = 0; i < __result.Count; i++)
                if (__result[i]?.m_dropPrefab?.name == "PT_GemUncutSupport")
                {
                    __result[i] = MultipleProjectiles.ReplaceReward(__result[i]);
                    __result[i].m_quality = rank;
                }
        foreach (var item in __result)
            if (FireballGem.IsEffectBlank(item)) item.m_quality = rank;
        // Removes board items while keeping items whose prefab is VWG_GemUncutSupport and, once
        // FireballGem is Ready, blank effect gems.
        var removed = __result.RemoveAll(item =>
            item?.m_dropPrefab?.name != "VWG_GemUncutSupport"
            && !(FireballGem.Ready && FireballGem.IsEffectBlank(item))
            && isBoardItem!(item));
        if (removed > 0)
            log.LogInfo($"Suppressed {removed} newly generated PoV skill-gem reward stack(s).");
    }

    /// <summary>
    /// The rack result is a comma-separated list of "prefab:…" entries. For example,
    /// "A:1,PT_GemUncutEffect:2" becomes "A:1". When nothing matches, the original string is left
    /// untouched.
    /// </summary>
    private static void FilterNewRackItems(ref string __result)
    {
        var entries = new List<string>(__result.Split(','));
        var removed = entries.RemoveAll(IsSkillGemRackEntry);
        if (removed == 0) return;
        __result = string.Join(",", entries);
        log.LogInfo($"Suppressed {removed} newly generated PoV Hall rack reward stack(s).");
    }

    /// <summary>
    /// An entry without a colon is kept. Matching is exact on the text before the first colon.
    /// </summary>
    private static bool IsSkillGemRackEntry(string entry)
    {
        var colon = entry.IndexOf(':');
        if (colon < 0) return false;
        var prefab = entry[..colon];
        return prefab is "PT_GemUncutTrigger" or "PT_GemUncutEffect" or "PT_GemUncutSupport" or "PT_GemPatternChisel";
    }

    /// <summary>
    /// Returning false skips Run entirely, so its caller sees a count of 0.
    /// </summary>
    private static bool DeferSigilMigration(ref int __result)
    {
        __result = 0;
        if (!loggedMigration)
        {
            loggedMigration = true;
            log.LogInfo("PoV sigil gem migration pass deferred. No migration receipts were written by the pass.");
        }
        return false;
    }

    /// <summary>
    /// The message becomes Unlock's return value, and returning false keeps the original unlock
    /// logic from running.
    /// </summary>
    private static bool DisableAwakeningChisel(ref string __result)
    {
        __result = "Awakening Chisels cannot unlock PoV skill-board cells while reward suppression is enabled.";
        return false;
    }
}

/*
 * Reports what the Path of Valheiman API says about the local player's equipped magical staff:
 * item level, rarity, tags, the union of affix families rollable on it, and its "pt.implicit"
 * custom data value. Initialize runs once behind a config switch and resolves those API members by
 * reflection. It sets active only if every lookup succeeds. CheckEquippedStaff is then polled,
 * does its work at most every two seconds, and logs a report only when the weapon instance or the
 * report text has changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    internal static class AffixCatalogueDiagnostics
    {
        private static ManualLogSource? log;
        private static Func<ItemDrop.ItemData, int>? itemLevel;
        private static Func<ItemDrop.ItemData, IReadOnlyList<string>>? tagsOf;
        private static MethodInfo? rarityOf;
        private static MethodInfo? rollableOn;
        private static PropertyInfo? familiesOf;
        /// <summary>
        /// Prefab ids of the staff definitions, matched ordinally against the equipped item's drop
        /// prefab name.
        /// </summary>
        private static readonly HashSet<string> StaffIds = new(MagicStaffFamilies.Definitions.Select(b => b.Id), StringComparer.Ordinal);
        /// <summary>
        /// The last logged weapon and report; together they stop an unchanged report for the same
        /// item instance from being logged again.
        /// </summary>
        private static ItemDrop.ItemData? lastWeapon;
        private static string? lastReport;
        private static float nextCheck;
        /// <summary>
        /// Set only after all reflection bindings succeed, and cleared for the rest of the session
        /// by any failure in CheckEquippedStaff.
        /// </summary>
        private static bool active;

        internal static void Initialize(ConfigFile config, ManualLogSource logger)
        {
            // With the switch off nothing is bound and active stays false, so polling does
            // nothing; the value is read only here, which is why a restart is needed.
            if (!config.Bind("Diagnostics", "LogFireStaffAffixCatalogue", false,
                    "Log PoV item level, rarity, tags, eligible affix families, and already stored native implicit rolls for equipped VWG magical staffs. Restart after changing."
                ).Value) return;
            log = logger;
            try
            {
                // The PoV assembly is found through its loaded plugin instance; a missing plugin,
                // type or member throws into the catch below, which logs a warning and leaves the
                // diagnostic inactive.
                Assembly pov = Chainloader.PluginInfos[Plugin.PovGuid].Instance.GetType().Assembly;
                if (!(bool)PublicMethod(pov.GetType("Valheiman.Api.Pov", true), "Has", typeof(string)).Invoke(null, new object[] { "affixes.catalog" }))
                    throw new InvalidOperationException("PoV does not advertise affixes.catalog.");
                Type items = pov.GetType("Valheiman.Api.Items", true);
                Type catalog = pov.GetType("Valheiman.Api.AffixCatalog", true);
                Type definition = pov.GetType("Valheiman.Api.AffixDefinition", true);
                Type itemType = typeof(ItemDrop.ItemData);
                itemLevel = (Func<ItemDrop.ItemData, int>)PublicMethod(items, "ItemLevel", itemType).CreateDelegate(typeof(Func<ItemDrop.ItemData, int>));
                tagsOf = (Func<ItemDrop.ItemData, IReadOnlyList<string>>)PublicMethod(catalog, "TagsOf", itemType).CreateDelegate(typeof(Func<ItemDrop.ItemData, IReadOnlyList<string>>));
                rarityOf = PublicMethod(items, "RarityOf", itemType);
                rollableOn = PublicMethod(catalog, "RollableOn", itemType, typeof(int));
                familiesOf = definition.GetProperty("Families", BindingFlags.Public | BindingFlags.Instance)
                    ?? throw new MissingMemberException(definition.FullName, "Families");
                active = true;
            }
            catch (Exception error) { log.LogWarning("Fire staff catalogue diagnostic unavailable: " + error.GetBaseException().Message); }
        }

        /// <summary>
        /// Matches a public static method by exact parameter types and throws instead of returning
        /// null, so each binding in Initialize fails into its catch.
        /// </summary>
        private static MethodInfo PublicMethod(Type type, string name, params Type[] parameters)
            => type.GetMethod(name, BindingFlags.Public | BindingFlags.Static, null, parameters, null)
                ?? throw new MissingMethodException(type.FullName, name);

        internal static void CheckEquippedStaff()
        {
            // Throttle: a caller polling every frame reaches the work at most once per two seconds
            // of unscaled time, which keeps advancing while the game is paused.
            if (!active || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 2f;
            Player? player = Player.m_localPlayer;
            ItemDrop.ItemData? weapon = player != null ? player.GetCurrentWeapon() : null;
            string? dropId = weapon?.m_dropPrefab?.name;
            // A null id, from no player or no weapon, fails the lookup like any non-staff item;
            // clearing lastWeapon makes the next equip of a staff log again even if its report is
            // unchanged.
            if (!StaffIds.Contains(dropId!)) { lastWeapon = null; return; }

            try
            {
                // Families from every rollable definition are merged and sorted ordinally, so the
                // text stays stable between polls and the comparison below fires only on real
                // changes.
                var families = new SortedSet<string>(StringComparer.Ordinal);
                foreach (object definition in (IEnumerable)rollableOn!.Invoke(null, new object[] { weapon!, -1 })!)
                    families.UnionWith((IReadOnlyList<string>)familiesOf!.GetValue(definition)!);
                string lockedTag = weapon!.m_customData != null && weapon.m_customData.TryGetValue("pt.implicit", out string lockedValue)
                    && !string.IsNullOrEmpty(lockedValue) ? lockedValue : "(none stored)";
                string report = weapon.m_dropPrefab!.name + ": PoV item level " + itemLevel!(weapon)
                    + ", rarity " + rarityOf!.Invoke(null, new object[] { weapon })
                    + "; tags [" + string.Join(", ", tagsOf!(weapon)) + "]"
                    + "; eligible affix families [" + string.Join(", ", families) + "]"
                    + "; stored native implicit rolls [" + lockedTag + "].";
                if (!ReferenceEquals(lastWeapon, weapon) || lastReport != report) log.LogInfo("Fire staff catalogue: " + report);
                lastWeapon = weapon;
                lastReport = report;
            }
            catch (Exception error)
            {
                // Any failure turns the diagnostic off rather than warning again every two
                // seconds.
                active = false;
                log?.LogWarning("Fire staff catalogue diagnostic disabled: " + error.GetBaseException().Message);
            }
        }
    }
}

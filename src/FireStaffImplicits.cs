/*
 * Adds a fire damage implicit to seven fire staff prefabs in the PoV plugin's implicit registry,
 * reaching that registry only through reflection, and can log the roll stored on the equipped
 * staff. Configure must run first, because it sets the logger and the diagnostics flag. Register
 * is called with ObjectDB until every prefab resolves, then makes one attempt through
 * RegisterWithPov. That attempt builds a Def whose Grants delegate comes from CreateGrant,
 * snapshots the existing entries, registers and verifies each prefab, and restores the snapshot if
 * any step fails. CheckStoredRoll logs only after a successful registration.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems
{
    internal static class FireStaffImplicits
    {
        private const string ImplicitId = "valheimweapongems-fire-damage";
        /// <summary>
        /// The only prefab in Ranges that already has a native entry, which gets replaced.
        /// </summary>
        private const string Embers = "StaffFireball";
        /// <summary>
        /// Id that the native fire-area Def must carry before StaffFireball's entry is replaced.
        /// </summary>
        private const string OldEmbersImplicit = "base-fire-area";
        /// <summary>
        /// Combined with Static or Instance at each lookup.
        /// </summary>
        private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public;

        /// <summary>
        /// Inclusive percent bounds for each prefab; neighbouring tiers share an endpoint, e.g.
        /// Spark 6–10 and Cinder 10–15. StaffFireball gets 28–36 in place of its native 12–20
        /// entry.
        /// </summary>
        private static readonly (string Prefab, int Minimum, int Maximum)[] Ranges = {
            ("PT_StaffKindling", 3, 6),
            ("PT_StaffSpark", 6, 10),
            ("PT_StaffCinder", 10, 15),
            ("VWG_StaffMountain", 15, 21),
            ("VWG_StaffPlains", 21, 28),
            ("StaffFireball", 28, 36),
            ("VWG_StaffAshlands", 36, 45)
        };

        private static ManualLogSource log;
        private static bool diagnostics;
        /// <summary>
        /// finished stops further attempts once all prefabs resolved, even if registration then
        /// failed; registered is set only on success and gates CheckStoredRoll.
        /// </summary>
        private static bool finished, registered;
        /// <summary>
        /// Last logged list of missing prefabs, so the waiting message repeats only when the list
        /// changes.
        /// </summary>
        private static string lastMissing;
        /// <summary>
        /// Last weapon instance, its stored implicit and the next allowed check time, used only by
        /// CheckStoredRoll.
        /// </summary>
        private static ItemDrop.ItemData lastWeapon;
        private static string lastStored;
        private static float nextCheck;

        internal static void Configure(ConfigFile config, ManualLogSource logger)
        {
            log = logger;
            // Read once here, so later changes to the setting are not picked up.
            diagnostics = config.Bind("Diagnostics", "LogFireStaffImplicits", false,
                "Log native Fire Staff implicit registration and already stored rolls on the equipped staff. Restart after changing.").Value;
        }

        internal static void Register(ObjectDB db)
        {
            if (finished || db == null) return;
            // A prefab counts as missing if it is not found, its name differs from the requested
            // one, or it has no ItemDrop shared data.
            string[] missing = Ranges.Where(range => {
                GameObject prefab = db.GetItemPrefab(range.Prefab);
                var shared = prefab != null ? prefab.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                return prefab == null || prefab.name != range.Prefab || shared == null;
            }).Select(range => range.Prefab).ToArray();
            if (missing.Length != 0) {
                string description = string.Join(", ", missing);
                // Logs only when the missing set changes, e.g. once for "VWG_StaffMountain,
                // VWG_StaffPlains" and once more when only "VWG_StaffPlains" remains.
                if (diagnostics && description != lastMissing)
                    log.LogInfo("Native Fire Staff implicit registration waiting for prefabs: " + description + ".");
                lastMissing = description;
                return;
            }

            // Set before the attempt, so a failure is logged once and not retried on later calls.
            finished = true;
            string stage = "validating staff prefabs";
            try {
                foreach (var range in Ranges) {
                    var shared = db.GetItemPrefab(range.Prefab).GetComponent<ItemDrop>().m_itemData.m_shared;
                    if (shared.m_maxStackSize > 1)
                        throw new InvalidOperationException(range.Prefab +
                            " is stackable. PoV collapses variable implicit ranges on stackable items.");
                }

                stage = "locating the loaded PoV assembly";
                // The PluginInfos indexer throws if the GUID is absent; the catch reports it with
                // this stage.
                var info = Chainloader.PluginInfos[Plugin.PovGuid];
                // stage is passed by ref so the warning names the step reached inside
                // RegisterWithPov.
                RegisterWithPov(info.Instance.GetType().Assembly, ref stage);
                registered = true;
                if (diagnostics) {
                    foreach (var range in Ranges)
                        log.LogInfo(string.Format("{0}: registered {1}, {2}–{3}% inclusive; ",
                            range.Prefab, ImplicitId, range.Minimum, range.Maximum) +
                            "PoV DamagePct (12), Inc (2), Fire (46).");
                    log.LogInfo("StaffFireball: " + OldEmbersImplicit + " is absent from the active registry.");
                }
            }
            catch (Exception exception) {
                // GetBaseException unwraps the TargetInvocationException that reflective Invoke
                // wraps around Register's own exception.
                log.LogWarning("Native Fire Staff implicit registration failed while " + stage + ": " +
                    exception.GetBaseException().Message);
            }
        }

        private static void RegisterWithPov(Assembly assembly, ref string stage)
        {
            // throwOnError is true, so a missing PassiveTree type aborts before the registry is
            // touched.
            Type Reflect(string name) => assembly.GetType("PassiveTree." + name, true);
            stage = "resolving PoV implicit registry members";
            Type implicits = Reflect("Implicits"), definition = Reflect("Implicits+Def"), mod = Reflect("Mod"), stat = Reflect("Stat");
            Type form = Reflect("Form"), subject = Reflect("Subject");
            var register = implicits.GetMethod("Register", Members | BindingFlags.Static, null,
                new[] { typeof(string), definition, typeof(int), typeof(int) }, null);
            var entryType = typeof(ValueTuple<,,>).MakeGenericType(definition, typeof(int), typeof(int));
            var entryListType = typeof(List<>).MakeGenericType(entryType);
            var bases = implicits.GetField("bases", Members | BindingFlags.Static);
            var idField = InstanceField(definition, "Id", typeof(string));
            var grantsType = typeof(Func<,>).MakeGenericType(typeof(int), mod);
            var grantsField = InstanceField(definition, "Grants", grantsType);
            var textField = InstanceField(definition, "Text", typeof(string));
            // bases must be Dictionary<string, List<(Def, int, int)>>, since entries are later
            // read as IList and through Item1–Item3.
            if (register?.ReturnType != typeof(void) || bases?.FieldType != typeof(Dictionary<,>).MakeGenericType(typeof(string), entryListType))
                throw new InvalidOperationException("Unexpected PoV implicit registry signature.");

            stage = "constructing the native implicit definition and Grants callback";
            // The true argument allows a non-public parameterless constructor.
            object def = Activator.CreateInstance(definition, true);
            idField.SetValue(def, ImplicitId);
            textField.SetValue(def, "{0}% increased Fire Damage");
            // One Def is shared by all prefabs; each prefab's range lives in its registry entry,
            // not in the Def.
            grantsField.SetValue(def, CreateGrant(grantsType, mod, stat, form, subject));
            if (diagnostics)
                log.LogInfo("Native Fire Staff implicit definition prepared using PoV Def.Grants (Func<int, Mod>).");

            // Forces these static initializers to run now, so any entries they add are already
            // present when existing registrations are checked below.
            foreach (string name in new[] { "Belts", "Rings", "JewelImplicits", "StaffImplicits", "BaseImplicits" }) {
                stage = "initializing PoV " + name;
                RuntimeHelpers.RunClassConstructor(Reflect(name).TypeHandle);
            }

            stage = "resolving the native Staff of Embers implicit";
            // Read through non-generic IDictionary, whose indexer yields null for a prefab with no
            // list.
            var nativeBases = (IDictionary)bases.GetValue(null);
            var basesType = Reflect("BaseImplicits");
            var dFire = basesType.GetField("D_fire_area", Members | BindingFlags.Static);
            if (dFire?.FieldType != definition) throw new MissingFieldException("PoV BaseImplicits.D_fire_area");
            object fire = dFire.GetValue(null);
            var item1 = entryType.GetField("Item1");
            var item2 = entryType.GetField("Item2");
            var item3 = entryType.GetField("Item3");
            var originalEntries = new Dictionary<string, object[]>(StringComparer.Ordinal);
            foreach (var range in Ranges) {
                stage = "checking existing registry entries for " + range.Prefab;
                object[] originals = ((IList)nativeBases[range.Prefab])?.Cast<object>().ToArray();
                // StaffFireball must hold exactly one entry (D_fire_area, whose Id is
                // base-fire-area, with range 12–20); every other prefab must have no entries. Any
                // mismatch throws before anything is registered.
                if (range.Prefab == Embers
                        ? originals == null || originals.Length != 1 || item1.GetValue(originals[0]) != fire ||
                          !Equals(idField.GetValue(fire), OldEmbersImplicit) ||
                          !Equals(item2.GetValue(originals[0]), 12) || !Equals(item3.GetValue(originals[0]), 20)
                        : originals != null && originals.Length != 0)
                    throw new InvalidOperationException(range.Prefab + " has unexpected existing implicit registrations.");
                // A null snapshot marks a prefab with no list, so rollback removes its key.
                originalEntries.Add(range.Prefab, originals);
            }

            try {
                foreach (var range in Ranges) {
                    stage = "registering and verifying " + range.Prefab;
                    register.Invoke(null, new object[] { range.Prefab, def, range.Minimum, range.Maximum });
                    var entries = (IList)nativeBases[range.Prefab];
                    if (range.Prefab == Embers) {
                        // After Register, StaffFireball must hold the native entry plus a matching
                        // new one; removing the native entry then leaves one.
                        if (entries.Count != 2 || !entries.Contains(originalEntries[Embers][0]) ||
                            !entries.Cast<object>().Any(entry => Verify(entry, range.Minimum, range.Maximum)))
                            throw new InvalidOperationException("StaffFireball replacement was not registered alongside the native fire-area entry.");
                        stage = "replacing StaffFireball's base-fire-area entry";
                        entries.Remove(originalEntries[Embers][0]);
                    }
                    // Each prefab must end with exactly one entry equal to (def, Minimum,
                    // Maximum).
                    if (entries.Count != 1 || !Verify(entries[0], range.Minimum, range.Maximum))
                        throw new InvalidOperationException(range.Prefab + " implicit registration could not be verified.");
                }
            }
            catch {
                // Restores every snapshotted prefab, including ones the loop never reached, by
                // removing added keys or refilling lists with their original entries.
                foreach (var original in originalEntries) {
                    if (original.Value == null) nativeBases.Remove(original.Key);
                    else {
                        var entries = (IList)nativeBases[original.Key];
                        entries.Clear();
                        foreach (object value in original.Value) entries.Add(value);
                    }
                }
                if (diagnostics) log.LogInfo("Native Fire Staff implicit registry restored to its pre-registration state.");
                // Rethrown so Register logs the warning and registered stays false.
                throw;
            }

            // Item1 is compared by reference with the shared Def; the boxed bounds are compared
            // with Equals.
            bool Verify(object entry, int minimum, int maximum) =>
                item1.GetValue(entry) == def && Equals(item2.GetValue(entry), minimum) && Equals(item3.GetValue(entry), maximum);
        }

        /// <summary>
        /// Compiles roll =&gt; new Mod(DamagePct, roll / 100f, false) { Form = Inc, Overs = new[] {
        /// Fire } }; a roll of 28 yields a value of 0.28.
        /// </summary>
        private static Delegate CreateGrant(Type callbackType, Type modType, Type statType, Type formType, Type subjectType)
        {
            var constructor = modType.GetConstructor(Members | BindingFlags.Instance, null,
                new[] { statType, typeof(float), typeof(bool) }, null);
            if (constructor == null) throw new MissingMethodException("PoV Mod(Stat, float, bool)");
            var roll = Expression.Parameter(typeof(int), "roll");
            // NativeEnum checks each parsed member against the expected integer, so a renumbered
            // enum fails instead of granting the wrong stat.
            var stat = Expression.Constant(NativeEnum(statType, "DamagePct", 12), statType);
            var form = Expression.Constant(NativeEnum(formType, "Inc", 2), formType);
            var subject = Expression.Constant(NativeEnum(subjectType, "Fire", 46), subjectType);
            // The int roll is converted to float before dividing, so 36 gives 0.36 rather than
            // integer division's 0.
            var zeroToOne = Expression.Divide(Expression.Convert(roll, typeof(float)), Expression.Constant(100f));
            var value = Expression.New(constructor, stat, zeroToOne, Expression.Constant(false));
            var body = Expression.MemberInit(value,
                Expression.Bind(InstanceField(modType, "Form", formType), form),
                Expression.Bind(InstanceField(modType, "Overs", subjectType.MakeArrayType()), Expression.NewArrayInit(subjectType, subject)));
            return Expression.Lambda(callbackType, body, roll).Compile();
        }

        /// <summary>
        /// Requires an exact type match and a writable field, since the Def fields are set with
        /// SetValue and the Mod fields through MemberInit bindings.
        /// </summary>
        private static FieldInfo InstanceField(Type owner, string name, Type type)
        {
            var field = owner.GetField(name, Members | BindingFlags.Instance);
            if (field == null) throw new MissingFieldException(owner.FullName, name);
            if (field.FieldType != type || field.IsInitOnly)
                throw new InvalidOperationException(owner.FullName + "." + name + " is " + field.FieldType +
                    $" (read-only: {field.IsInitOnly}); expected a writable {type} field.");
            return field;
        }

        private static object NativeEnum(Type type, string name, int expected)
        {
            // Enum.Parse throws if the name is not a member of the type.
            object value = Enum.Parse(type, name);
            if (Convert.ToInt32(value) != expected)
                throw new InvalidOperationException("Unexpected PoV enum value for " + type.Name + "." + name + ".");
            return value;
        }

        internal static void CheckStoredRoll()
        {
            // Throttled to one check per second of unscaled time, so pausing or time scaling does
            // not change the rate.
            if (!diagnostics || !registered || Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 1f;
            Player player = Player.m_localPlayer;
            var weapon = player != null ? player.GetCurrentWeapon() : null;
            string prefab = weapon?.m_dropPrefab?.name;
            // Switching to a non-staff clears lastWeapon, so re-equipping the same staff logs
            // again.
            if (prefab == null || !MagicStaffFamilies.IsStaff(prefab)) {
                lastWeapon = null;
                return;
            }
            string stored = null;
            // stored stays null when customData is null or has no pt.implicit key.
            weapon.m_customData?.TryGetValue("pt.implicit", out stored);
            // Logs only when the weapon instance or its stored value changes.
            if (!ReferenceEquals(lastWeapon, weapon) || lastStored != stored)
                log.LogInfo(prefab + ": stored pt.implicit [" + (stored ?? "(none)") + "].");
            lastWeapon = weapon;
            lastStored = stored;
        }
    }
}

/*
 * Adds a secondary hit to bow skills: an Ice Shot arrow strikes enemies in a 45-degree cone ahead
 * of the impact along its flattened flight direction, and a Lightning Arrow strikes enemies around
 * the struck target. Track registers an Attack, and Harmony patches on ModifyDamage,
 * Projectile.Setup, HitData.Clone and the passive-tree copy hooks carry a Cast record from that
 * attack to its damage packet, to its projectile, and on to every packet the projectile passes
 * along. BowProjectileHits calls BeforeHit and AfterHit around each arrow impact, and AfterHit
 * runs Launch or LaunchLightning. Marked packets scale chill or shock gauges and cross the network
 * as a six-byte trailer. Initialize must run before any tracking, and InitializeLightning binds
 * the lightning path separately.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class IceShotCone
{
    /// <summary>
    /// BaseRadius is the cone radius at area factor 1. HalfAngle matches the 0.70710677 threshold
    /// in InCone, which is cos 45°.
    /// </summary>
    internal const float BaseRadius = 2.4f, HalfAngle = 45f;
    /// <summary>
    /// Set only while a tracked Lightning Arrow projectile spawns continuations, so Inherit can
    /// scale the child packet by the spawn's step. Because it is thread-static, a spawn on another
    /// thread never sees it.
    /// </summary>
    [ThreadStatic] private static Continuation continuation;
    /// <summary>
    /// These weak tables are keyed by engine objects, and an entry disappears once its key is
    /// collected. Attacks maps a tracked Attack to its Cast. ConditionalWeakTable.Add throws for an
    /// existing key, which is why each Add below is preceded by a Remove or a TryGetValue check.
    /// </summary>
    private static readonly ConditionalWeakTable<Attack, Cast> Attacks = new();
    /// <summary>
    /// Links each damage packet to the Cast it came from. Copy carries the link onto clones and
    /// derived packets.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Cast> Packets = new();
    /// <summary>
    /// Holds a per-projectile Cast built in Setup from the packet passed to Projectile.Setup.
    /// </summary>
    private static readonly ConditionalWeakTable<Projectile, Cast> Projectiles = new();
    /// <summary>
    /// Tags a packet with a skill rank, so ChillReference can scale ailments and Write can send the
    /// tag.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Mark> Marks = new();
    /// <summary>
    /// Holds the Impact recorded by BeforeHit until AfterHit consumes it for the same packet.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, Impact> Pending = new();
    /// <summary>
    /// Delegates filled by BindNative and BindLightningNative through reflection and compiled
    /// expression trees. Invoking any of them before binding throws a NullReferenceException.
    /// </summary>
    private static Action<Attack, HitData, float> modify;
    private static Action<Character, Character, HitData, ItemDrop.ItemData> outgoing;
    private static Action<Character, HitData> deliver;
    private static Func<Character, Character, bool> hostile;
    private static Func<ItemDrop.ItemData, float, float> nativeArea;
    private static Func<HitData> currentHit;
    /// <summary>
    /// These are the integer values of the Subject enum members, compared against the boxed subject
    /// in ChillReference.
    /// </summary>
    private static int chillSubject;
    private static int shockSubject;
    private static Action<Character, Character, HitData, ItemDrop.ItemData> lightningOutgoing;
    private static Action<Character, HitData> lightningDeliver;
    private static Func<ItemDrop.ItemData, float, float> lightningArea;
    private static Func<int> replaceNone;
    private static Func<Attack> getCreating;
    private static Action<Attack> setCreating;
    private static Action<Vector3, float, List<Character>> nearby;
    private static bool lightningBound;
    private static Func<int> replaceArea;
    private static Action<int> pop;
    private static Func<object> clearShot;
    private static Action<object> restoreShot;
    private static Func<HitData, int> action;
    private static Func<int> getActionOverride;
    private static Action<int> setActionOverride;
    /// <summary>
    /// Layers that block line of sight for secondary hits in both launch paths.
    /// </summary>
    private static int solidMask;
    /// <summary>
    /// This is true only when the patches installed and BowProjectileHits was ready to take the
    /// subscription.
    /// </summary>
    private static bool installed;

    /// <summary>
    /// Holds everything needed to replay a hit later. Raw is a clone of the packet before
    /// ModifyDamage, and Factor is the value ModifyDamage received. Action is read from the
    /// projectile's packet in Setup. ContinuationFactor starts at 1 and is multiplied once per
    /// Lightning continuation.
    /// </summary>
    private sealed class Cast
    {
        internal Attack Attack;
        internal Player Owner;
        internal ItemDrop.ItemData Weapon;
        internal int Rank;
        internal int Action;
        internal string Skill;
        internal ResolvedSupports Supports;
        internal HitData Raw;
        internal float Factor;
        internal float ContinuationFactor = 1f;
    }

    /// <summary>
    /// A per-packet tag. Lightning selects shock over chill scaling in ChillReference and chooses
    /// which marker Write emits.
    /// </summary>
    private sealed class Mark
    {
        internal int Rank;
        internal bool Lightning;
    }
    internal static bool LightningReady => Ready && lightningBound;
    /// <summary>
    /// Needs this class's patches and an active "Ice Shot" subscription on BowProjectileHits.
    /// </summary>
    internal static bool Ready => installed && BowProjectileHits.Ready && BowProjectileHits.Subscribed("Ice Shot");
    /// <summary>
    /// Installs all patches in one Plugin.Install batch and only then subscribes. If the install
    /// fails or BowProjectileHits is not ready, installed ends false and Ready reports false.
    /// </summary>
    internal static void Initialize(ManualLogSource log)
    {
        BowProjectileHits.Initialize(log);
        installed = Plugin.Install(log, "ice-shot-cone",
            "Ice Shot native arrow and secondary Area hit", h =>
            {
                // Binding runs first, so a missing native type or member throws before any patch
                // below is applied.
                BindNative(Plugin.PovAssembly);
                solidMask = LayerMask.GetMask("terrain", "static_solid", "piece", "Default", "vehicle");
                // Snapshot is a prefix at priority 900, so it runs ahead of lower-priority
                // prefixes and records the packet before ModifyDamage changes it. Stamp is the
                // postfix that links the finished packet.
                h.Patch(AccessTools.DeclaredMethod(typeof(Attack), nameof(Attack.ModifyDamage)),
                    new HarmonyMethod(typeof(IceShotCone), nameof(Snapshot))
                        { priority = 900 },
                    new HarmonyMethod(typeof(IceShotCone), nameof(Stamp)));
                h.Patch(AccessTools.DeclaredMethod(typeof(Projectile), nameof(Projectile.Setup)),
                    postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Setup)));
                // CopyBudget and Inherit pass data from one packet or projectile to a derived
                // packet. The postfixes carry the Cast link and Mark along with it.
                h.Patch(AccessTools.DeclaredMethod(Plugin.PovAssembly.GetType("PassiveTree.CriticalHits", true),
                        "CopyBudget"), postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Copy)));
                h.Patch(AccessTools.DeclaredMethod(Plugin.PovAssembly.GetType("PassiveTree.CriticalHits", true),
                        "Inherit"), postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Inherit)));
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), nameof(HitData.Clone)),
                    postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Clone)));
                // Patched as a prefix so the ref gauge amount is scaled before the native method
                // uses it.
                h.Patch(AccessTools.DeclaredMethod(
                        Plugin.PovAssembly.GetType("PassiveTree.AilmentGauges", true), "Whole"),
                    new HarmonyMethod(typeof(IceShotCone), nameof(ChillReference)));
                // Priority -101 puts these postfixes after postfixes at Harmony's standard
                // priorities, so the trailer follows any bytes those append.
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), nameof(HitData.Serialize)),
                    postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Write))
                        { priority = -101 });
                h.Patch(AccessTools.DeclaredMethod(typeof(HitData), nameof(HitData.Deserialize)),
                    postfix: new HarmonyMethod(typeof(IceShotCone), nameof(Read))
                        { priority = -101 });
            });
        if (installed && BowProjectileHits.Ready)
            BowProjectileHits.Subscribe("Ice Shot", BeforeHit, AfterHit);
        else installed = false;
    }
    /// <summary>
    /// Compiles delegates for the native hit builder with the Area tag baked in, so Outgoing and
    /// Deliver treat the secondary packets as area hits. GetType(..., true) and Method throw when a
    /// type or member is missing.
    /// </summary>
    internal static void BindNative(Assembly pov)
    {
        Type tagType = pov.GetType("PassiveTree.HitTag", true),
            contextType = pov.GetType("PassiveTree.HitContext", true);
        ConstantExpression area = Expression.Constant(Enum.Parse(tagType, "Area"), tagType);
        Type buildType = pov.GetType("PassiveTree.HitBuilder", true);
        ParameterExpression attacker = Expression.Parameter(typeof(Character)),
            target = Expression.Parameter(typeof(Character)),
            hit = Expression.Parameter(typeof(HitData)),
            weapon = Expression.Parameter(typeof(ItemDrop.ItemData));
        outgoing = Expression.Lambda<Action<Character, Character, HitData, ItemDrop.ItemData>>(
            Expression.Call(Method(buildType, "Outgoing"), attacker, target, hit, weapon, area),
            attacker, target, hit, weapon).Compile();
        deliver = Expression.Lambda<Action<Character, HitData>>(
            Expression.Call(Method(buildType, "Deliver"), target, hit, area), target, hit).Compile();
        hostile = (Func<Character, Character, bool>)Method(buildType, "Hostile")
            .CreateDelegate(typeof(Func<Character, Character, bool>));
        modify = (Action<Attack, HitData, float>)Method(typeof(Attack), nameof(Attack.ModifyDamage))
            .CreateDelegate(typeof(Action<Attack, HitData, float>));
        // replaceArea calls HitContext.Replace(Area) and returns the result as an int. pop
        // converts that int back to the tag enum, so every Replace must be paired with a pop in a
        // finally block.
        replaceArea = Expression.Lambda<Func<int>>(Expression.Convert(
            Expression.Call(Method(contextType, "Replace"), area), typeof(int))).Compile();
        ParameterExpression mask = Expression.Parameter(typeof(int));
        pop = Expression.Lambda<Action<int>>(Expression.Call(Method(contextType, "Pop"),
            Expression.Convert(mask, tagType)), mask).Compile();
        Type criticalType = pov.GetType("PassiveTree.CriticalHits", true);
        action = (Func<HitData, int>)Method(criticalType, "ActionOf")
            .CreateDelegate(typeof(Func<HitData, int>));
        // GetField returns null for a missing field, and Expression.Field then throws while
        // binding rather than later.
        FieldInfo actionOverride = contextType.GetField("ActionOverride",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        getActionOverride = Expression.Lambda<Func<int>>(Expression.Field(null, actionOverride)).Compile();
        setActionOverride = Expression.Lambda<Action<int>>(
            Expression.Assign(Expression.Field(null, actionOverride), mask), mask).Compile();
        FieldInfo shot = criticalType.GetField("currentShot",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        // clearShot returns the current currentShot value as an object and nulls the field in one
        // call. restoreShot writes the saved value back.
        ParameterExpression cleared = Expression.Variable(typeof(object));
        clearShot = Expression.Lambda<Func<object>>(Expression.Block([cleared],
            Expression.Assign(cleared, Expression.Convert(Expression.Field(null, shot), typeof(object))),
            Expression.Assign(Expression.Field(null, shot),
                Expression.Constant(null, shot.FieldType)), cleared)).Compile();
        ParameterExpression restored = Expression.Parameter(typeof(object));
        restoreShot = Expression.Lambda<Action<object>>(Expression.Assign(
            Expression.Field(null, shot),
            Expression.Convert(restored, shot.FieldType)), restored).Compile();
        chillSubject = Convert.ToInt32(Enum.Parse(pov.GetType("PassiveTree.Subject", true), "Chill"));
        currentHit = (Func<HitData>)Method(pov.GetType("PassiveTree.Ailments", true),
            "get_Hit").CreateDelegate(typeof(Func<HitData>));
        // Ice Shot's area factor is built with the projectile flag false.
        nativeArea = BindArea(pov, false);
    }
    /// <summary>
    /// A separate install for the lightning path. lightningBound gates LightningReady on top of
    /// Ready.
    /// </summary>
    internal static void InitializeLightning(ManualLogSource log)
    {
        lightningBound = Plugin.Install(log, "lightning-arrow-impact",
            "Lightning Arrow native nearby-hit binding", h =>
            {
                BindLightningNative(Plugin.PovAssembly);
                MethodInfo target = Method(Plugin.PovAssembly.GetType("PassiveTree.ProjectileMods+Projectile_OnHit",
                    true), "Spawn");
                ParameterInfo[] parameters = target.GetParameters();
                // Signature guard: BeginContinuation reads argument 0 as the parent projectile and
                // argument 8 as the step factor. Any change to the parameter count, those types or
                // the name step therefore throws instead of binding the wrong arguments.
                if (parameters.Length != 12 || parameters[0].ParameterType != typeof(Projectile)
                    || parameters[8].ParameterType != typeof(float) || parameters[8].Name != "step")
                    throw new MissingMethodException("Native projectile continuation step contract changed.");
                // The finalizer runs even when Spawn throws, so the thread-static continuation is
                // always restored to the outer value.
                h.Patch(target, new HarmonyMethod(typeof(IceShotCone), nameof(BeginContinuation)),
                    finalizer: new HarmonyMethod(typeof(IceShotCone), nameof(EndContinuation)));
            });
    }
    /// <summary>
    /// Mirrors BindNative but uses the None tag. It also binds the nearby-character query and typed
    /// accessors for the creatingProjectile field.
    /// </summary>
    internal static void BindLightningNative(Assembly pov)
    {
        Type tagType = pov.GetType("PassiveTree.HitTag", true), contextType = pov.GetType("PassiveTree.HitContext", true);
        ConstantExpression none = Expression.Constant(Enum.Parse(tagType, "None"), tagType);
        Type buildType = pov.GetType("PassiveTree.HitBuilder", true);
        ParameterExpression attacker = Expression.Parameter(typeof(Character)), target = Expression.Parameter(typeof(Character)),
            hit = Expression.Parameter(typeof(HitData)), weapon = Expression.Parameter(typeof(ItemDrop.ItemData));
        lightningOutgoing = Expression.Lambda<Action<Character, Character, HitData, ItemDrop.ItemData>>(
            Expression.Call(Method(buildType, "Outgoing"), attacker, target, hit, weapon, none),
            attacker, target, hit, weapon).Compile();
        lightningDeliver = Expression.Lambda<Action<Character, HitData>>(
            Expression.Call(Method(buildType, "Deliver"), target, hit, none), target, hit).Compile();
        replaceNone = Expression.Lambda<Func<int>>(Expression.Convert(
            Expression.Call(Method(contextType, "Replace"), none), typeof(int))).Compile();
        shockSubject = Convert.ToInt32(Enum.Parse(pov.GetType("PassiveTree.Subject", true), "Shock"));
        nearby = (Action<Vector3, float, List<Character>>)Method(pov.GetType("PassiveTree.AreaReach", true),
            "InRange", [typeof(Vector3), typeof(float), typeof(List<Character>)])
            .CreateDelegate(typeof(Action<Vector3, float, List<Character>>));
        lightningArea = BindArea(pov, true);
        FieldInfo creation = pov.GetType("PassiveTree.ProjectileMods", true).GetField("creatingProjectile",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingFieldException("ProjectileMods.creatingProjectile");
        // The compiled getter and setter are typed Attack, so any other field type is rejected
        // here.
        if (creation.FieldType != typeof(Attack)) throw new InvalidOperationException("Native projectile creation context changed.");
        getCreating = Expression.Lambda<Func<Attack>>(Expression.Field(null, creation)).Compile();
        ParameterExpression assigned = Expression.Parameter(typeof(Attack));
        setCreating = Expression.Lambda<Action<Attack>>(Expression.Assign(Expression.Field(null, creation), assigned), assigned).Compile();
    }
    /// <summary>
    /// Builds f(weapon, additive) = (1 + additive + Get(AreaPct)) * MulOf(AreaPct). Stats come from
    /// Effects.S, and subjects from HitContext.Of with the weapon's affixes, an Attack source, the
    /// projectile flag and the Area tag. Example: additive 0.2, Get 0.3 and MulOf 1.1 give 1.5 *
    /// 1.1 = 1.65.
    /// </summary>
    private static Func<ItemDrop.ItemData, float, float> BindArea(Assembly pov, bool projectile)
    {
        Type tagType = pov.GetType("PassiveTree.HitTag", true), contextType = pov.GetType("PassiveTree.HitContext", true);
        ConstantExpression area = Expression.Constant(Enum.Parse(tagType, "Area"), tagType);
        ParameterExpression weapon = Expression.Parameter(typeof(ItemDrop.ItemData));
        Type statSetType = pov.GetType("PassiveTree.StatSet", true);
        ParameterExpression stats = Expression.Variable(statSetType);
        Type profileType = pov.GetType("PassiveTree.WeaponProfile", true), subjectsType = pov.GetType("PassiveTree.Subjects", true);
        ParameterExpression subjects = Expression.Variable(subjectsType);
        ConstantExpression falseValue = Expression.Constant(false);
        MethodCallExpression forWeapon = Expression.Call(Method(pov.GetType("PassiveTree.WeaponAffixes", true), "For",
            typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid)), weapon, falseValue, falseValue,
            Expression.Constant(null, typeof(Humanoid)));
        ConstantExpression areaStat = Expression.Constant(Enum.Parse(pov.GetType("PassiveTree.Stat", true), "AreaPct"));
        MethodInfo subjectOf = Method(contextType, "Of", profileType, pov.GetType("PassiveTree.HitSource", true),
            typeof(bool), typeof(bool), typeof(bool), tagType);
        ParameterExpression additive = Expression.Parameter(typeof(float));
        return Expression.Lambda<Func<ItemDrop.ItemData, float, float>>(
            Expression.Block([stats, subjects],
                Expression.Assign(stats, Expression.Call(Method(pov.GetType("PassiveTree.Effects", true), "get_S"))),
                Expression.Assign(subjects, Expression.Call(subjectOf, forWeapon,
                    Expression.Constant(Enum.Parse(pov.GetType("PassiveTree.HitSource", true), "Attack")),
                    falseValue, Expression.Constant(projectile), falseValue, area)),
                Expression.Multiply(Expression.Add(Expression.Add(Expression.Constant(1f), additive),
                    Expression.Call(stats, Method(statSetType, "Get", areaStat.Type, subjectsType), areaStat, subjects)),
                    Expression.Call(stats, Method(statSetType, "MulOf", areaStat.Type, subjectsType), areaStat, subjects))),
            weapon, additive).Compile();
    }
    /// <summary>
    /// With no argument types, it looks up the name among declared members only, and an overloaded
    /// name makes GetMethod throw AmbiguousMatchException. With argument types, it selects that
    /// exact overload. Either form throws MissingMethodException when nothing matches.
    /// </summary>
    private static MethodInfo Method(Type type, string name, params Type[] arguments)
        => arguments.Length == 0 ? type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic |
            BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly) ?? throw new MissingMethodException(type.FullName, name)
            : type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly, null, arguments, null) ?? throw new MissingMethodException(type.FullName, name);
    internal static void Track(Attack attack, Player owner, ItemDrop.ItemData weapon, int rank, ResolvedSupports supports)
    {
        TrackSkill(attack, owner, weapon, rank, supports, IceShotAttack.PrefabId);
    }
    /// <summary>
    /// Tracking the same live Attack twice makes ConditionalWeakTable.Add throw.
    /// </summary>
    internal static void TrackSkill(Attack attack, Player owner, ItemDrop.ItemData weapon, int rank, ResolvedSupports supports, string skill)
    {
        Attacks.Add(attack, new Cast { Attack = attack, Owner = owner, Weapon = weapon, Rank = rank, Supports = supports, Skill = skill });
    }
    /// <summary>
    /// Clones the incoming packet before ModifyDamage alters it. Raw and Factor are later fed back
    /// through ModifyDamage for each secondary packet.
    /// </summary>
    private static void Snapshot(Attack __instance, HitData __0, float __1)
    {
        if (__0 is not null && Attacks.TryGetValue(__instance, out Cast cast))
        {
            cast.Raw = __0.Clone();
            cast.Factor = __1;
        }
    }
    /// <summary>
    /// Relinks rather than adds, so a packet that already has a Cast takes this one without Add
    /// throwing. The packet is marked as Lightning when the skill id is Lightning Arrow's.
    /// </summary>
    private static void Stamp(Attack __instance, HitData __0)
    {
        if (__0 is null || !Attacks.TryGetValue(__instance, out Cast cast)) return;
        Packets.Remove(__0); Packets.Add(__0, cast); MarkSkillHit(__0, cast.Rank, cast.Skill == LightningArrowAttack.PrefabId);
    }
    private static void MarkHit(HitData hit, int rank) => MarkSkillHit(hit, rank, false);
    /// <summary>
    /// Keeps the first mark on a packet. Later calls with a different rank or kind leave that mark
    /// unchanged.
    /// </summary>
    private static void MarkSkillHit(HitData hit, int rank, bool lightning)
    {
        if (!Marks.TryGetValue(hit, out _))
            Marks.Add(hit, new Mark { Rank = rank, Lightning = lightning });
    }
    /// <summary>
    /// Each projectile gets its own Cast whose Attack is a clone of the tracked one and whose
    /// Action is read from this packet. A projectile set up with an unlinked packet loses any
    /// earlier entry.
    /// </summary>
    private static void Setup(Projectile __instance, HitData __3)
    {
        Projectiles.Remove(__instance);
        if (__3 is not null && Packets.TryGetValue(__3, out Cast origin))
            Projectiles.Add(__instance, new Cast
            {
                Attack = origin.Attack.Clone(), Owner = origin.Owner, Weapon = origin.Weapon,
                Rank = origin.Rank, Supports = origin.Supports, Raw = origin.Raw, Factor = origin.Factor, Action = action(__3), Skill = origin.Skill,
                ContinuationFactor = origin.ContinuationFactor
            });
    }
    /// <summary>
    /// Applies when a Lightning Arrow projectile's packet is inherited during that projectile's own
    /// continuation spawn. A new Cast then carries ContinuationFactor times the step, and the
    /// parent's Cast stays unchanged. Example: parent factor 1 with step 0.6 gives the child 0.6.
    /// </summary>
    private static void Inherit(Projectile __0, HitData __1)
    {
        if (__1 is not null && Projectiles.TryGetValue(__0, out Cast origin))
        {
            if (origin.Skill == LightningArrowAttack.PrefabId && continuation is not null && ReferenceEquals(continuation.Parent, __0))
                origin = new Cast { Attack = origin.Attack, Owner = origin.Owner, Weapon = origin.Weapon, Rank = origin.Rank, Supports = origin.Supports, Raw = origin.Raw, Factor = origin.Factor, Action = origin.Action, Skill = origin.Skill, ContinuationFactor = origin.ContinuationFactor * continuation.Factor };
            Packets.Remove(__1); Packets.Add(__1, origin);
        }
    }
    /// <summary>
    /// Saves the outer continuation in __state. It sets a new one only for a tracked Lightning
    /// Arrow parent and otherwise clears it, so a nested spawn sees only its own parent.
    /// </summary>
    private static void BeginContinuation(Projectile __0, float __8, out Continuation __state)
    {
        __state = continuation;
        continuation = __0 is not null && Projectiles.TryGetValue(__0, out Cast origin) && origin.Skill == LightningArrowAttack.PrefabId
            ? new Continuation { Parent = __0, Factor = __8 } : null;
    }
    private static void EndContinuation(Continuation __state) => continuation = __state;
    private static void Clone(HitData __instance, HitData __result) => Copy(__instance, __result);
    /// <summary>
    /// Copies the Cast link and a fresh Mark from the source to the destination, never overwriting
    /// entries the destination already has.
    /// </summary>
    private static void Copy(HitData __0, HitData __1)
    {
        if (__0 is null || __1 is null) return;
        if (Packets.TryGetValue(__0, out Cast origin) && !Packets.TryGetValue(__1, out _))
            Packets.Add(__1, origin);
        if (Marks.TryGetValue(__0, out Mark mark) && !Marks.TryGetValue(__1, out _))
            Marks.Add(__1, new Mark { Rank = mark.Rank, Lightning = mark.Lightning });
    }
    /// <summary>
    /// Reads the packet Ailments is currently processing and scales the gauge amount for a marked
    /// packet. A lightning mark scales shock by the rank's ShockFactor, any other mark scales chill
    /// by ChillFactor, and all other subjects are untouched. Example: a ChillFactor of 1.5 turns 20
    /// into 30.
    /// </summary>
    private static void ChillReference(object __1, ref float __2)
    {
        if (currentHit() is not { } hit || !Marks.TryGetValue(hit, out Mark mark)) return;
        if (mark.Lightning)
        {
            if (Convert.ToInt32(__1) == shockSubject) __2 *= LightningArrowAttack.Stats(mark.Rank).ShockFactor;
        }
        else if (Convert.ToInt32(__1) == chillSubject) __2 *= IceShotAttack.Stats(mark.Rank).ChillFactor;
    }
    private static void Write(HitData __instance, ref ZPackage __0)
    {
        if (!Marks.TryGetValue(__instance, out Mark mark)) return;
        // Appends a four-byte marker, version byte 1 and the rank as a byte, six bytes in all.
        // Unmarked packets serialize unchanged.
        __0.Write(mark.Lightning ? LightningTrailer : Trailer);
        __0.Write((byte)1);
        __0.Write((byte)mark.Rank);
    }
    /// <summary>
    /// These marker values tell the two trailer kinds apart from any other trailing data.
    /// </summary>
    private const int Trailer = 1448560979, LightningTrailer = 1448561729;
    /// <summary>
    /// Clears any old mark first, then needs at least six unread bytes. An unknown marker rewinds
    /// to the start position. A known marker with another version, or with a rank outside
    /// 1..EffectiveMax, leaves the six bytes read and adds no mark.
    /// </summary>
    private static void Read(HitData __instance, ref ZPackage __0)
    {
        Marks.Remove(__instance);
        int start = __0.GetPos();
        if (__0.Size() - start < 6) return;
        int trailer = __0.ReadInt();
        if (trailer is not (Trailer or LightningTrailer)) { __0.SetPos(start); return; }
        byte version = __0.ReadByte(), rank = __0.ReadByte();
        if (version == 1 && rank is >= 1 and <= GemProgression.EffectiveMax)
            Marks.Add(__instance, new Mark { Rank = rank, Lightning = trailer == LightningTrailer });
    }
    /// <summary>
    /// Qualifies only the local player's own tracked projectile hitting a hostile Character that
    /// has a Raw snapshot. Forward is the flattened incoming direction, falling back to the
    /// flattened packet direction. If both are vertical or near zero, the hit gets no mark and no
    /// secondary strike.
    /// </summary>
    private static void BeforeHit(Projectile projectile, IDestructible target, HitData hit, Vector3 incoming)
    {
        if (target is not Character enemy || !Projectiles.TryGetValue(projectile, out Cast cast)
            || cast.Owner != Player.m_localPlayer || cast.Raw is null
            || !hostile(cast.Owner, enemy)) return;
        Vector3 forward = Vector3.ProjectOnPlane(incoming, Vector3.up);
        if (forward.sqrMagnitude < 0.0001f) forward = Vector3.ProjectOnPlane(hit.m_dir, Vector3.up);
        if (forward.sqrMagnitude < 0.0001f) return;
        MarkSkillHit(hit, cast.Rank, cast.Skill == LightningArrowAttack.PrefabId);
        // One Impact is stored per packet, and Center is read now, before the hit lands.
        if (!Pending.TryGetValue(hit, out _))
            Pending.Add(hit, new Impact
            {
                Cast = cast, Original = enemy, Point = hit.m_point, Forward = forward.normalized,
                Center = enemy.GetCenterPoint()
            });
    }
    /// <summary>
    /// Removes the Impact before launching, so each packet triggers at most one secondary strike.
    /// </summary>
    private static void AfterHit(Projectile projectile, IDestructible target,
        HitData hit, Vector3 incoming)
    {
        if (!Pending.TryGetValue(hit, out Impact impact)) return;
        Pending.Remove(hit);
        if (impact.Cast.Skill == LightningArrowAttack.PrefabId) LaunchLightning(impact);
        else Launch(impact);
    }
    /// <summary>
    /// Tests distance on the full 3D delta but angle only on its horizontal part, which must lie
    /// within 45° of forward. A zero delta counts as inside. Example: delta (1,0,1) with forward
    /// (0,0,1) has length 1.41, within 2.4, and a dot of 0.7071, so it is inside on the edge.
    /// </summary>
    internal static bool InCone(Vector3 delta, Vector3 forward, float radius)
    {
        if (delta.sqrMagnitude > radius * radius) return false;
        if (delta.sqrMagnitude < 0.000001f) return true;
        return Vector3.Dot(Vector3.ProjectOnPlane(delta, Vector3.up).normalized,
            forward.normalized) >= 0.70710677f;
    }
    /// <summary>
    /// The square root makes covered area grow linearly with the factor, and factors below 0.01 are
    /// clamped. Example: factor 1.65 gives 2.4 * 1.285 = 3.08, and factor 0 gives 0.24.
    /// </summary>
    internal static float Radius(float nativeFactor)
        => BaseRadius * Mathf.Sqrt(Mathf.Max(0.01f, nativeFactor));
    private sealed class Continuation { internal Projectile Parent; internal float Factor; }
    /// <summary>
    /// Lightning Arrow's secondary strike: it picks nearby hostile characters around the struck
    /// target's center and hits a chosen subset with replayed packets.
    /// </summary>
    private static void LaunchLightning(Impact impact)
    {
        Cast cast = impact.Cast;
        if (!cast.Owner || cast.Owner != Player.m_localPlayer) return;
        float radius = LightningArrowAttack.BaseRadius * Mathf.Sqrt(Mathf.Max(0.01f, lightningArea(cast.Weapon, cast.Supports.IncreasedArea)));
        List<Character> targets = []; HashSet<Character> seen = [];
        List<Character> nearbyEnemies = [];
        // Candidates exclude the original target, repeats, non-hostiles and anything out of range
        // or behind a solid Linecast from the impact center.
        nearby(impact.Center, radius, nearbyEnemies);
        foreach (Character enemy in nearbyEnemies)
        {
            if (!enemy || enemy == impact.Original || !seen.Add(enemy) || !hostile(cast.Owner, enemy)) continue;
            Vector3 target = enemy.GetCenterPoint(), delta = target - impact.Center;
            if (delta.sqrMagnitude > radius * radius || Physics.Linecast(impact.Center,
                target, solidMask)) continue;
            targets.Add(enemy);
        }
        // TargetIndices decides which candidates are hit and how many, drawing indices from
        // Random.Range.
        int[] indices = LightningArrowAttack.TargetIndices(targets.Count, count => UnityEngine.Random.Range(0, count));
        // A cloned Attack with its costs and per-burst usage disabled, tracked for support damage
        // and physical-to-lightning conversion.
        Attack origin = cast.Attack.Clone();
        origin.m_attackStamina = origin.m_attackEitr = origin.m_attackHealth = 0f;
        origin.m_perBurstResourceUsage = false;
        AttackSupportDamage.Track(origin, LightningArrowAttack.PrefabId, cast.Rank, cast.Weapon, cast.Supports, false);
        FrostBladesConversion.Track(origin, new FrostBladesConversion.Context { Supports = cast.Supports, PhysicalToLightning = true });
        // Saves four pieces of native state: context tag, current shot, action override and
        // creating projectile. The finally block restores all four in reverse order, even when a
        // hit throws.
        int previous = replaceNone();
        object shotToken = clearShot();
        int oldAction = getActionOverride();
        Attack oldCreating = getCreating();
        List<Vector3> visualTargets = [impact.Point];
        try
        {
            // Secondary hits run under the projectile's recorded action and its Attack.
            setActionOverride(cast.Action); setCreating(cast.Attack);
            foreach (int index in indices)
            {
                Character enemy = targets[index];
                if (!enemy || enemy.IsDead()) continue;
                Vector3 target = enemy.GetCenterPoint();
                // Each target gets a fresh clone of the pre-ModifyDamage packet, re-aimed from the
                // impact center. It then passes through ModifyDamage, marking, native outgoing
                // handling and both damage multipliers before delivery. Example:
                // ProjectileDamageFactor 0.7 with ContinuationFactor 0.6 leaves 0.42 of the
                // damage.
                HitData packet = cast.Raw.Clone();
                packet.m_ranged = true; packet.m_point = target; packet.m_dir = (target - impact.Center).normalized;
                packet.m_hitCollider = enemy.GetComponent<Collider>() ?? enemy.GetComponentInChildren<Collider>();
                packet.m_skillRaiseAmount = 0f; packet.SetAttacker(cast.Owner);
                modify(origin, packet, cast.Factor); MarkSkillHit(packet, cast.Rank, true);
                lightningOutgoing(cast.Owner, enemy, packet, cast.Weapon);
                if (cast.Supports.ExtraProjectiles > 0) packet.m_damage.Modify(cast.Supports.ProjectileDamageFactor);
                if (cast.ContinuationFactor != 1f) packet.m_damage.Modify(cast.ContinuationFactor);
                lightningDeliver(enemy, packet);
                visualTargets.Add(target);
            }
            // The first visual point is the impact, so the effect is emitted even when no target
            // was hit.
            LightningArrowVisual.Emit(cast.Owner, visualTargets);
        }
        finally { setCreating(oldCreating); setActionOverride(oldAction); restoreShot(shotToken); pop(previous); }
    }
    /// <summary>
    /// Ice Shot cone: it overlaps every non-trigger collider in a sphere at the impact point. Each
    /// hostile Character is hit at most once, and only when its nearest collider point lies in the
    /// cone with a clear line.
    /// </summary>
    private static void Launch(Impact impact)
    {
        Cast cast = impact.Cast;
        if (!cast.Owner || cast.Owner != Player.m_localPlayer) return;
        float radius = Radius(nativeArea(cast.Weapon, cast.Supports.IncreasedArea));
        Collider[] overlaps = Physics.OverlapSphere(impact.Point, radius, ~0,
            QueryTriggerInteraction.Ignore);
        Attack origin = cast.Attack.Clone();
        // Area attack type plus the Area context tag mark these packets as area hits. Costs are
        // zeroed, and the conversion context turns all physical damage to cold.
        origin.m_attackType = Attack.AttackType.Area;
        origin.m_attackStamina = origin.m_attackEitr = origin.m_attackHealth = 0f;
        origin.m_perBurstResourceUsage = false;
        AttackSupportDamage.Track(origin, IceShotAttack.PrefabId, cast.Rank, cast.Weapon,
            cast.Supports, false);
        FrostBladesConversion.Track(origin, new FrostBladesConversion.Context
            { Supports = cast.Supports, FullPhysicalToCold = true });
        int previous = replaceArea();
        object shotToken = clearShot();
        int oldAction = getActionOverride();
        setActionOverride(cast.Action);
        try
        {
            HashSet<Character> hit = [];
            foreach (Collider collider in overlaps)
            {
                Character enemy = collider.GetComponentInParent<Character>();
                if (!enemy || enemy == impact.Original || hit.Contains(enemy) || !hostile(cast.Owner, enemy))
                    continue;
                // Contact is the collider point nearest the impact, and the line-of-sight ray
                // starts 0.03 units ahead along Forward.
                Vector3 contact = collider.ClosestPoint(impact.Point);
                if (!InCone(contact - impact.Point, impact.Forward, radius)
                    || Physics.Linecast(impact.Point + impact.Forward * 0.03f, contact, solidMask))
                    continue;
                hit.Add(enemy);
                HitData packet = cast.Raw.Clone();
                // The packet is not ranged, is aimed along the cone direction, and is credited to
                // the owner with no skill gain.
                packet.m_ranged = false; packet.m_point = contact; packet.m_dir = impact.Forward;
                packet.m_hitCollider = collider; packet.m_skillRaiseAmount = 0f;
                packet.SetAttacker(cast.Owner);
                modify(origin, packet, cast.Factor); MarkHit(packet, cast.Rank);
                outgoing(cast.Owner, enemy, packet, cast.Weapon);
                deliver(enemy, packet);
            }
            // The visual is emitted after the loop whether or not any enemy was hit.
            IceShotVisual.Emit(cast.Owner, impact.Point, impact.Forward, radius);
        }
        finally { setActionOverride(oldAction); restoreShot(shotToken); pop(previous); }
    }
    /// <summary>
    /// A record of a qualifying arrow hit, carried from BeforeHit to AfterHit.
    /// </summary>
    private sealed class Impact
    {
        internal Cast Cast;
        internal Character Original;
        internal Vector3 Point, Forward, Center;
    }
}

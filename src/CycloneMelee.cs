/*
 * Builds and fires Valheim melee attacks that strike in a full horizontal circle around the
 * player, and draws a spinning copy of the player's body and weapon while the channel runs.
 * CycloneMelee creates a native Attack through a shortened copy of Attack.Start. Pulse then sets
 * shared static state (the releasing attack, radius, origin, and the passive tree's action and
 * area context) for the span of one OnAttackTrigger call, so the installed patches widen the
 * geometry and filter hits for that one attack. CostPerSecond sets a second static marker,
 * costProbe, so the patched cost and charge hooks behave differently while a cost is being quoted.
 * CyclonePose clones the visual hierarchy once in Begin and hides the originals. On each
 * LateUpdate it copies the live bone pose, turns it by the channel's angular phase and bends the
 * chest and right arm, until the channel ends or the weapon attachment changes and Remove restores
 * the originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>Releases native melee pulses in a horizontal circle around the player.</summary>
internal static class CycloneMelee
{
    /// <summary>Reverse-patched copy of the initialization part of the native attack start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool Prepare(Attack attack, Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previous, float elapsed, float draw) => throw new InvalidOperationException("Cyclone initializer is unbound.");

    /// <summary>Keeps only the initialization of the native attack start and returns true.</summary>
    private static IEnumerable<CodeInstruction> InitializationOnly(IEnumerable<CodeInstruction> instructions)
    {
        // The instructions are put into a list so they can be searched by index and then cut.
        List<CodeInstruction> body = instructions.ToList();
        // The store to the static ray mask marks the end of initialization, and the read of the
        // reload field marks where the firing logic begins; both fields are used only as anchors
        // for the cut.
        FieldInfo lastMask = AccessTools.DeclaredField(typeof(Attack), "m_snowShovelRayMask");
        FieldInfo reload = AccessTools.DeclaredField(typeof(Attack), "m_requiresReload");
        if (lastMask == null || reload == null)
            throw new MissingFieldException("Valheim attack initialization masks or reload fields are missing.");
        // End right after the static mask store, before the reload check.
        int boundary = body.FindIndex(instruction => instruction.opcode == OpCodes.Stsfld && Equals(instruction.operand, lastMask)) + 1;
        // FindIndex gives -1 when the store is missing, which makes boundary 0 and fails here. The
        // next two instructions must be exactly ldarg.0 and ldfld m_requiresReload, or the cut
        // point is treated as moved.
        if (boundary <= 0 || boundary + 1 >= body.Count || body[boundary].opcode != OpCodes.Ldarg_0 || body[boundary + 1].opcode != OpCodes.Ldfld || !Equals(body[boundary + 1].operand, reload))
            throw new InvalidOperationException("Valheim attack initialization boundary changed.");
        // Everything up to and including the mask store is kept; the reload check and the rest of
        // the start logic are dropped.
        List<CodeInstruction> result = body.Take(boundary).ToList();
        // The instruction at the cut is copied rather than created fresh, so any labels or blocks
        // on it stay on a real instruction. It is then turned into a push of 1, which makes the
        // stub return true.
        result.Add(new CodeInstruction(body[boundary]) { opcode = OpCodes.Ldc_I4_1, operand = null });
        result.Add(new CodeInstruction(OpCodes.Ret));
        return result;
    }

    /// <summary>
    /// Delegates bound in Initialize to the private GetAttackStamina and OnAttackTrigger methods,
    /// taking the Attack as their first argument.
    /// </summary>
    private static Func<Attack, float> stamina;
    private static Action<Attack> release;
    /// <summary>
    /// Compiled calls into the passive tree's HitContext. enterArea pushes the Area tag and returns
    /// Push's result as an int, leaveArea pops with that value, and actionOverride refers to a
    /// static int field there.
    /// </summary>
    private static Func<int> enterArea;
    private static Action<int> leaveArea;
    private static AccessTools.FieldRef<int> actionOverride;
    // The attack being quoted for cost and the attack being released.
    private static Attack costProbe, releasing;
    /// <summary>
    /// Pulse geometry that the patches read while releasing is set; origin is the player's position
    /// at the moment the pulse fires.
    /// </summary>
    private static float radius;
    private static Vector3 origin;

    /// <summary>Skips the next-attack cost postfix while a cost is being quoted.</summary>
    private static bool SkipNextAttackCost(Attack __0) => !ReferenceEquals(__0, costProbe);
    /// <summary>
    /// With no quote running, this returns true and leaves __result alone. During a quote it sets
    /// the ready result to false and returns false, so the quoted swing is priced as uncharged.
    /// </summary>
    private static bool QuoteUncharged(ref bool __result)
    {
        if (costProbe == null) return true;
        __result = false;
        return false;
    }

    /// <summary>Applies the pulse geometry to the attack being released.</summary>
    private static void RestorePulseGeometry(Attack __instance)
    {
        // Only the attack fired by Pulse is changed; all other melee attacks keep their own
        // values.
        if (!ReferenceEquals(__instance, releasing)) return;
        __instance.m_attackRange = radius;
        __instance.m_attackAngle = 360f;
        // The ray width grows with the radius but never falls below 0.16. Radius 5 gives 5 ×
        // sin(0.0349) ≈ 0.175, while radius 3 gives about 0.105 and is raised to 0.16.
        __instance.m_attackRayWidth = Mathf.Max(0.16f, radius * Mathf.Sin(0.034906585f));
        __instance.m_attackRayWidthCharExtra = 0f;
    }

    /// <summary>Accepts only hit points inside the horizontal pulse circle.</summary>
    private static bool InsideRadius(Attack __instance, Vector3 __3)
    {
        // Attacks other than the pulse accept every hit point unchanged.
        if (!ReferenceEquals(__instance, releasing)) return true;
        Vector3 delta = __3 - origin;
        // Height is ignored, and squared distances are compared so no square root is needed. With
        // origin (0,0,0) and radius 5, the point (3,10,4) gives 9 + 16 = 25 and is accepted, while
        // (4,0,4) gives 32 and is rejected.
        return delta.x * delta.x + delta.z * delta.z <= radius * radius;
    }
    private static HarmonyMethod Hook(string name) => new(Method(typeof(CycloneMelee), name));
    /// <summary>
    /// An empty signature passes null, so DeclaredMethod matches by name only; a lookup that finds
    /// nothing throws instead of returning null.
    /// </summary>
    private static System.Reflection.MethodInfo Method(Type type, string name, params Type[] signature) =>
        AccessTools.DeclaredMethod(type, name, signature.Length == 0 ? null : signature)
        ?? throw new MissingMethodException(type.FullName, name);

    /// <summary>Installs the Cyclone melee patches.</summary>
    internal static bool Initialize(ManualLogSource log) => Plugin.Install(log, "cyclone-melee", "Cyclone native melee pulses", harmony =>
    {
        MethodInfo prepare = Method(typeof(CycloneMelee), nameof(Prepare));
        // Prepare's parameters after the leading Attack are the parameter types of the
        // Attack.Start overload, so the stub's own signature picks which overload is copied.
        Type[] signature = prepare.GetParameters().Skip(1).Select(parameter => parameter.ParameterType).ToArray();
        MethodInfo start = Method(typeof(Attack), nameof(Attack.Start), signature);
        // A null target with virtual calls enabled gives delegates that take the Attack instance
        // as their first argument.
        release = AccessTools.MethodDelegate<Action<Attack>>(Method(typeof(Attack), "OnAttackTrigger"), null, true);
        stamina = AccessTools.MethodDelegate<Func<Attack, float>>(Method(typeof(Attack), "GetAttackStamina"), null, true);
        Assembly pov = Plugin.PovAssembly;
        // The passive tree types are loaded with throwOnError set, so a missing type aborts
        // installation.
        Type context = pov.GetType("PassiveTree.HitContext", true), tag = pov.GetType("PassiveTree.HitTag", true);
        MethodInfo push = Method(context, "Push", tag), pop = Method(context, "Pop", tag);
        ParameterExpression token = Expression.Parameter(typeof(int));
        // The Area enum constant is typed as the tag type and passed to Push, and the result is
        // converted to int so callers need no reference to the tag type.
        enterArea = Expression.Lambda<Func<int>>(Expression.Convert(Expression.Call(push, Expression.Constant(Enum.Parse(tag, "Area"), tag)), typeof(int))).Compile();
        // The int token is converted back to the tag type before Pop is called.
        leaveArea = Expression.Lambda<Action<int>>(Expression.Call(pop, Expression.Convert(token, tag)), token).Compile();
        actionOverride = AccessTools.StaticFieldRefAccess<int>(AccessTools.DeclaredField(context, "ActionOverride") ?? throw new MissingFieldException(context.FullName, "ActionOverride"));
        // The reverse patch gives Prepare the body of Attack.Start as rewritten by
        // InitializationOnly, so a call to Prepare runs only the initialization on the given
        // attack.
        Harmony.ReversePatch(start, new HarmonyMethod(prepare), Method(typeof(CycloneMelee), nameof(InitializationOnly)));
        Type cost = pov.GetType("PassiveTree.NextAttack+Cost", true);
        // SkipNextAttackCost is attached to the passive tree's next-attack cost postfix so that a
        // quote can be told apart from a real attack.
        CombatPatchSafety.Patch(harmony, Method(cost, "Postfix", typeof(Attack), typeof(float).MakeByRefType()), Hook(nameof(SkipNextAttackCost)));
        Type charged = pov.GetType("PassiveTree.ChargedAttacks", true);
        CombatPatchSafety.Patch(harmony, Method(charged, "get_Ready"), Hook(nameof(QuoteUncharged)));
        HarmonyMethod restore = Hook(nameof(RestorePulseGeometry));
        // Lowest priority puts this patch after other patches of its kind on DoMeleeAttack, so the
        // pulse geometry is applied after theirs.
        restore.priority = Priority.Last;
        CombatPatchSafety.Patch(harmony, Method(typeof(Attack), "DoMeleeAttack"), restore);
        CombatPatchSafety.Patch(harmony, Method(typeof(Attack), "AddHitPoint"), Hook(nameof(InsideRadius)));
    });

    /// <summary>Prepares one native melee action for the equipped weapon.</summary>
    internal static Attack NewAction(Player player, ItemDrop.ItemData weapon)
    {
        // Any non-blank ammunition type rejects the weapon.
        if (!string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType))
            throw new InvalidOperationException("Cyclone requires a melee weapon without ammunition.");
        // These settings make a flat horizontal sweep: full-circle angle, no vertical aim
        // allowance, several hits allowed, and per-hit damage lowering turned off.
        Attack attack = new()
        {
            m_attackType = Attack.AttackType.Horizontal,
            m_attackAnimation = "VWG_GemActiveCyclone",
            m_attackOriginJoint = "",
            m_attackAngle = 360f,
            m_attackHeight = 0.22f,
            m_attackHeightChar1 = .6f,
            m_attackHeightChar2 = -.3f,
            m_maxYAngle = 0f,
            m_multiHit = true,
            m_lowerDamagePerHit = false
        };
        // Prepare runs Attack.Start's initialization with the player's components, no previous
        // attack, and zero elapsed and draw time. A false result can only come from a native early
        // return before the cut point.
        if (!Prepare(attack, player, player.GetComponent<Rigidbody>(), player.GetComponent<ZSyncAnimation>(),
            player.GetComponentInChildren<CharacterAnimEvent>(), player.GetComponent<VisEquipment>(), weapon,
            previous: null, elapsed: 0f, draw: 0f))
            throw new InvalidOperationException("Valheim rejected Cyclone pulse initialization.");
        return attack;
    }
    /// <summary>Quotes the stamina cost of one swing at the given base cost.</summary>
    internal static float CostPerSecond(Attack quote, float baseCost)
    {
        // costProbe is set first so the patched cost and charge hooks recognise this attack during
        // the stamina call.
        costProbe = quote;
        // The base cost sits in the attack only for this call. The finally block resets it to 0
        // and clears the probe even if the call throws.
        quote.m_attackStamina = baseCost;
        try { return stamina(quote); }
        finally { quote.m_attackStamina = 0f; costProbe = null; }
    }

    /// <summary>
    /// Fires one native melee pulse. The new attack's damage is scaled by effectiveness and its
    /// range set to the resolved radius, then OnAttackTrigger runs with the static pulse state and
    /// the passive tree context set around it.
    /// </summary>
    internal static void Pulse(Player player, ItemDrop.ItemData weapon, int rank, float effectiveness, float resolvedRadius, ResolvedSupports supports)
    {
        Attack attack = NewAction(player, weapon);
        attack.m_damageMultiplier = effectiveness;
        attack.m_attackRange = resolvedRadius;
        AttackSupportDamage.Track(attack, CycloneChannel.PrefabId, rank, weapon, supports, false);
        // The current action override and the token from pushing the Area tag are saved first, so
        // the finally block can put both back.
        int previous = actionOverride(), area = enterArea();
        // Each pulse takes the next id from actionId: the first pulse gets int.MinValue, the next
        // int.MinValue + 1, and so on.
        actionOverride() = actionId++;
        // RestorePulseGeometry and InsideRadius read these statics during the release call, which
        // is why they are set just before it.
        radius = resolvedRadius;
        origin = player.transform.position;
        releasing = attack;
        try { release(attack); }
        finally
        {
            // releasing is cleared first so the patches leave later attacks alone; the override
            // and the area tag are then restored.
            releasing = null;
            actionOverride() = previous;
            leaveArea(area);
        }
    }

    /// <summary>
    /// Starts at the lowest int and increases by one per pulse.
    /// </summary>
    private static int actionId = int.MinValue;
}

/// <summary>Renders a copy of the player's rig and weapon turned by the Cyclone spin phase.</summary>
[DefaultExecutionOrder(10000)]
internal sealed class CyclonePose : MonoBehaviour
{
    private static ManualLogSource log;
    private static AccessTools.FieldRef<Humanoid, VisEquipment> equipment;
    private static AccessTools.FieldRef<VisEquipment, GameObject> rightItem;
    private static AccessTools.FieldRef<Character, Animator> playerAnimator;
    /// <summary>
    /// The single rig currently shown; Begin stops it before building a new one.
    /// </summary>
    private static CyclonePose active;

    /// <summary>Binds the private fields the render rig reads.</summary>
    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        try
        {
            // If any field is missing, FieldRefAccess throws, and the catch leaves rightItem null,
            // which makes Begin return at once.
            equipment = AccessTools.FieldRefAccess<Humanoid, VisEquipment>("m_visEquipment");
            playerAnimator = AccessTools.FieldRefAccess<Character, Animator>("m_animator");
            rightItem = AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
            log.LogInfo("VWG Cyclone animation initialized: render-only humanoid rig and weapon.");
        }
        catch (Exception error)
        {
            rightItem = null;
            log.LogWarning("VWG Cyclone animation unavailable: " + error.GetBaseException().Message);
        }
    }

    internal static void Begin(Player player, ItemDrop.ItemData weapon)
    {
        // rightItem is null when Initialize failed, so no rig is built.
        if (rightItem == null) return;
        // Only one rig is kept at a time.
        Stop();
        GameObject root = new("VWG Cyclone visual rig");
        // Complete clone construction before Awake, pose, skinning, and culling run.
        root.SetActive(false);
        CyclonePose pose = null;
        try
        {
            pose = root.AddComponent<CyclonePose>();
            pose.Build(player, weapon);
            // The first pose is applied before activation, so the copy appears already turned.
            pose.Refresh(CycloneChannel.Current(player).AngularPhase);
            root.SetActive(true);
            // active is set only after the rig is fully built and shown.
            active = pose;
            log.LogDebug("VWG Cyclone animation started (" + (pose.twoHanded ? "two-handed" : "one-handed") + " pose).");
        }
        catch (Exception error)
        {
            // Restore puts back any renderers already hidden and the animator culling mode;
            // Destroy then removes the partly built rig.
            if (pose) pose.Restore();
            Destroy(root);
            log.LogWarning("VWG Cyclone animation could not start: " + error.GetBaseException().Message);
        }
    }

    internal static void Stop()
    {
        // Unity's object truth test also skips a rig whose object was already destroyed.
        if (active) active.Remove();
    }

    /// <summary>
    /// Maps each source transform under the player's Visual root to its copy under this rig. Only
    /// transforms used by copied renderers or posed bones, plus their parents, are added.
    /// </summary>
    private readonly Dictionary<Transform, Transform> bones = new();
    /// <summary>
    /// Each source renderer with its copy (null for unsupported weapon renderers) and the
    /// forceRenderingOff value it had before the rig hid it.
    /// </summary>
    private readonly List<(Renderer Source, Renderer Copy, bool OriginalForce)> renderers = new();
    private MaterialPropertyBlock properties;
    private Player player;
    private Animator animator;
    /// <summary>
    /// The saved culling mode, with changedCulling telling Restore whether it must be put back;
    /// restored makes Restore run only once.
    /// </summary>
    private AnimatorCullingMode culling;
    private bool changedCulling, restored;
    /// <summary>
    /// visual is the player's Visual root. chest and the arm bones are copies that Refresh rotates
    /// after copying the pose.
    /// </summary>
    private Transform visual, chest, upperArm, forearm, hand;
    private VisEquipment visEquipment;
    private GameObject weaponVisual;
    private bool twoHanded;

    private void Build(Player owner, ItemDrop.ItemData weapon)
    {
        this.player = owner;
        visual = owner.GetVisual()?.transform;
        animator = playerAnimator(owner);
        visEquipment = equipment(owner);
        weaponVisual = visEquipment ? rightItem(visEquipment) : null;
        // The rig needs a humanoid animator and a weapon instance that lives under the Visual
        // root.
        if (!visual || !animator || !animator.isHuman || !weaponVisual || !weaponVisual.transform.IsChildOf(visual))
            throw new InvalidOperationException("Expected a humanoid Visual rig with a visible right-hand weapon.");
        twoHanded = weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
        // Chest falls back to Spine when the avatar has no Chest bone.
        chest = Map(animator.GetBoneTransform(HumanBodyBones.Chest) ?? animator.GetBoneTransform(HumanBodyBones.Spine));
        upperArm = Map(animator.GetBoneTransform(HumanBodyBones.RightUpperArm));
        forearm = Map(animator.GetBoneTransform(HumanBodyBones.RightLowerArm));
        hand = Map(animator.GetBoneTransform(HumanBodyBones.RightHand));
        // The weapon must hang below the animator's right hand bone so that the copied hand
        // carries it.
        if (!weaponVisual.transform.IsChildOf(animator.GetBoneTransform(HumanBodyBones.RightHand)))
            throw new InvalidOperationException("The equipped weapon is outside the humanoid hand hierarchy.");
        properties = new MaterialPropertyBlock();
        // Inactive renderers are copied too, so they can be shown later if they become active.
        foreach (Renderer source in visual.GetComponentsInChildren<Renderer>(true)) CopyRenderer(source);
        // Build fails when no weapon renderer got a copy or when no skinned body renderer got one.
        if (!renderers.Any(pair => pair.Copy && pair.Source.transform.IsChildOf(weaponVisual.transform)))
            throw new InvalidOperationException("The equipped weapon has no supported mesh renderer.");
        if (!renderers.Any(pair => pair.Copy is SkinnedMeshRenderer))
            throw new InvalidOperationException("The body has no supported skinned mesh renderer.");
        // Rebuild each LOD group on the copy with the copied renderers.
        Dictionary<Renderer, Renderer> copies = renderers.Where(pair => pair.Copy)
            .ToDictionary(pair => pair.Source, pair => pair.Copy);
        // At each LOD level, source renderers without a copy are dropped and the rest are replaced
        // by their copies. A new group with the same reference point and size then goes on the
        // matching copied transform.
        foreach (LODGroup group in visual.GetComponentsInChildren<LODGroup>(true))
        {
            LOD[] levels = group.GetLODs();
            for (int level = 0; level < levels.Length; level++)
                levels[level].renderers = levels[level].renderers
                    .Where(source => source && copies.ContainsKey(source))
                    .Select(source => copies[source])
                    .ToArray();
            LODGroup copy = Map(group.transform).gameObject.AddComponent<LODGroup>();
            copy.localReferencePoint = group.localReferencePoint;
            copy.size = group.size;
            copy.SetLODs(levels);
        }
        // The culling mode is saved and set to always animate, so the source bones that the copy
        // reads keep moving while the source renderers are hidden.
        culling = animator.cullingMode;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        changedCulling = true;
        // Hide the original renderers while the copy is shown.
        foreach (var pair in renderers) pair.Source.forceRenderingOff = true;
    }

    private Transform Map(Transform source)
    {
        // Only transforms under the Visual root can be mapped; a missing bone, or one outside it,
        // throws.
        if (!source || !source.IsChildOf(visual)) throw new InvalidOperationException("A render bone is missing or outside the Visual rig.");
        // A transform that is already mapped returns its existing copy, so shared bones are copied
        // once.
        if (bones.TryGetValue(source, out Transform mapped)) return mapped;
        // The Visual root maps under this rig's own transform. Any other transform first maps its
        // parent, recursing up to the root.
        Transform parent = ReferenceEquals(source, visual) ? transform : Map(source.parent);
        mapped = new GameObject(source.name).transform;
        mapped.gameObject.layer = source.gameObject.layer;
        // worldPositionStays is false, so the new transform keeps an identity local pose until
        // Refresh sets the real pose.
        mapped.SetParent(parent, false);
        bones.Add(source, mapped);
        return mapped;
    }

    /// <summary>
    /// Copies a skinned renderer, or a mesh renderer with a mesh filter, onto the mapped transform
    /// with the same mesh, materials, shadow settings and property blocks.
    /// </summary>
    private void CopyRenderer(Renderer source)
    {
        Renderer copy;
        if (source is SkinnedMeshRenderer skinned && skinned.sharedMesh)
        {
            SkinnedMeshRenderer clone = Map(source.transform).gameObject.AddComponent<SkinnedMeshRenderer>();
            clone.sharedMesh = skinned.sharedMesh;
            // Every bone slot is mapped in order so the mesh's bone weights still line up; empty
            // slots stay null.
            clone.bones = skinned.bones.Select(bone => bone ? Map(bone) : null).ToArray();
            clone.rootBone = skinned.rootBone ? Map(skinned.rootBone) : null;
            clone.localBounds = skinned.localBounds;
            clone.quality = skinned.quality;
            // updateWhenOffscreen keeps the clone's skinning and bounds current even when it is
            // out of view.
            clone.updateWhenOffscreen = true;
            copy = clone;
        }
        else if (source is MeshRenderer && source.TryGetComponent<MeshFilter>(out MeshFilter filter) && filter.sharedMesh)
        {
            GameObject gameObject = Map(source.transform).gameObject;
            gameObject.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            copy = gameObject.AddComponent<MeshRenderer>();
        }
        else
        {
            // Unsupported weapon renderers are tracked without a copy.
            if (source.transform.IsChildOf(weaponVisual.transform)) renderers.Add((source, null, source.forceRenderingOff));
            // Unsupported weapon renderers are hidden with the rest at the end of Build but get no
            // copy. Unsupported body renderers are not recorded, so they stay visible.
            return;
        }
        copy.sharedMaterials = source.sharedMaterials;
        copy.shadowCastingMode = source.shadowCastingMode;
        copy.receiveShadows = source.receiveShadows;
        copy.renderingLayerMask = source.renderingLayerMask;
        // The renderer-wide property block is copied first, then each material slot's block only
        // when it holds values.
        source.GetPropertyBlock(properties);
        copy.SetPropertyBlock(properties);
        for (int index = 0; index < copy.sharedMaterials.Length; index++)
        {
            source.GetPropertyBlock(properties, index);
            if (!properties.isEmpty) copy.SetPropertyBlock(properties, index);
        }
        renderers.Add((source, copy, source.forceRenderingOff));
    }

    /// <summary>
    /// DefaultExecutionOrder 10000 runs this after the LateUpdate of default-order scripts, so it
    /// reads the bone pose after their changes.
    /// </summary>
    private void LateUpdate()
    {
        // Remove the rig as soon as the channel ends.
        CycloneChannel channel = player ? CycloneChannel.Current(player) : null;
        if (channel == null) { Remove(); return; }
        try
        {
            // The copy stays valid only while the same weapon instance is still attached; a swap
            // or a destroyed weapon removes the rig.
            if (!weaponVisual || !visEquipment || !ReferenceEquals(rightItem(visEquipment), weaponVisual))
                throw new InvalidOperationException("The equipped render attachment changed.");
            Refresh(channel.AngularPhase);
        }
        catch (Exception error)
        {
            log.LogWarning("VWG Cyclone animation stopped: " + error.GetBaseException().Message);
            Remove();
        }
    }

    private void Refresh(float phase)
    {
        Vector3 origin = player.transform.position;
        // The rig root turns to the absolute spin phase about world up, and delta is the turn from
        // the player's facing to that phase.
        Quaternion rotation = Quaternion.AngleAxis(phase, Vector3.up);
        Quaternion delta = rotation * Quaternion.Inverse(player.transform.rotation);
        transform.SetPositionAndRotation(origin, rotation);
        // Map adds each parent before its children, so parents update first.
        foreach (var pair in bones)
        {
            Transform source = pair.Key, bone = pair.Value;
            if (ReferenceEquals(source, visual))
            {
                // Only the Visual root copy is turned about the player's position; its children
                // copy local poses and follow it. With the player facing +z and a phase of 90, a
                // point 1 m in front of the player ends 1 m along +x.
                bone.SetPositionAndRotation(origin + delta * (source.position - origin), delta * source.rotation);
                // lossyScale can be used directly because the root copy's parent is this rig,
                // which is never scaled.
                bone.localScale = source.lossyScale;
            }
            else
            {
                bone.SetLocalPositionAndRotation(source.localPosition, source.localRotation);
                bone.localScale = source.localScale;
            }
        }
        Quaternion correction = transform.rotation;
        // Conjugating by the rig rotation applies the fixed chest twist in the spinning frame, so
        // the lean is the same relative to the spin at every phase.
        chest.rotation = correction * Quaternion.Euler(13f, -27f, -9f) * Quaternion.Inverse(correction) * chest.rotation;
        // Two-handed weapons keep the copied arm pose.
        if (!twoHanded)
        {
            // The upper arm is aimed first because turning it moves the forearm and hand; the
            // forearm is then aimed at its own target.
            AimBone(upperArm, forearm, correction * new Vector3(.85f, -.30f, .45f));
            AimBone(forearm, hand, correction * new Vector3(.92f, .24f, .18f));
        }
        // Each copy follows its source's enabled and active state, but stays off if the source was
        // already forced off before the rig hid it.
        foreach ((Renderer Source, Renderer Copy, bool OriginalForce) in renderers)
            if (Copy) Copy.enabled = !OriginalForce && Source.enabled && Source.gameObject.activeInHierarchy;
    }

    private static void AimBone(Transform joint, Transform next, Vector3 direction)
    {
        Vector3 current = next.position - joint.position;
        // When the two joints are under about 3 mm apart, the direction is too short to use and
        // the joint is left unchanged.
        if (current.sqrMagnitude > .00001f) joint.rotation = Quaternion.FromToRotation(current, direction) * joint.rotation;
    }

    private void Remove()
    {
        if (ReferenceEquals(active, this)) active = null;
        // Deactivating hides the copy at once, because Destroy only takes effect later.
        gameObject.SetActive(false);
        Restore();
        Destroy(gameObject);
        log.LogDebug("VWG Cyclone animation restored native rendering.");
    }

    private void Restore()
    {
        // The restored flag makes restoration run once, whether it is reached from Remove, from
        // Begin's failure path or from OnDestroy.
        if (restored) return;
        restored = true;
        try
        {
            // Source renderers destroyed in the meantime are skipped.
            foreach (var pair in renderers) if (pair.Source) pair.Source.forceRenderingOff = pair.OriginalForce;
            if (changedCulling && animator) animator.cullingMode = culling;
        }
        catch (Exception error)
        {
            log.LogWarning("VWG Cyclone animation restoration failed: " + error.GetBaseException().Message);
        }
    }

    /// <summary>
    /// This also restores the originals when the rig is destroyed some other way.
    /// </summary>
    private void OnDestroy() => Restore();
}

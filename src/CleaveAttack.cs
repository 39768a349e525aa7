/*
 * Adds a Cleave active skill on top of the game's own melee attack pipeline. TryStart stores a
 * pending Cast in the static request and asks the player to start an attack. GetRequestedAttack
 * then builds a wide horizontal Attack for that request and registers it in Live. Harmony prefixes
 * on Attack.Start refuse every other attack while the request is pending. Prefixes on
 * Attack.OnAttackTrigger let only the first trigger of a cleave run, inside an Area hit context
 * that a finalizer pops again. CleaveSweep draws a fading crescent on that first swing,
 * CombatHitObservation wraps one damage dispatch with IL calls, and CombatPatchSafety records,
 * rolls back and quarantines patched methods.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

namespace ValheimWeaponGems {
    internal static class CleaveAttack {
        internal const string PrefabId = "VWG_GemActiveCleave";
        const float Stamina = 14f;
        const float SweepAngle = 180f;
        static ManualLogSource log;
        static bool ready;
        /// <summary>
        /// Pending cast, set only while TryStart is inside player.StartAttack; the finally block
        /// clears it, so it never outlives that call.
        /// </summary>
        static Cast request;
        /// <summary>
        /// Maps each Attack built by GetRequestedAttack to its cast. Keys are held weakly, so an
        /// entry goes away with its Attack and nothing removes entries explicitly.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, Cast> Live = new ConditionalWeakTable<Attack, Cast>();
        /// <summary>
        /// Built when the patches install: enterArea calls Push with the Area tag and returns its
        /// result as an int, and leaveArea hands such an int back to Pop.
        /// </summary>
        static Func<int> enterArea;
        static Action<int> leaveArea;
        /// <summary>
        /// Triggered is set by the first OnAttackTrigger of this cast; SweepShown keeps the
        /// crescent to one per cast and is only set after Triggered.
        /// </summary>
        sealed class Cast { internal Player Player; internal ItemDrop.ItemData Weapon; internal int Rank; internal ResolvedSupports Supports; internal bool Triggered, SweepShown; }
        /// <summary>
        /// Harmony __state carried from FirstRelease to its finalizer; Entered stays false whenever
        /// no Push happened, so nothing is popped.
        /// </summary>
        struct ReleaseScope { internal bool Entered; internal int Previous; }
        internal static void Initialize(ManualLogSource logger) {
            log = logger;
            ready = Plugin.Install(log, "cleave", "Cleave native melee attack", harmony => {
                var start = AccessTools.DeclaredMethod(typeof(Attack), "Start");
                var trigger = AccessTools.DeclaredMethod(typeof(Attack), "OnAttackTrigger", Type.EmptyTypes);
                // Both targets are checked by return type, so a changed signature throws here,
                // fails Install and triggers its rollback rather than patching an unexpected
                // method.
                if (start?.ReturnType != typeof(bool) || trigger?.ReturnType != typeof(void)) throw new MissingMethodException("Attack.Start or Attack.OnAttackTrigger");
                var contextType = Plugin.PovAssembly.GetType("PassiveTree.HitContext", true);
                var tagType = Plugin.PovAssembly.GetType("PassiveTree.HitTag", true);
                var push = AccessTools.DeclaredMethod(contextType, "Push", new[] { tagType }) ?? throw new MissingMethodException(contextType.FullName, "Push");
                var pop = AccessTools.DeclaredMethod(contextType, "Pop", new[] { tagType });
                if (pop == null) throw new MissingMethodException(contextType.FullName, "Pop");
                var tag = Expression.Parameter(typeof(int));
                // Expression.Call with only a MethodInfo accepts static methods alone, so a
                // non-static Push or Pop throws here and the cleave stays unavailable.
                enterArea = Expression.Lambda<Func<int>>(Expression.Convert(Expression.Call(push, Expression.Constant(Enum.Parse(tagType, "Area"), tagType)), typeof(int))).Compile();
                leaveArea = Expression.Lambda<Action<int>>(Expression.Call(pop, Expression.Convert(tag, tagType)), tag).Compile();
                harmony.Patch(start, prefix: new HarmonyMethod(typeof(CleaveAttack), nameof(OnlyRequestedAttack)));
                harmony.Patch(trigger, prefix: new HarmonyMethod(typeof(CleaveAttack), nameof(FirstRelease)), finalizer: new HarmonyMethod(typeof(CleaveAttack), nameof(RestoreReleaseContext)));
            });
            // The sweep visual reads BeginSweepVisual, so it is installed only after the cleave
            // patches succeeded.
            if (ready) CleaveSweep.Initialize(log); }
        /// <summary>
        /// Accepts only one- or two-handed swords and axes whose primary attack is Horizontal, has
        /// a positive range and names an animation; a null item or null attack gives false.
        /// </summary>
        internal static bool SupportsWeapon(ItemDrop.ItemData item) {
            var shared = item?.m_shared; var attack = shared?.m_attack;
            return shared != null && (shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon)
                && (shared.m_skillType == Skills.SkillType.Swords || shared.m_skillType == Skills.SkillType.Axes) && attack != null
                && attack.m_attackType == Attack.AttackType.Horizontal && attack.m_attackRange > 0f && !string.IsNullOrEmpty(attack.m_attackAnimation); }
        /// <summary>
        /// request == null refuses a nested start while another cleave is still inside StartAttack.
        /// </summary>
        internal static bool CanStart(ItemDrop.ItemData weapon) { return ready && StaffBasicAttack.AttackSelectionReady && request == null && SupportsWeapon(weapon); }
        internal static bool IsCast(Attack attack) { return attack != null && Live.TryGetValue(attack, out _); }
        /// <summary>
        /// Returns true at most once per cast and only after its first trigger; an untracked
        /// attack, an untriggered cast or a second call gives false.
        /// </summary>
        internal static bool BeginSweepVisual(Attack attack, out Player player) {
            player = null;
            if (!Live.TryGetValue(attack, out var cast) || !cast.Triggered || cast.SweepShown) return false;
            cast.SweepShown = true;
            player = cast.Player;
            return player != null; }
        /// <summary>
        /// P0 prints the multiplier as a whole percentage, for example 1.5 as 150%.
        /// </summary>
        internal static string Describe(int rank) { return $"Active Skill Gem · Attack · Melee · Area\n\nSkill Level: {rank}\n"
            + $"Weapon Damage: {SocketGemKinds.Cleave.At(rank):P0}\nBase Stamina Cost: {Stamina:0}\n"
            + "Sweeps a frontal area with a compatible sword or axe."; }
        internal static void TryStart(Player player, ItemDrop.ItemData weapon, int rank) {
            if (!CanStart(weapon)) return;
            try {
                // Only added cold, added lightning and increased area supports count for this
                // skill.
                var supports = ResolvedSupports.Resolve(weapon, PrefabId, support =>
                    support == SocketGemKinds.AddedCold || support == SocketGemKinds.AddedLightning || support == SocketGemKinds.IncreasedArea);
                // Must be set before StartAttack, because GetRequestedAttack and
                // OnlyRequestedAttack read it during that call.
                request = new Cast { Player = player, Weapon = weapon, Rank = rank, Supports = supports };
                if (player.StartAttack(null, false)) log.LogInfo($@"VWG Cleave rank {rank} started with {weapon.m_dropPrefab.name} Q{weapon.m_quality}, {SocketGemKinds.Cleave.At(rank):P0} weapon damage and {Stamina:0} base stamina. Linked Supports: {supports.FlatCold:0.##} Frost, {supports.FlatLightning:0.##} Lightning, {supports.IncreasedArea:P0} increased area.");
            } catch (Exception e) { log.LogWarning($"VWG Cleave could not start: {e.GetBaseException().Message}"); } finally { request = null; } }
        /// <summary>
        /// Returns null unless the pending request names this caster and weapon, so ordinary
        /// attacks keep their normal path.
        /// </summary>
        internal static Attack GetRequestedAttack(Humanoid caster, ItemDrop.ItemData weapon) {
            var cast = request;
            if (cast == null || cast.Player != caster || cast.Weapon != weapon) return null;
            var source = weapon.m_shared.m_attack;
            // When the source has more than one chain level or random animation, a 0 suffix is
            // added, so an animation X is played as X0.
            var animation = source.m_attackChainLevels > 1 || source.m_attackRandomAnimations > 1 ? source.m_attackAnimation + "0" : source.m_attackAnimation;
            // Built fresh, not cloned: only origin joint, height, offset and ray width come from
            // the weapon. The angle is fixed at 180°, the range is scaled by the area support, and
            // multi-hit is on with per-hit lowering off.
            var attack = new Attack {
                m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = animation,
                m_attackOriginJoint = source.m_attackOriginJoint, m_attackHeight = source.m_attackHeight, m_attackOffset = source.m_attackOffset,
                m_attackRange = cast.Supports.AreaRadius(source.m_attackRange), m_attackRayWidth = source.m_attackRayWidth, m_attackAngle = SweepAngle,
                m_multiHit = true, m_lowerDamagePerHit = false,
                m_attackStamina = Stamina, m_damageMultiplier = SocketGemKinds.Cleave.At(cast.Rank)
            };
            // Registering here is what makes OnlyRequestedAttack let this attack through
            // Attack.Start and FirstRelease treat it as a cleave.
            Live.Add(attack, cast);
            AttackSupportDamage.Track(attack, PrefabId, cast.Rank, weapon, cast.Supports, false);
            return attack; }
        /// <summary>
        /// Prefix on Attack.Start. While a request is pending for this humanoid, any attack not in
        /// Live is refused: the original is skipped and reports false. Other characters, and any
        /// time with no request, pass through unchanged.
        /// </summary>
        static bool OnlyRequestedAttack(Attack __instance, Humanoid __0, ref bool __result) {
            if (request == null || request.Player != __0 || IsCast(__instance)) return true;
            __result = false;
            return false; }
        /// <summary>
        /// Prefix on OnAttackTrigger. Attacks not in Live run untouched, and __state stays default
        /// so the finalizer does nothing.
        /// </summary>
        static bool FirstRelease(Attack __instance, out ReleaseScope __state) {
            __state = default;
            if (!Live.TryGetValue(__instance, out var cast)) return true;
            // Later triggers of the same cleave skip the original, so its release logic runs once
            // per cast.
            if (cast.Triggered) return false;
            cast.Triggered = true;
            // Pushed before the original runs, so hits produced during the trigger see the Area
            // tag.
            __state.Previous = enterArea();
            __state.Entered = true;
            return true; }
        /// <summary>
        /// A Harmony finalizer runs even when the original throws or was skipped, so the Area push
        /// is always popped.
        /// </summary>
        static void RestoreReleaseContext(ReleaseScope __state) { if (__state.Entered) leaveArea(__state.Previous); }
    }
    internal sealed class CleaveSweep : MonoBehaviour {
        /// <summary>
        /// Used both as the fade time in seconds and as the fraction of reach that the inner edge
        /// is pulled in at the arc's middle.
        /// </summary>
        const float Lifetime = .28f;
        const int Segments = 28;
        const int Across = 5;
        /// <summary>
        /// Five bands run from the inner edge (0) to the outer edge (1). Their opacities are zero
        /// at both edges and peak at the 0.93 band, which gives the crescent a soft rim.
        /// </summary>
        static readonly float[] Bands = { 0, .48f, .78f, .93f, 1 };
        static readonly float[] Opacities = { 0, .14f, .29f, .63f, 0 };
        delegate void MeleeDirection(Attack attack, out Transform origin, out Vector3 forward);
        /// <summary>
        /// warned keeps the failure warning to a single log line per session.
        /// </summary>
        static MeleeDirection direction; static ManualLogSource log; static bool warned;
        Mesh mesh; Color32[] colors; byte[] initialOpacity; float started;
        internal static void Initialize(ManualLogSource logger) {
            log = logger;
            Plugin.Install(log, "cleave-sweep", "Cleave sweep visual", harmony => {
                var meleeAttack = AccessTools.DeclaredMethod(typeof(Attack), "DoMeleeAttack", Type.EmptyTypes);
                var getDirection = AccessTools.DeclaredMethod(typeof(Attack), "GetMeleeAttackDir", new[] { typeof(Transform).MakeByRefType(), typeof(Vector3).MakeByRefType() });
                if (meleeAttack?.ReturnType != typeof(void) || getDirection?.ReturnType != typeof(void)) throw new MissingMethodException("Attack.DoMeleeAttack or Attack.GetMeleeAttackDir");
                direction = AccessTools.MethodDelegate<MeleeDirection>(getDirection);
                // Priority.Last runs this prefix after other prefixes, just before DoMeleeAttack
                // itself.
                var before = new HarmonyMethod(typeof(CleaveSweep), nameof(BeforeSwing)) { priority = Priority.Last };
                harmony.Patch(meleeAttack, prefix: before); }); }
        /// <summary>
        /// Builds the crescent only for a cleave's first triggered swing; every other melee attack
        /// returns straight away.
        /// </summary>
        static void BeforeSwing(Attack __instance) {
            if (!CleaveAttack.BeginSweepVisual(__instance, out var player)) return;
            GameObject visual = null;
            try {
                var material = Graphic.defaultGraphicMaterial;
                // A missing or unsupported shader, or the engine's error shader, throws so the
                // catch logs once and no broken mesh is left.
                if (material == null || material.shader == null || !material.shader.isSupported || material.shader.name == "Hidden/InternalErrorShader")
                    throw new InvalidOperationException("The native transparent UI material is unavailable.");
                // Uses the game's own origin and direction for this attack, so the crescent lines
                // up with the hit sweep.
                direction(__instance, out var origin, out var forward);
                var center = origin.position + Vector3.up * __instance.m_attackHeight + player.transform.right * __instance.m_attackOffset;
                visual = new GameObject("VWG Cleave sweep");
                visual.transform.SetPositionAndRotation(center, Quaternion.LookRotation(forward, Vector3.up));
                visual.AddComponent<CleaveSweep>().Build(material, __instance.m_attackRange, __instance.m_attackAngle);
                // Destroyed after Lifetime seconds; OnDestroy then frees the mesh.
                Destroy(visual, Lifetime);
            } catch (Exception e) {
                // A half-built visual is removed at once so a failed build leaves nothing behind.
                if (visual != null) Destroy(visual);
                if (!warned) { warned = true; log.LogWarning($"VWG Cleave sweep visual unavailable: {e.GetBaseException().Message}"); }
            } }
        /// <summary>
        /// The mesh is a grid of Segments+1 = 29 columns by Across = 5 bands, which gives 145
        /// vertices and 28*4*6 = 672 triangle indices.
        /// </summary>
        void Build(Material material, float reach, float arc) {
            var vertices = new Vector3[(Segments + 1) * Across]; var uvs = new Vector2[vertices.Length]; var triangles = new int[Segments * (Across - 1) * 6];
            colors = new Color32[vertices.Length]; initialOpacity = new byte[vertices.Length];
            for (var s = 0; s <= Segments; s++) {
                // ribbon is 0 at both ends of the arc and 1 at its middle; it shapes width, height
                // and opacity.
                var along = s / (float)Segments; var ribbon = Mathf.Sin(along * Mathf.PI);
                // For a 180° arc, angle runs from -90° to +90° around the local forward (z) axis.
                var angle = (along - .5f) * arc * Mathf.Deg2Rad; var horizontal = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
                // The outer edge reaches 0.82 of reach at the ends and the full reach at the
                // middle.
                var radius = reach * (.82f + .18f * ribbon);
                for (int a = 0; a < Across; a++) {
                    int v = s * Across + a; float across = Bands[a];
                    // The inner band at the middle is pulled in by 0.28 of reach, so it sits at
                    // 0.72 of reach; the outer band rises to 0.11 units.
                    vertices[v] = horizontal * (radius - reach * Lifetime * ribbon * (1 - across)) + Vector3.up * (.11f * across * ribbon);
                    uvs[v] = new Vector2(.5f, .5f);
                    // At the middle, band 3 gets 255 * 0.63 * 1 ≈ 161; the square root keeps
                    // opacity high until close to the ends.
                    var opacity = (byte)Mathf.RoundToInt(255 * Opacities[a] * Mathf.Sqrt(Mathf.Max(0, ribbon)));
                    initialOpacity[v] = opacity;
                    // The two outer bands (0.93 and 1) are near white, and the inner bands a
                    // greyer tint.
                    colors[v] = across >= .9f ? new Color32(241, 244, 245, opacity) : new Color32(184, 194, 200, opacity); } }
            // Each quad joins bands a and a+1 of columns s and s+1 as two triangles.
            for (int s = 0; s < Segments; s++) for (int a = 0; a < Across - 1; a++) {
                int base0 = s * Across + a, t = (s * (Across - 1) + a) * 6;
                triangles[t] = base0; triangles[t+1] = base0 + 1; triangles[t+2] = base0 + Across;
                triangles[t+3] = base0 + 1; triangles[t+4] = base0 + Across + 1; triangles[t+5] = base0 + Across; }
            // MarkDynamic because Update rewrites the vertex colours every frame.
            mesh = new Mesh { name = "VWG Cleave crescent" }; mesh.MarkDynamic();
            mesh.vertices = vertices; mesh.uv = uvs; mesh.colors32 = colors; mesh.triangles = triangles;
            gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = gameObject.AddComponent<MeshRenderer>(); renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
            started = Time.time; }
        /// <summary>
        /// Alpha falls as the square of the remaining time. At half the lifetime it is 0.25, so an
        /// initial 161 becomes 40.
        /// </summary>
        void Update() {
            var remaining = 1 - Mathf.Clamp01((Time.time - started) / Lifetime);
            var alpha = remaining * remaining;
            for (int i = 0; i < colors.Length; i++) colors[i].a = (byte)Mathf.RoundToInt(initialOpacity[i] * alpha);
            mesh.colors32 = colors; }
        /// <summary>
        /// A mesh created in code is not destroyed with its GameObject, so it is freed here.
        /// </summary>
        void OnDestroy() { if (mesh != null) Destroy(mesh); }
    }
    /// <summary>
    /// Inserts a call before and a call after the one damage dispatch in a method's IL, passing the
    /// target, the hit and argument 0.
    /// </summary>
    internal static class CombatHitObservation {
        /// <summary>
        /// Matches a call to IDestructible.Damage(HitData).
        /// </summary>
        static bool Native(MethodInfo m)=>m!=null&&m.DeclaringType==typeof(IDestructible)&&m.Name=="Damage"&&m.ReturnType==typeof(void)&&m.GetParameters().Select(p=>p.ParameterType).SequenceEqual(new[]{typeof(HitData)});
        /// <summary>
        /// Matches a static Dispatch(IDestructible, HitData, object) on the named scenery
        /// protection type.
        /// </summary>
        static bool Protected(MethodInfo m)=>m!=null&&m.IsStatic&&m.DeclaringType?.FullName=="Beyond.Plugin.World.MirrorSceneryProtection"&&m.Name=="Dispatch"&&m.ReturnType==typeof(void)&&m.GetParameters().Select(p=>p.ParameterType).SequenceEqual(new[]{typeof(IDestructible),typeof(HitData),typeof(object)});
        /// <summary>
        /// Requires exactly one matching call or callvirt; zero or several throw, so no IL is
        /// changed.
        /// </summary>
        static int Site(System.Collections.Generic.IList<CodeInstruction> code){var sites=Enumerable.Range(0,code.Count).Where(i=>(code[i].opcode==System.Reflection.Emit.OpCodes.Call||code[i].opcode==System.Reflection.Emit.OpCodes.Callvirt)&&code[i].operand is MethodInfo m&&(Native(m)||Protected(m))).ToArray();if(sites.Length!=1)throw new InvalidOperationException($"Damage observation preflight: expected one native or protected dispatch, found {sites.Length}; no transformation emitted.");return sites[0];}
        /// <summary>
        /// Run before patching: it refuses quarantined methods and checks the method's current,
        /// already transpiled IL for exactly one dispatch site.
        /// </summary>
        internal static void Prevalidate(MethodBase target){CombatPatchSafety.RequireHealthy(target);Site(CombatPatchSafety.Instructions(target));}
        /// <summary>
        /// At the call the stack holds target, hit and, for Dispatch, the carrier. The prefix
        /// stores them in locals in reverse order, calls before(target, hit, arg0), keeps a
        /// non-void result, then reloads them. After the original call, after(target, hit, arg0[,
        /// result]) runs.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Inject(IEnumerable<CodeInstruction> input,ILGenerator generator,MethodInfo before,MethodInfo after){var code=input.Select(c=>new CodeInstruction(c)).ToList();int site=Site(code);var expected=(MethodInfo)code[site].operand;var target=generator.DeclareLocal(typeof(IDestructible));var hit=generator.DeclareLocal(typeof(HitData));var carrier=Protected(expected)?generator.DeclareLocal(typeof(object)):null;var result=before.ReturnType==typeof(void)?null:generator.DeclareLocal(before.ReturnType);var prefix=new List<CodeInstruction>();if(carrier!=null)prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc,carrier));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc,hit));
 prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc,target));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,target));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,hit));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,before));if(result!=null)prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Stloc,result));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,target));prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,hit));
 // Labels and exception blocks move to the first prefix instruction, so jumps to the dispatch now
 // run the prefix too. The postfix is inserted first so site still points at the call, and a final
 // scan checks that the same single dispatch survived.
 if(carrier!=null)prefix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,carrier));code[site].MoveLabelsTo(prefix[0]);code[site].MoveBlocksTo(prefix[0]);var postfix=new List<CodeInstruction>{new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,target),new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,hit),new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0)};if(result!=null)postfix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Ldloc,result));postfix.Add(new CodeInstruction(System.Reflection.Emit.OpCodes.Call,after));code.InsertRange(site+1,postfix);code.InsertRange(site,prefix);if(Site(code)!=site+prefix.Count||!Equals(code[site+prefix.Count].operand,expected))throw new InvalidOperationException("Damage dispatch was not preserved.");return code;}}
    /// <summary>
    /// Tracks which methods each Harmony id patched and quarantines methods whose rollback could
    /// not be verified.
    /// </summary>
    internal static class CombatPatchSafety {
        /// <summary>
        /// Current is PatchProcessor.GetCurrentInstructions with an int maximum-transpilers
        /// parameter, chosen by shape among its overloads.
        /// </summary>
        static readonly MethodInfo ProjectileHit=typeof(Projectile).GetMethod("OnHit",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance),ProjectileSetup=typeof(Projectile).GetMethod("Setup",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance),MeleeHit=typeof(Attack).GetMethod("DoMeleeAttack",BindingFlags.NonPublic|BindingFlags.Public|BindingFlags.Instance),Current=typeof(PatchProcessor).GetMethods().Single(m=>m.Name=="GetCurrentInstructions"&&m.GetParameters().Length==3&&m.GetParameters()[1].ParameterType==typeof(int));
        /// <summary>
        /// Blocked holds quarantined methods until restart; Touched maps each Harmony id to the
        /// methods patched through Patch.
        /// </summary>
        static readonly HashSet<MethodBase> Blocked=new HashSet<MethodBase>();static readonly Dictionary<string,HashSet<MethodBase>> Touched=new Dictionary<string,HashSet<MethodBase>>();
        internal static bool ProjectileHealthy=>Healthy(ProjectileHit);
        internal static bool MeleeHealthy=>Healthy(MeleeHit);
        /// <summary>
        /// True only when both projectile methods are healthy and each carries the named
        /// PassiveTree postfix.
        /// </summary>
        internal static bool NativeContinuationPath=>ProjectileHealthy&&Healthy(ProjectileSetup)&&HasPostfix(ProjectileSetup,"PassiveTree.ProjectileMods+Projectile_Setup")&&HasPostfix(ProjectileHit,"PassiveTree.ProjectileMods+Projectile_OnHit");
        static bool HasPostfix(MethodBase target,string owner){var info=Harmony.GetPatchInfo(target);return info!=null&&info.Postfixes.Any(p=>p.PatchMethod.DeclaringType?.FullName==owner&&p.PatchMethod.Name=="Postfix");}
        /// <summary>
        /// Returns the method's IL after all current transpilers; int.MaxValue means none are
        /// skipped.
        /// </summary>
        internal static List<CodeInstruction> Instructions(MethodBase method)=>(List<CodeInstruction>)Current.Invoke(null,new object[]{method,int.MaxValue,null});
        internal static bool Healthy(MethodBase method)=>method!=null&&!Blocked.Contains(method);
        internal static void RequireHealthy(MethodBase method){if(!Healthy(method))throw new InvalidOperationException($"Unsafe patch destination {method}; further VWG modifications blocked until restart.");}
        /// <summary>
        /// Records the target under this Harmony id before patching, so Rollback can find it even
        /// if Patch throws partway.
        /// </summary>
        internal static void Patch(Harmony h,MethodBase target,HarmonyMethod prefix=null,HarmonyMethod postfix=null,HarmonyMethod transpiler=null,HarmonyMethod finalizer=null){RequireHealthy(target);if(!Touched.TryGetValue(h.Id,out var methods))Touched[h.Id]=methods=new HashSet<MethodBase>();methods.Add(target);h.Patch(target,prefix,postfix,transpiler,finalizer);}
        /// <summary>
        /// Collects every method this id owns patches on, plus those recorded by Patch, then
        /// removes them one by one.
        /// </summary>
        internal static void Rollback(Harmony h,ManualLogSource log){
 var affected=new HashSet<MethodBase>(Harmony.GetAllPatchedMethods().Where(m=>Harmony.GetPatchInfo(m)?.Owners.Contains(h.Id)==true));
 if(Touched.TryGetValue(h.Id,out var known))affected.UnionWith(known);
 foreach(var m in affected){try{
 // Transpilers are removed first, then every remaining patch type owned by this id.
 h.Unpatch(m,HarmonyPatchType.Transpiler,h.Id);h.Unpatch(m,HarmonyPatchType.All,h.Id);
 if(Harmony.GetPatchInfo(m)?.Owners.Contains(h.Id)==true)throw new InvalidOperationException("Owner metadata remains after cleanup.");
 // Rebuilding the IL re-runs the remaining transpilers, so a failure there also quarantines the
 // method.
 Instructions(m);log.LogInfo($"VWG cleanup verified: {m.DeclaringType?.FullName}.{m.Name}; independent adapters may continue.");
 }catch(Exception e){Blocked.Add(m);log.LogError($"VWG patch destination quarantined: {m.DeclaringType?.FullName}.{m.Name}. Cleanup/revalidation failed: {e.GetBaseException().Message}. No further guarded VWG patches on this method; restart required.");}}}
    }
}

/*
 * Builds the Tornado Shot bow attack and produces its secondary arrows by hooking the native
 * projectile lifecycle through Harmony. TornadoShotAttack.Create turns a donor attack into a
 * single-arrow release and registers it. ModifyDamage then tags that attack's HitData,
 * Projectile.Setup turns the tag into a per-projectile Flight, and the native Ricochet, Spawn and
 * Inherit hooks hand the shared Root on to continuation arrows. When a primary arrow really
 * terminates, in OnHit or by its lifetime running out in FixedUpdate, one burst of secondary
 * arrows is spawned through the native continuation spawner. Claim allows at most one such burst
 * per Root. State lives in weak tables keyed by native objects, and thread-static scopes carry
 * context between nested hooks.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

internal static class TornadoShotAttack {
  internal const string PrefabId = "VWG_GemActiveTornadoShot";
  internal const int SecondaryCount = 3;

  /// <summary>
  /// Per-level stats. Effectiveness becomes the attack's damage multiplier, and Describe shows it
  /// times 100 as a percentage. Stamina is the cost of each release.
  /// </summary>
  internal readonly struct Rank {
    internal readonly float Effectiveness; internal readonly int Stamina;
    internal Rank(float effectiveness, int stamina) { Effectiveness = effectiveness; Stamina = stamina; }
  }

  internal static Rank Stats(int rank) => SocketGemKinds.TornadoShot.At(rank);
  /// <summary>
  /// Every condition must hold: the rank is within 1..EffectiveMax inclusive, each listed subsystem
  /// reports ready, and PunctureAttack accepts the weapon. For example, rank 0 returns false
  /// whatever the weapon is.
  /// </summary>
  internal static bool CanRoute(ItemDrop.ItemData weapon, int rank) => rank>=1 && rank<=GemProgression.EffectiveMax && TornadoShotProjectiles.Ready && AttackSupportDamage.Ready && StaffBasicAttack.AttackSelectionReady && FireballSpell.ProjectilePipelineReady && SpellVolleyResources.Ready && PunctureAttack.SupportsWeapon(weapon);
  /// <summary>
  /// The cold-to-fire support is accepted only while its conversion system is ready. Every other
  /// support follows the spear lance acceptance rule.
  /// </summary>
  internal static bool Accepts(SocketGemKinds.Definition support) => ReferenceEquals(support, SocketGemKinds.ColdToFire) ? FrostBladesConversion.Ready : SpearLanceAttack.AcceptsSupport(support);
  internal static string Describe(int rank) {
    Rank stats=Stats(rank);
    return $"Active Skill Gem · Attack · Bow · Projectile\n\nSkill Level: {rank}\n"+
      $"Weapon Damage: {stats.Effectiveness*100f:0.0}%\nBase Stamina Cost: {stats.Stamina} per release · Eitr: 0\n80% Native Draw Speed\n"+
      "1 base primary arrow · 3 secondary arrows per eligible final termination\n"+
      "Additional Projectiles affect primaries only. Secondary arrows aim once toward distinct nearby enemies, then fly normally.\n"+
      "Native bounces take precedence. After wall bounces are exhausted, an enemy termination is required. No intrinsic conversion or ailment.";
  }
  internal static void Initialize(ManualLogSource log)=>TornadoShotProjectiles.Initialize(log);
  /// <summary>
  /// Works on donor.Clone(), registers the result with the support, damage, conversion and
  /// projectile trackers, and returns it. The final TornadoShotProjectiles.Track call is what later
  /// lets Mark recognise this attack's hits.
  /// </summary>
  internal static Attack Create(Player player,ItemDrop.ItemData weapon,int rank,Attack donor){
    // Forces a single projectile in a single burst, with resource use not tied to bursts. Eitr
    // costs are zeroed, and stamina and damage multiplier come from the rank's stats.
    Attack a=donor.Clone(); a.m_projectiles=a.m_projectileBursts=1; a.m_perBurstResourceUsage=false; a.m_attackStamina=Stats(rank).Stamina; a.m_attackEitr=a.m_attackEitrAdd=0f; a.m_damageMultiplier=Stats(rank).Effectiveness;
    ResolvedSupports s=ResolvedSupports.Resolve(weapon,PrefabId,Accepts);
    SpearLanceAttack.TrackSecondary(a,player,weapon,PrefabId,rank,s);
    AttackSupportDamage.Track(a,PrefabId,rank,weapon,s,false);
    // Conversion is tracked only while that system is ready, and with SupportsOnly set.
    if(FrostBladesConversion.Ready)FrostBladesConversion.Track(a,new FrostBladesConversion.Context{Supports=s,SupportsOnly=true});
    TornadoShotProjectiles.Track(a,player); return a;
  }
}

internal static class TornadoShotProjectiles {
  /// <summary>
  /// Shared by a primary arrow and every continuation spawned from it. Emitted limits the lineage
  /// to one burst, and WallBounceUsed records that a native wall ricochet produced a continuation.
  /// </summary>
  internal sealed class Root { internal bool Emitted; internal bool WallBounceUsed; }
  private sealed class Cast { internal Player Owner; }
  private sealed class Pending { internal Cast Cast; internal Root Root; internal bool Secondary; }
  /// <summary>
  /// One per tracked projectile. Continued is set when the native spawner continues this arrow
  /// during the current hit, and WallAttempted when Ricochet ran for it. Ended is set once its
  /// termination has been handled. Forward is the normalized launch direction, used as a fallback
  /// aim.
  /// </summary>
  private sealed class Flight { internal Cast Cast; internal Root Root; internal bool Secondary, Continued, WallAttempted, Ended; internal Vector3 Forward; }
  /// <summary>
  /// Snapshot taken in the OnHit prefix and handed to the finalizer through Harmony's __state.
  /// </summary>
  private sealed class Collision { internal Flight Flight; internal bool Owned, HitBefore, Enemy, Water; internal Vector3 Point, Normal, Incoming; }
  /// <summary>
  /// FixedUpdate snapshot, handed from prefix to finalizer through __state, used to detect lifetime
  /// expiry.
  /// </summary>
  private sealed class Tick { internal Flight Flight; internal bool Owned, Active; internal float Ttl; }
  private sealed class SpawnScope { internal Projectile Parent; internal Flight Flight; internal bool Secondary, Wall; }
  /// <summary>
  /// Mirrors the native Spawn signature, with the modifier argument and the return value typed as
  /// Component because the native modifier type is only known through reflection.
  /// </summary>
  private delegate Component SpawnDelegate(Projectile parent,Component mods,Vector3 point,Vector3 velocity,GameObject ignore,int pierce,int chain,int bounce,float step,float ttl,HashSet<Character> hit,HashSet<GameObject> created);
  /// <summary>
  /// Weak tables let entries disappear with their attacks, hit packets and projectiles without
  /// manual cleanup.
  /// </summary>
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack,Cast> Attacks=new();
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<HitData,Pending> Packets=new();
  private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Projectile,Flight> Flights=new();
  /// <summary>
  /// spawning is the active native Spawn scope, ricocheting is the primary projectile inside
  /// Ricochet, and emitting is true while Burst runs. ThreadStatic keeps each thread's nesting
  /// separate.
  /// </summary>
  [ThreadStatic] private static SpawnScope spawning;
  [ThreadStatic] private static Projectile ricocheting;
  [ThreadStatic] private static bool emitting;
  private static SpawnDelegate spawn; private static Func<int> nextVolley; private static Func<Character,Character,bool> hostile;
  private static Action<Vector3,float,List<Character>> nearby; private static Func<Vector3,Vector3,float,float,Vector3,Vector3> aimPoint;
  private static Type modsType;
  private static Func<Component,int> pierces,chains,bounces,volley; private static Action<Component,int> setVolley;
  private static Func<Component,HashSet<GameObject>> createdTargets;
  private static AccessTools.FieldRef<Projectile,Vector3> velocity; private static AccessTools.FieldRef<Projectile,bool> didHit,didBounce,haveStartPoint;
  private static AccessTools.FieldRef<Projectile,Vector3> startPoint; private static AccessTools.FieldRef<Projectile,ZNetView> view;
  private static int solidMask; private static ManualLogSource log; private static bool warnedSpawn,installed;
  /// <summary>
  /// Requires both a successful install and a healthy projectile patch state.
  /// </summary>
  internal static bool Ready => installed && CombatPatchSafety.ProjectileHealthy;

  internal static void Initialize(ManualLogSource logger) {
    // installed holds whatever Plugin.Install returns for this callback, which binds native
    // members, field accessors and all patches.
    log=logger; installed=Plugin.Install(log,"tornado-shot-projectiles","Tornado Shot native lifecycle and secondary arrows",h=>{
      BindNative(Plugin.PovAssembly);
      velocity=AccessTools.FieldRefAccess<Projectile,Vector3>("m_vel"); didHit=AccessTools.FieldRefAccess<Projectile,bool>("m_didHit"); didBounce=AccessTools.FieldRefAccess<Projectile,bool>("m_didBounce");
      haveStartPoint=AccessTools.FieldRefAccess<Projectile,bool>("m_haveStartPoint"); startPoint=AccessTools.FieldRefAccess<Projectile,Vector3>("m_startPoint"); view=AccessTools.FieldRefAccess<Projectile,ZNetView>("m_nview");
      solidMask=LayerMask.GetMask("terrain","static_solid","piece","Default","vehicle");
      CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Attack),"ModifyDamage"),postfix:Hook(nameof(Mark)));
      // Priority -200 makes this postfix run after Setup postfixes of higher priority.
      CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Projectile),"Setup"),postfix:new HarmonyMethod(typeof(TornadoShotProjectiles),nameof(Setup)){priority=-200});
      var continuation=Plugin.PovAssembly.GetType("PassiveTree.ProjectileMods+Projectile_OnHit",true);
      CombatPatchSafety.Patch(h,Method(continuation,"Spawn"),prefix:Hook(nameof(BeginSpawn)),finalizer:Hook(nameof(EndSpawn)));
      CombatPatchSafety.Patch(h,Method(continuation,"Ricochet"),prefix:Hook(nameof(BeginRicochet)),finalizer:Hook(nameof(EndRicochet)));
      CombatPatchSafety.Patch(h,Method(Plugin.PovAssembly.GetType("PassiveTree.CriticalHits",true),"Inherit"),postfix:Hook(nameof(Inherit)));
      // The prefix runs early, at priority 1000, so its snapshot precedes other prefixes. The
      // finalizer runs late and still runs when OnHit throws, receiving the exception.
      CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Projectile),"OnHit"),
        prefix:new HarmonyMethod(typeof(TornadoShotProjectiles),nameof(BeforeHit)){priority=1000},
        finalizer:new HarmonyMethod(typeof(TornadoShotProjectiles),nameof(AfterHit)){priority=-200});
      // These hooks detect a primary arrow whose lifetime ends without a hit.
      CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Projectile),"FixedUpdate"),prefix:Hook(nameof(BeforeTick)),finalizer:Hook(nameof(AfterTick)));
      log.LogInfo("VWG Tornado Shot follows native ProjectileBounce/ProjectileBounceChance and Ricochet -> Spawn -> Inherit -> Setup; no bounce reset or extra count rolls.");
    });
  }
  private static HarmonyMethod Hook(string name)=>new(typeof(TornadoShotProjectiles),name);
  /// <summary>
  /// Looks only at statics declared on the type itself. It throws MissingMethodException instead of
  /// returning null, so a missing native member aborts installation.
  /// </summary>
  private static System.Reflection.MethodInfo Method(Type type,string name)=>type.GetMethod(name,System.Reflection.BindingFlags.Public|System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.DeclaredOnly)??throw new MissingMethodException(type.FullName,name);

  /// <summary>
  /// Compiles typed delegates and field accessors for the native modifier API. It throws if any
  /// signature, field or enum name differs from what the hooks expect.
  /// </summary>
  internal static void BindNative(System.Reflection.Assembly pov){
    modsType=pov.GetType("PassiveTree.ProjMods",true); var projectileMods=pov.GetType("PassiveTree.ProjectileMods",true);
    var spawnMethod=Method(pov.GetType("PassiveTree.ProjectileMods+Projectile_OnHit",true),"Spawn"); var delegateParameters=typeof(SpawnDelegate).GetMethod("Invoke").GetParameters();
    var args=new System.Linq.Expressions.ParameterExpression[delegateParameters.Length]; var values=new System.Linq.Expressions.Expression[delegateParameters.Length];
    // Contract check: exactly 12 parameters, a return of the modifier type, and parameter 8 named
    // step.
    var nativeParameters=spawnMethod.GetParameters(); if(nativeParameters.Length!=12||spawnMethod.ReturnType!=modsType||nativeParameters[8].Name!="step")throw new MissingMethodException("Native continuation Spawn contract changed.");
    // Each argument passes straight through except index 1, which is cast from Component to the
    // modifier type. Every other parameter type must match exactly.
    for(int i=0;i<delegateParameters.Length;i++){args[i]=System.Linq.Expressions.Expression.Parameter(delegateParameters[i].ParameterType);values[i]=i==1?System.Linq.Expressions.Expression.Convert(args[i],modsType):args[i];if(i!=1&&nativeParameters[i].ParameterType!=delegateParameters[i].ParameterType)throw new MissingMethodException("Native continuation argument changed at "+i);}
    // The native result is cast back to Component to fit SpawnDelegate.
    spawn=System.Linq.Expressions.Expression.Lambda<SpawnDelegate>(System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(spawnMethod,values),typeof(Component)),args).Compile();
    nextVolley=(Func<int>)Method(projectileMods,"NextVolley").CreateDelegate(typeof(Func<int>));
    var hit=pov.GetType("PassiveTree.HitBuilder",true); hostile=(Func<Character,Character,bool>)Method(hit,"Hostile").CreateDelegate(typeof(Func<Character,Character,bool>));
    var area=pov.GetType("PassiveTree.AreaReach",true); nearby=(Action<Vector3,float,List<Character>>)Method(area,"InRange").CreateDelegate(typeof(Action<Vector3,float,List<Character>>));
    aimPoint=(Func<Vector3,Vector3,float,float,Vector3,Vector3>)Method(projectileMods,"AimPoint").CreateDelegate(typeof(Func<Vector3,Vector3,float,float,Vector3,Vector3>));
    pierces=ReadInt("Pierce");chains=ReadInt("Chain");bounces=ReadInt("Bounce");volley=ReadInt("Volley");
    var mods=System.Linq.Expressions.Expression.Parameter(typeof(Component)); var value=System.Linq.Expressions.Expression.Parameter(typeof(int));
    // setVolley writes the Volley field and createdTargets reads the Created set, each through a
    // cast to the modifier type.
    setVolley=System.Linq.Expressions.Expression.Lambda<Action<Component,int>>(System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(mods,modsType),modsType.GetField("Volley")),value),mods,value).Compile();
    createdTargets=System.Linq.Expressions.Expression.Lambda<Func<Component,HashSet<GameObject>>>(System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(mods,modsType),modsType.GetField("Created")),mods).Compile();
    // Checks that enum values 474 and 968 still carry the bounce stat names, since the hooks
    // follow those native stats.
    if(Enum.GetName(pov.GetType("PassiveTree.Stat",true),474)!="ProjectileBounce"||Enum.GetName(pov.GetType("PassiveTree.Stat",true),968)!="ProjectileBounceChance")throw new InvalidOperationException("Native bounce stat IDs changed.");
  }
  /// <summary>
  /// Builds a getter for a named int field on a modifier component. A component of any other type
  /// fails the cast.
  /// </summary>
  private static Func<Component,int> ReadInt(string name){var mods=System.Linq.Expressions.Expression.Parameter(typeof(Component));return System.Linq.Expressions.Expression.Lambda<Func<Component,int>>(System.Linq.Expressions.Expression.Field(System.Linq.Expressions.Expression.Convert(mods,modsType),modsType.GetField(name)),mods).Compile();}
  internal static void Track(Attack attack,Player player)=>Attacks.Add(attack,new Cast{Owner=player});
  /// <summary>
  /// Links this tracked attack's HitData to a Pending with no Root yet. The entry is removed first
  /// because ConditionalWeakTable.Add throws on an existing key.
  /// </summary>
  private static void Mark(Attack __instance,HitData __0){if(__0==null||!Attacks.TryGetValue(__instance,out var c))return;Packets.Remove(__0);Packets.Add(__0,new Pending{Cast=c});}
  /// <summary>
  /// __1 is used as the launch direction. Inside a Spawn scope, the parent is marked Continued. A
  /// wall ricochet continuation of a primary marks the Root as having used its wall bounce. A
  /// modifier component is added if absent so that Burst later has one.
  /// </summary>
  private static void Setup(Projectile __instance,Vector3 __1,HitData __3){if(__3==null||!Packets.TryGetValue(__3,out var p))return;var f=NewFlight(p,__1);Flights.Remove(__instance);Flights.Add(__instance,f);if(spawning!=null){spawning.Flight.Continued=true;if(spawning.Wall&&!f.Secondary){f.Root.WallBounceUsed=true;log.LogDebug("VWG Tornado Shot: native wall ricochet installed a continuation; no intermediate secondary burst.");}}if(!__instance.GetComponent(modsType))__instance.gameObject.AddComponent(modsType);}
  /// <summary>
  /// A packet from Mark has no Root, so a fresh primary gets a new Root, while packets from Inherit
  /// reuse the parent's Root.
  /// </summary>
  private static Flight NewFlight(Pending pending,Vector3 direction)=>new Flight{Cast=pending.Cast,Root=pending.Root??new Root(),Secondary=pending.Secondary,Forward=direction.normalized};
  /// <summary>
  /// The outer scope is saved in __state for nesting, and a scope opens only for a tracked parent.
  /// Secondary is inherited from the parent or forced by emitting, and Wall is set when the parent
  /// is the projectile now ricocheting.
  /// </summary>
  private static void BeginSpawn(Projectile __0,out SpawnScope __state){__state=spawning;spawning=__0!=null&&Flights.TryGetValue(__0,out var f)?new SpawnScope{Parent=__0,Flight=f,Secondary=f.Secondary||emitting,Wall=ReferenceEquals(ricocheting,__0)}:null;}
  private static void EndSpawn(SpawnScope __state)=>spawning=__state;
  /// <summary>
  /// Acts only on the current scope's parent. The child HitData gets the parent's cast, root and
  /// secondary flag, so Setup builds a Flight that shares the Root.
  /// </summary>
  private static void Inherit(Projectile __0,HitData __1){if(__1==null||spawning==null||!ReferenceEquals(spawning.Parent,__0))return;Packets.Remove(__1);Packets.Add(__1,new Pending{Cast=spawning.Flight.Cast,Root=spawning.Flight.Root,Secondary=spawning.Secondary});}
  /// <summary>
  /// Only primary arrows are recorded as ricocheting, and WallAttempted stops AfterHit from
  /// bursting on a wall ricochet attempt.
  /// </summary>
  private static void BeginRicochet(Projectile __0,out Projectile __state){__state=ricocheting;ricocheting=Flights.TryGetValue(__0,out var f)&&!f.Secondary?__0:null;if(ricocheting!=null)f.WallAttempted=true;}
  private static void EndRicochet(Projectile __state)=>ricocheting=__state;
  /// <summary>
  /// Example: with Emitted false, exhausted true and enemy false, it returns false. With enemy true
  /// it sets Emitted and returns true, and any later call for that Root returns false.
  /// </summary>
  internal static bool Claim(Root root,bool enemy,bool exhausted){if(root.Emitted||exhausted&&!enemy)return false;root.Emitted=true;return true;}
  /// <summary>
  /// True only for the first hit, with no native bounce and no continuation. For example, (false,
  /// true, false, false) gives true, while a bounce or continuation gives false.
  /// </summary>
  internal static bool FinalImpact(bool hitBefore,bool hitNow,bool nativeBounce,bool continued)=>!hitBefore&&hitNow&&!nativeBounce&&!continued;
  /// <summary>
  /// Skips secondaries and ended flights, and resets Continued and WallAttempted so both describe
  /// only this OnHit call. A hit counts as Enemy only for a character hostile to the caster.
  /// </summary>
  private static void BeforeHit(Projectile __instance,Collider __0,Vector3 __1,bool __2,Vector3 __3,out Collision __state){__state=null;if(!Flights.TryGetValue(__instance,out var f)||f.Secondary||f.Ended)return;var o=__0!=null?Projectile.FindHitObject(__0):null;var c=o!=null?o.GetComponent<Character>():null;f.Continued=false;f.WallAttempted=false;
    __state=new Collision{Flight=f,Owned=Owned(__instance,f),HitBefore=didHit(__instance),Enemy=c!=null&&hostile(f.Cast.Owner,c),Water=__2,Point=__1,Normal=__3,Incoming=velocity(__instance)};}
  /// <summary>
  /// Runs only for owned flights when OnHit completed without an exception, and only on a final
  /// impact.
  /// </summary>
  private static void AfterHit(Projectile __instance,Collision __state,Exception __exception){if(__exception!=null||__state==null||!__state.Owned)return;var f=__state.Flight;var m=__instance.GetComponent(modsType);if(!FinalImpact(__state.HitBefore,didHit(__instance),didBounce(__instance),f.Continued))return;
    // Water hits and wall ricochets that hit no enemy end without a burst. The Root is exhausted
    // once a wall bounce was used and no native bounces remain, or when there is no modifier.
    f.Ended=true;if(__state.Water||(f.WallAttempted&&!__state.Enemy))return;bool exhausted=f.Root.WallBounceUsed&&(m==null||bounces(m)<=0);
    if(!Claim(f.Root,__state.Enemy,exhausted)){if(!f.Root.Emitted&&exhausted)log.LogDebug("VWG Tornado Shot: wall bounces exhausted without an enemy termination; burst suppressed.");return;}
    // Uses the incoming velocity if it is non-negligible, else the launch direction. Off a
    // non-enemy surface it reflects about the hit normal.
    var dir=__state.Incoming.sqrMagnitude>0.0001f?__state.Incoming.normalized:f.Forward;if(!__state.Enemy&&__state.Normal.sqrMagnitude>0.0001f)dir=Vector3.Reflect(dir,__state.Normal.normalized);
    // The origin is pushed off the surface by the larger of 0.2 and the ray radius plus 0.05. For
    // example, a ray radius of 0.3 gives 0.35.
    var origin=__state.Point+__state.Normal.normalized*Mathf.Max(0.2f,__instance.m_rayRadius+0.05f);Burst(__instance,f,m,origin,dir);}
  /// <summary>
  /// Fan slots: index 0 gives -45°, index 1 gives 0° and index 2 gives 45°.
  /// </summary>
  internal static float FanAngle(int index)=>(index-1)*45f;
  private static void Burst(Projectile parent,Flight f,Component mods,Vector3 origin,Vector3 forward){
    if(mods==null){log.LogWarning("Tornado Shot ended without a native projectile modifier shell; no unsafe fallback burst.");return;}
    // Aim is kept horizontal. The fallback order is the flattened launch direction and then world
    // forward.
    forward=Vector3.ProjectOnPlane(forward,Vector3.up);if(forward.sqrMagnitude<.001f)forward=Vector3.ProjectOnPlane(f.Forward,Vector3.up);if(forward.sqrMagnitude<.001f)forward=Vector3.forward;forward.Normalize();
    var targets=new List<Character>();nearby(origin,10f,targets);
    // Keeps only hostile characters within 10 units, at most 60° off forward, with no solid
    // geometry blocking the line to their center.
    targets.RemoveAll(c=>!hostile(f.Cast.Owner,c)||Vector3.Angle(forward,c.GetCenterPoint()-origin)>60f||Physics.Linecast(origin,c.GetCenterPoint(),solidMask));
    // Nearest first, so each slot takes the closest eligible target.
    targets.Sort((a,b)=>(a.GetCenterPoint()-origin).sqrMagnitude.CompareTo((b.GetCenterPoint()-origin).sqrMagnitude));
    // All secondaries share one NextVolley value and one hit set.
    var distinct=new HashSet<Character>(); var targetBearings=new List<float>(); int volleys=nextVolley(); var hit=new HashSet<Character>();
    // The parent's speed is floored at 0.1. emitting is restored in finally even if spawning
    // throws.
    float speed=Mathf.Max(.1f,velocity(parent).magnitude); bool old=emitting;emitting=true;int emitted=0;
    try{for(int index=0;index<TornadoShotAttack.SecondaryCount;index++){
      // By default the slot flies along its fan direction, and that aim is replaced by aimPoint
      // toward the first candidate that qualifies.
      var aim=Quaternion.AngleAxis(FanAngle(index),Vector3.up)*forward;foreach(var candidate in targets){
        if(candidate==null||distinct.Contains(candidate)||candidate.IsDead())continue;var to=candidate.GetCenterPoint()-origin;float bearing=Vector3.SignedAngle(forward,Vector3.ProjectOnPlane(to,Vector3.up),Vector3.up);
        // Rejects candidates that NearSlot does not place at this slot, and bearings within 10° of
        // a target already taken, so arrows spread over distinct enemies.
        if(!FrostBladeProjectile.NearSlot(FanAngle(index),bearing,TornadoShotAttack.SecondaryCount)||targetBearings.Exists(a=>Mathf.Abs(Mathf.DeltaAngle(a,bearing))<10f))continue;
        distinct.Add(candidate);targetBearings.Add(bearing);aim=aimPoint(origin,candidate.GetCenterPoint(),speed,parent.m_gravity,aim);break;}
      // Secondaries copy the parent modifier's pierce, chain and bounce counts, with step and ttl
      // both 1.
      var go=spawn(parent,mods,origin,aim*speed,null,pierces(mods),chains(mods),bounces(mods),1f,1f,hit,createdTargets(mods));
      // A null result counts as a missing arrow. The start point is pinned to the burst origin.
      if(go!=null){setVolley(go,volleys);var np=go.GetComponent<Projectile>();startPoint(np)=origin;haveStartPoint(np)=true;emitted++;}
    }}finally{emitting=old;}
    // This warning is logged once per process because warnedSpawn is never reset.
    if(emitted!=TornadoShotAttack.SecondaryCount&&!warnedSpawn){warnedSpawn=true;log.LogWarning($"Tornado Shot native continuation spawner produced {emitted}/{TornadoShotAttack.SecondaryCount} secondary arrows; source prefab may be unavailable. No unsafe fallback or retry.");}
    log.LogDebug($"VWG Tornado Shot: one primary termination, {emitted} secondary arrows, no additional payment.");
  }
  /// <summary>
  /// Records whether the arrow is still in flight and its lifetime before this tick.
  /// </summary>
  private static void BeforeTick(Projectile __instance,out Tick __state){__state=null;if(!Flights.TryGetValue(__instance,out var f)||f.Secondary||f.Ended)return;__state=new Tick{Flight=f,Owned=Owned(__instance,f),Active=!didHit(__instance),Ttl=__instance.m_ttl};}
  /// <summary>
  /// Continues only when the lifetime crossed from positive to non-positive during this tick with
  /// no hit, and the flight has neither ended nor been continued.
  /// </summary>
  private static void AfterTick(Projectile __instance,Tick __state,Exception __exception){if(__exception!=null||__state==null||!__state.Owned||!__state.Active)return;if(__state.Ttl<=0f||__instance.m_ttl>0f||didHit(__instance)||__state.Flight.Ended||__state.Flight.Continued)return;
    // Expiry counts as a non-enemy termination, so after exhausted wall bounces no burst follows.
    // Otherwise the burst starts from the arrow's current position.
    var f=__state.Flight;f.Ended=true;var m=__instance.GetComponent(modsType);bool exhausted=f.Root.WallBounceUsed&&(m==null||bounces(m)<=0);if(Claim(f.Root,false,exhausted))Burst(__instance,f,m,__instance.transform.position,velocity(__instance).normalized);}
  /// <summary>
  /// Requires the local player's cast and a valid net view owned by this client, so bursts run only
  /// on the client that owns both.
  /// </summary>
  private static bool Owned(Projectile p,Flight f)=>f.Cast.Owner!=null&&f.Cast.Owner==Player.m_localPlayer&&view(p)!=null&&view(p).IsValid()&&view(p).IsOwner();
}

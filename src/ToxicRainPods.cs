/*
 * Turns tracked attacks into rain that falls around a sampled aim point, and turns each landing
 * into a networked pod. Each pod poisons and slows hostile characters in its radius and deals one
 * final area hit when it expires. Track registers a Cast for an Attack. Snapshot and Stamp fill it
 * in during ModifyDamage, and Clone carries the HitData tag to copies. PrepareSetup and Setup move
 * tagged projectiles above the ground, and Landing spawns the pod. Pods keep their settings in ZDO
 * fields so every client can tick them. Damage goes into the shared Debts list and leaves only
 * through FlushPayments.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>
/// The weak tables attach per-object state without keeping Attack, HitData, Projectile or Character
/// alive. Active holds the loaded pods that Slow checks. Debts sums pending poison per target and
/// attacker pair.
/// </summary>
internal static class ToxicRainPods{internal const string PodId="VWG_ToxicRainPod";internal const float TickSeconds=.1f;static AccessTools.FieldRef<Projectile,ZNetView> view;static AccessTools.FieldRef<Projectile,Vector3> start;static AccessTools.FieldRef<Projectile,bool> hasStart;static readonly ConditionalWeakTable<Attack,Cast> Attacks=new ConditionalWeakTable<Attack,Cast>();static readonly ConditionalWeakTable<HitData,Cast> Hits=new ConditionalWeakTable<HitData,Cast>();static readonly ConditionalWeakTable<Projectile,Flight> Flights=new ConditionalWeakTable<Projectile,Flight>();static readonly List<ToxicRainPod> Active=new List<ToxicRainPod>();static readonly List<Debt> Debts=new List<Debt>();static readonly ConditionalWeakTable<Character,SlowCache> Slows=new ConditionalWeakTable<Character,SlowCache>();static AccessTools.FieldRef<SEMan,Character> character;static ManualLogSource log;static int groundMask;internal static GameObject PodPrefab;static bool installed;
 internal static bool Ready=>installed&&CombatPatchSafety.ProjectileHealthy;
 /// <summary>
 /// Network time ticks are divided by 10,000,000 to get seconds. The value is 0 when no ZNet
 /// instance exists.
 /// </summary>
 internal static double Now=>ZNet.instance?ZNet.instance.GetTime().Ticks/10000000D:0;
 /// <summary>
 /// The field accessors and ground mask are bound inside the install callback, and installed
 /// records whether it succeeded.
 /// </summary>
 internal static void Initialize(ManualLogSource logger){log=logger;installed=Plugin.Install(log,"toxic-rain","Toxic Rain targeted rain and independent networked pods",h=>{ToxicRainNative.Bind(Plugin.PovAssembly);view=AccessTools.FieldRefAccess<Projectile,ZNetView>("m_nview");start=AccessTools.FieldRefAccess<Projectile,Vector3>("m_startPoint");hasStart=AccessTools.FieldRefAccess<Projectile,bool>("m_haveStartPoint");character=AccessTools.FieldRefAccess<SEMan,Character>("m_character");groundMask=LayerMask.GetMask("terrain","static_solid","piece","Default","vehicle");
  // Snapshot runs as a priority-910 prefix of ModifyDamage and Stamp as its postfix. The
  // HitData.Clone postfix keeps tags on copied hits.
  CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(ZNetScene),"Awake"),null,Hook("Register"));CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Attack),"ModifyDamage"),new HarmonyMethod(typeof(ToxicRainPods),"Snapshot"){priority=910},Hook("Stamp"));CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(HitData),"Clone"),null,Hook("Clone"));
  // Both Setup hooks run at priority -300. Landing is a priority-1100 prefix that can stop the
  // native OnHit.
  CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Projectile),"Setup"),new HarmonyMethod(typeof(ToxicRainPods),"PrepareSetup"){priority=-300},new HarmonyMethod(typeof(ToxicRainPods),"Setup"){priority=-300});CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(Projectile),"OnHit"),new HarmonyMethod(typeof(ToxicRainPods),"Landing"){priority=1100});CombatPatchSafety.Patch(h,AccessTools.DeclaredMethod(typeof(SEMan),"ApplyStatusEffectSpeedMods"),null,Hook("Slow"));});}
 static HarmonyMethod Hook(string name)=>new HarmonyMethod(typeof(ToxicRainPods),name);
 /// <summary>
 /// ConditionalWeakTable.Add throws if this Attack already has a Cast.
 /// </summary>
 internal static void Track(Attack attack,Player owner,ItemDrop.ItemData weapon,int rank,ResolvedSupports supports){Attacks.Add(attack,new Cast{Attack=attack,Owner=owner,Weapon=weapon,Rank=rank,Supports=supports});}
 /// <summary>
 /// Raw and Factor are refreshed on every call, but aim, area and damage are sampled once. The area
 /// multiplier is clamped to at least .01 and square-rooted, so an area of 4 doubles the base
 /// radius and spread. Duration is kept at .01 or more, and DPS is never negative before Faster
 /// adjusts it.
 /// </summary>
 static void Snapshot(Attack __instance,HitData __0,float __1){if(__0==null||!Attacks.TryGetValue(__instance,out var a))return;a.Raw=__0.Clone();a.Factor=__1;if(a.Sampled)return;a.Sampled=true;a.Target=ToxicRainNative.Aim(a.Owner);float scale=Mathf.Sqrt(Mathf.Max(.01f,ToxicRainNative.Area(a.Weapon,a.Supports.IncreasedArea)));a.Radius=ToxicRainAttack.BaseRadius*scale;a.Spread=ToxicRainAttack.BaseSpread*scale;a.Duration=Mathf.Max(.01f,ToxicRainNative.Duration(a.Owner,ToxicRainAttack.BaseDuration));a.Dps=Mathf.Max(0,ToxicRainNative.ScaleDot(ToxicRainAttack.BaseDps(a.Rank)))*a.Supports.ProjectileDamageFactor;ToxicRainNative.Faster(a.Owner,ref a.Dps,ref a.Duration);log.LogDebug("VWG Toxic Rain rank "+a.Rank+": target="+a.Target+", pod DPS="+a.Dps.ToString("0.###")+", duration="+a.Duration.ToString("0.###")+", radius="+a.Radius.ToString("0.##")+", spread="+a.Spread.ToString("0.##")+"; base arrows=5 before native/support additions.");}
 /// <summary>
 /// The entry is removed first because Add throws on an existing key. This lets a reused HitData
 /// point at the latest cast.
 /// </summary>
 static void Stamp(Attack __instance,HitData __0){if(__0==null||!Attacks.TryGetValue(__instance,out var a))return;a.Action=ToxicRainNative.ActionOf(__0);Hits.Remove(__0);Hits.Add(__0,a);}
 static void Clone(HitData __instance,HitData __result){if(__result!=null&&Hits.TryGetValue(__instance,out var a)&&!Hits.TryGetValue(__result,out _))Hits.Add(__result,a);}
 /// <summary>
 /// Only projectiles from the local player's cast that this client owns are moved. A random point
 /// within Spread of the target is snapped to ground found between 4 above and 20 below it. The
 /// projectile is then placed 8 units higher and sent straight down at its original speed. The
 /// Flight entry marks it as rain for Setup and Landing.
 /// </summary>
 static void PrepareSetup(Projectile __instance,ref Vector3 __1,HitData __3){if(__3==null||!Hits.TryGetValue(__3,out var c)||!c.Owner||c.Owner!=Player.m_localPlayer)return;var nv=view(__instance);if(!nv||!nv.IsValid()||!nv.IsOwner())return;var random=UnityEngine.Random.insideUnitCircle*c.Spread;var p=c.Target+new Vector3(random.x,0,random.y);if(Physics.Raycast(p+Vector3.up*4,Vector3.down,out var hit,24,groundMask,QueryTriggerInteraction.Ignore))p=hit.point;float speed=__1.magnitude;p+=Vector3.up*8;__instance.transform.position=p;__instance.transform.rotation=Quaternion.LookRotation(Vector3.down,Vector3.forward);__1=Vector3.down*speed;Flights.Remove(__instance);Flights.Add(__instance,new Flight{Cast=c});}
 /// <summary>
 /// The start point is reset to the drop position, and m_aoe is cleared so area damage comes only
 /// from AreaHit.
 /// </summary>
 static void Setup(Projectile __instance){if(!Flights.TryGetValue(__instance,out _))return;start(__instance)=__instance.transform.position;hasStart(__instance)=true;__instance.m_aoe=0;}
 /// <summary>
 /// Returning true lets the native OnHit run for other projectiles, and every rain path returns
 /// false. Non-owners and already-ended flights do nothing. Touching a non-hostile character leaves
 /// the flight live. When a character is hit, the pod is placed on the ground under it. The finally
 /// block removes the projectile even if spawning throws.
 /// </summary>
 static bool Landing(Projectile __instance,Collider __0,Vector3 __1,bool __2){if(!Flights.TryGetValue(__instance,out var f))return true;var nv=view(__instance);if(!nv||!nv.IsOwner())return false;if(f.Ended)return false;var c=__0?__0.GetComponentInParent<Character>():null;if(c&&!ToxicRainNative.Hostile(f.Cast.Owner,c))return false;f.Ended=true;try{if(!__2&&__0&&f.Cast.Owner&&PodPrefab){var pos=__1;if(c&&Physics.Raycast(c.transform.position+Vector3.up,Vector3.down,out var hit,6,groundMask,QueryTriggerInteraction.Ignore))pos=hit.point;UnityEngine.Object.Instantiate(PodPrefab,pos,Quaternion.identity).GetComponent<ToxicRainPod>().Configure(f.Cast);AreaHit(f.Cast,pos);}}finally{if(ZNetScene.instance&&__instance)ZNetScene.instance.Destroy(__instance.gameObject);}return false;}
 /// <summary>
 /// The cloned attack costs nothing and is tracked for support damage and physical-to-poison
 /// conversion. The native state is saved before any change and restored in reverse order in
 /// finally. The visited set deduplicates the Nearby results. Each target gets its own clone of
 /// Raw, aimed from the impact point, with skill gain set to zero.
 /// </summary>
 internal static void AreaHit(Cast c,Vector3 at){if(!c.Owner||c.Owner!=Player.m_localPlayer||c.Raw==null)return;var a=c.Attack.Clone();a.m_attackStamina=a.m_attackEitr=a.m_attackHealth=0;AttackSupportDamage.Track(a,ToxicRainAttack.PrefabId,c.Rank,c.Weapon,c.Supports,false);FrostBladesConversion.Track(a,new FrostBladesConversion.Context{PhysicalToPoison=true,Supports=c.Supports});int area=ToxicRainNative.PushArea();object shot=ToxicRainNative.ClearShot();int oldAction=ToxicRainNative.ActionOverride();Attack oldCreating=ToxicRainNative.Creating();try{ToxicRainNative.SetAction(c.Action);ToxicRainNative.SetCreating(c.Attack);var targets=new List<Character>();var visited=new HashSet<Character>();ToxicRainNative.Nearby(at,c.Radius,targets);foreach(var target in targets)if(target&&visited.Add(target)&&ToxicRainNative.Hostile(c.Owner,target)&&ToxicRainNative.Reaches(at+Vector3.up*.1f,target,null)){var h=c.Raw.Clone();h.m_ranged=true;h.m_skillRaiseAmount=0;h.m_point=target.GetCenterPoint();h.m_dir=(h.m_point-at).normalized;h.m_hitCollider=target.GetComponentInChildren<Collider>();h.SetAttacker(c.Owner);ToxicRainNative.Modify(a,h,c.Factor);ToxicRainNative.Outgoing(c.Owner,target,h,c.Weapon);h.m_damage.Modify(c.Supports.ProjectileDamageFactor);ToxicRainNative.Deliver(target,h);}}finally{ToxicRainNative.SetCreating(oldCreating);ToxicRainNative.SetAction(oldAction);ToxicRainNative.RestoreShot(shot);ToxicRainNative.Pop(area);}}
 /// <summary>
 /// The early return keeps repeated scene Awake calls from adding the pod twice. The inactive
 /// holder stops the template's components from running. Primitive colliders are disabled, then
 /// destroyed, so the visuals never collide. Renderers are enabled only when a material was found.
 /// Load later rescales the unit-diameter area disc to the real radius.
 /// </summary>
 static void Register(ZNetScene __instance,Dictionary<int,GameObject> ___m_namedPrefabs){if(__instance.GetPrefab(PodId))return;var holder=new GameObject("VWG Toxic Rain templates");holder.SetActive(false);holder.transform.SetParent(__instance.transform,false);var root=new GameObject(PodId);root.transform.SetParent(holder.transform,false);root.AddComponent<ZNetView>().m_persistent=false;root.AddComponent<ToxicRainPod>();var material=NeutralMagicProjectile.FindVisualMaterial(__instance,log,new Color(.25f,.65f,.08f),"Toxic Rain spore pod");var spore=GameObject.CreatePrimitive(PrimitiveType.Sphere);spore.name="spore";spore.transform.SetParent(root.transform,false);spore.transform.localPosition=Vector3.up*.16f;spore.transform.localScale=new Vector3(.4f,.32f,.4f);var coll=spore.GetComponent<Collider>();coll.enabled=false;UnityEngine.Object.Destroy(coll);var renderer=spore.GetComponent<Renderer>();renderer.sharedMaterial=material;renderer.enabled=material;var area=GameObject.CreatePrimitive(PrimitiveType.Cylinder);area.name="toxic area";area.transform.SetParent(root.transform,false);area.transform.localPosition=Vector3.up*.025f;area.transform.localScale=new Vector3(2,.012f,2);var areaCollider=area.GetComponent<Collider>();areaCollider.enabled=false;UnityEngine.Object.Destroy(areaCollider);var areaRenderer=area.GetComponent<Renderer>();areaRenderer.sharedMaterial=material;areaRenderer.enabled=material;___m_namedPrefabs.Add(PodId.GetStableHashCode(),root);__instance.m_prefabs.Add(root);PodPrefab=root;log.LogInfo("VWG Toxic Rain pod registered: independent transient network object; owner-only final hit, target-owner native non-hit ticks. No saved-item format change.");}
 internal static void Add(ToxicRainPod pod){Active.Add(pod);}internal static void Remove(ToxicRainPod pod){Active.Remove(pod);}
 /// <summary>
 /// Amounts that are not positive or not finite are rejected. Repeated ticks for the same target
 /// and attacker are added to one Debt.
 /// </summary>
 internal static void QueueTick(Character target,Player from,float amount){if(!(amount>0)||float.IsNaN(amount)||float.IsInfinity(amount))return;var debt=Debts.Find(d=>d.Target==target&&d.From==from);if(debt==null)Debts.Add(debt=new Debt{Target=target,From=from});debt.Amount+=amount;}
 /// <summary>
 /// The loop runs backwards so removals don't skip entries. Debts whose target is dead or not owned
 /// by this client are dropped. Payment waits until the scaled amount exceeds about .1. For
 /// example, .05 per tick at factor 1 waits until the third tick, then pays .15.
 /// </summary>
 internal static void FlushPayments(){if(!Game.instance||!ZNetScene.instance){Debts.Clear();return;}for(int i=Debts.Count-1;i>=0;i--){var d=Debts[i];if(!d.Target||d.Target.IsDead()||!d.From||!ZNetScene.instance){Debts.RemoveAt(i);continue;}var nv=d.Target.GetComponent<ZNetView>();if(!nv||!nv.IsValid()||!nv.IsOwner()){Debts.RemoveAt(i);continue;}float factor=d.Target.IsPlayer()?Game.m_localDamgeTakenRate:Game.m_playerDamageRate*Game.instance.GetDifficultyDamageScaleEnemy(d.Target.transform.position);if(d.Amount*factor<=.10001f)continue;float amount=d.Amount;Debts.RemoveAt(i);ToxicRainNative.Pay(d.Target,d.From,amount);}}
 /// <summary>
 /// Each pod slows by 5%, capped at 30%. Three pods give .85, six or more give .7, and a negative
 /// count gives 1.
 /// </summary>
 internal static float SlowFactor(int count)=>1-Math.Min(.3f,Math.Max(0,count)*.05f);
 /// <summary>
 /// The result is the time from last up to now, clipped at end and never negative. For last 9.95,
 /// now 10.2 and end 10, it returns .05.
 /// </summary>
 internal static float Elapsed(double last,double now,double end)=>(float)Math.Max(0D,Math.Min(now,end)-last);
 internal sealed class Cast{internal Attack Attack;internal Player Owner;internal ItemDrop.ItemData Weapon;internal int Rank,Action;internal ResolvedSupports Supports;internal HitData Raw;internal float Factor,Dps,Radius,Spread,Duration;internal Vector3 Target;internal bool Sampled;}sealed class Flight{internal Cast Cast;internal bool Ended;}sealed class Debt{internal Character Target;internal Player From;internal float Amount;}sealed class SlowCache{internal int Count;internal float At=-1;}
 /// <summary>
 /// Each character's pod count is recomputed at most once per TickSeconds and cached. The speed
 /// argument is then scaled by SlowFactor.
 /// </summary>
 static void Slow(SEMan __instance,ref float __0){var c=character(__instance);if(!c||Active.Count==0)return;var cache=Slows.GetOrCreateValue(c);if(Time.time-cache.At>=TickSeconds||cache.At<0){cache.At=Time.time;cache.Count=0;foreach(var p in Active)if(p&&p.Affects(c))cache.Count++;}__0*=SlowFactor(cache.Count);}
}

/// <summary>
/// Every client runs a pod from its ZDO fields. The final area hit needs the in-memory Cast, which
/// Configure sets.
/// </summary>
internal sealed class ToxicRainPod:MonoBehaviour
{ZNetView view;Player owner;ToxicRainPods.Cast cast;double born,until,last;float radius,dps,next;bool loaded,registered,expired,burstShown,hitDispatched;Transform spore;readonly List<Character> targets=new List<Character>();
 void Awake(){view=GetComponent<ZNetView>();}
 /// <summary>
 /// End is stored in ticks, so a 2.5 second duration adds 25,000,000 to born. The ready flag is
 /// written after the other fields.
 /// </summary>
 internal void Configure(ToxicRainPods.Cast source){cast=source;var z=view.GetZDO();z.Set("vwg.tr.owner",source.Owner.GetZDOID());z.Set("vwg.tr.dps",source.Dps);z.Set("vwg.tr.radius",source.Radius);long born=ZNet.instance.GetTime().Ticks;z.Set("vwg.tr.born",born);z.Set("vwg.tr.end",born+(long)(source.Duration*10000000f));z.Set("vwg.tr.ready",true);Load();}
 /// <summary>
 /// Load fails until the ready flag is set and the owner's Player instance is found, and Update
 /// retries it. Setting last to at least Now means a late load starts charging from load time.
 /// </summary>
 bool Load(){if(!view||!view.IsValid()||!view.GetZDO().GetBool("vwg.tr.ready",false))return false;var z=view.GetZDO();var g=ZNetScene.instance.FindInstance(z.GetZDOID("vwg.tr.owner"));owner=g?g.GetComponent<Player>():null;if(!owner)return false;born=z.GetLong("vwg.tr.born")/10000000D;until=z.GetLong("vwg.tr.end")/10000000D;radius=z.GetFloat("vwg.tr.radius");dps=z.GetFloat("vwg.tr.dps");last=Math.Max(born,ToxicRainPods.Now);loaded=true;if(!registered){ToxicRainPods.Add(this);registered=true;}var area=transform.Find("toxic area");if(area)area.localScale=new Vector3(radius*2,.012f,radius*2);spore=transform.Find("spore");return true;}
 /// <summary>
 /// Slow calls this, so it mirrors the range, hostility and reach checks in Integrate.
 /// </summary>
 internal bool Affects(Character c)=>loaded&&!expired&&owner&&c&&ToxicRainPods.Now<until&&!c.IsDead()&&ToxicRainNative.Hostile(owner,c)&&(c.transform.position-transform.position).sqrMagnitude<=radius*radius&&ToxicRainNative.Reaches(transform.position+Vector3.up*.1f,c,null);
 /// <summary>
 /// Work is throttled to once per TickSeconds. If the pod never loads, its owner still destroys it
 /// after the stored end. Expired pods linger .25 seconds before the owner destroys them. The spore
 /// grows over the last .18 seconds to 1.9 times its size, reaching 1.45 times at .09 seconds
 /// before the end.
 /// </summary>
 void Update(){if(Time.time<next)return;next=Time.time+ToxicRainPods.TickSeconds;if(!loaded&&!Load()){if(view&&view.IsValid()&&view.IsOwner()){var expiry=view.GetZDO();if(expiry.GetBool("vwg.tr.ready",false)&&ToxicRainPods.Now>=expiry.GetLong("vwg.tr.end")/10000000D)ZNetScene.instance.Destroy(gameObject);}return;}if(!view||!view.IsValid())return;double now=ToxicRainPods.Now;if(expired){if(view.IsOwner()&&now>=until+.25)ZNetScene.instance.Destroy(gameObject);return;}Integrate(now);if(spore)spore.localScale=new Vector3(.4f,.32f,.4f)*(1+.9f*Mathf.Clamp01((float)((now-(until-.18))/.18)));if(now<until)return;expired=true;ShowBurst();ExpirationHit();}
 /// <summary>
 /// last is capped at until, so time past expiry is never charged. Damage is queued only for
 /// targets whose ZNetView this client owns. Resistances are applied before queuing.
 /// </summary>
 void Integrate(double now){float dt=ToxicRainPods.Elapsed(last,now,until);last=Math.Min(now,until);if(dt<=0||!owner)return;targets.Clear();ToxicRainNative.Nearby(transform.position,radius,targets);var visited=new HashSet<Character>();foreach(var target in targets)if(target&&visited.Add(target)&&!target.IsDead()&&ToxicRainNative.Hostile(owner,target)&&ToxicRainNative.Reaches(transform.position+Vector3.up*.1f,target,null)){var tz=target.GetComponent<ZNetView>();if(!tz||!tz.IsValid()||!tz.IsOwner())continue;var raw=new HitData();raw.m_damage.m_poison=dps*dt;raw.SetAttacker(owner);raw.m_point=target.GetCenterPoint();raw.ApplyResistance(target.GetDamageModifiers(),out _);ToxicRainPods.QueueTick(target,owner,Mathf.Max(0,raw.m_damage.m_poison));}}
 /// <summary>
 /// Charges the remaining time up to until before the pod leaves Active.
 /// </summary>
 void OnDestroy(){if(loaded&&owner&&ZNetScene.instance)Integrate(Math.Min(ToxicRainPods.Now,until));if(registered)ToxicRainPods.Remove(this);}
 /// <summary>
 /// Runs once, only where cast is set and the owner is the local player.
 /// </summary>
 void ExpirationHit(){if(hitDispatched||cast==null||!owner||owner!=Player.m_localPlayer)return;hitDispatched=true;if(view&&view.IsValid()&&view.IsOwner())view.GetZDO().Set("vwg.tr.exploded",true);ToxicRainPods.AreaHit(cast,transform.position);}
 /// <summary>
 /// The burst is a detached copy of the spore, so it plays after the pod is gone.
 /// </summary>
 void ShowBurst(){if(burstShown||!spore)return;burstShown=true;var burst=Instantiate(spore.gameObject,transform.position+Vector3.up*.16f,Quaternion.identity);burst.name="VWG Toxic Rain visual burst";burst.AddComponent<ToxicRainBurst>();}
}

/// <summary>
/// Over .2 seconds the burst widens and flattens. Halfway through, its scale is (.725, .16, .725).
/// </summary>
internal sealed class ToxicRainBurst:MonoBehaviour
{float age;void Update(){age+=Time.deltaTime;if(age>=.2f){Destroy(gameObject);return;}float t=age/.2f;transform.localScale=new Vector3(.4f+t*.65f,.32f*(1-t),.4f+t*.65f);}}

/*
 * Adds a single-hit melee skill for daggers and fists, plus a cosmetic venom burst on its poison
 * hits. TryStart stores a pending cast in a static slot, asks the player to start an attack, then
 * clears the slot. GetRequestedAttack answers only while that slot is set: it builds a one-off
 * Attack from the weapon's own primary attack and records it in a weak table. Harmony prefixes
 * recognise that attack through the table to block other attacks, fire the hit once and suppress
 * root motion.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ValheimWeaponGems
{
    internal static class ViperStrikeAttack
    {
        /// <summary>
        /// Live maps each attack built by GetRequestedAttack to its cast; keys are held weakly, and
        /// membership is how every patch tells a Viper Strike from an ordinary attack.
        /// </summary>
        internal const string PrefabId = "VWG_GemActiveViperStrike"; static readonly ConditionalWeakTable<Attack, Cast> Live = new ConditionalWeakTable<Attack, Cast>();
        /// <summary>
        /// Released is set on the first allowed trigger, so later triggers of the same attack are
        /// skipped.
        /// </summary>
        sealed class Cast { internal Player Player; internal ItemDrop.ItemData Weapon; internal int Rank; internal ResolvedSupports Supports; internal FrostBladesConversion.Context Conversion; internal bool Released; }
        /// <summary>
        /// request is non-null only during TryStart's StartAttack call; ready records whether the
        /// patches installed.
        /// </summary>
        static Cast request; static BepInEx.Logging.ManualLogSource log; static bool ready; static AccessTools.FieldRef<Humanoid,Attack> currentAttack;
        /// <summary>
        /// Needs a one- or two-handed grip and either a dagger or the Fist family.
        /// </summary>
        internal static bool Eligible(WeaponFamilies.Family family, WeaponFamilies.Grip grip, bool dagger) => (grip == WeaponFamilies.Grip.OneHanded || grip == WeaponFamilies.Grip.TwoHanded) && (dagger || family == WeaponFamilies.Family.Fist);
        /// <summary>
        /// Weapons with an ammo type or no usable donor attack are rejected even when classified as
        /// daggers or fists.
        /// </summary>
        internal static bool SupportsWeapon(ItemDrop.ItemData weapon) { if (!WeaponSockets.Compatible(weapon)) { return false; } var p=WeaponFamilies.Classify(weapon,weapon.m_dropPrefab.name,null); return Eligible(p.Family,p.Grip,WeaponFamilies.IsDagger(weapon))&&Donor(weapon)!=null&&string.IsNullOrWhiteSpace(weapon.m_shared.m_ammoType); }
        /// <summary>
        /// Returns the primary attack only if it is a horizontal or vertical swing that neither
        /// loops nor consumes the item, has positive range and names an animation; otherwise null.
        /// </summary>
        static Attack Donor(ItemDrop.ItemData weapon) { var a=weapon?.m_shared?.m_attack; return a!=null&&(a.m_attackType==Attack.AttackType.Horizontal||a.m_attackType==Attack.AttackType.Vertical)&&!a.m_loopingAttack&&!a.m_consumeItem&&a.m_attackRange>0&&!string.IsNullOrEmpty(a.m_attackAnimation)?a:null; }
        /// <summary>
        /// request==null prevents starting a cast from inside a running one; every cooperating
        /// system must be ready before the weapon is checked.
        /// </summary>
        internal static bool CanStart(ItemDrop.ItemData weapon,int rank) => ready&&request==null&&rank>=1&&rank<=GemProgression.EffectiveMax && StaffBasicAttack.AttackSelectionReady&&AttackSupportDamage.Ready&&AttackPoisonChance.Ready&&FrostBladesConversion.PoisonReady&&SupportsWeapon(weapon);
        /// <summary>
        /// The rank fills only the Skill Level line; no stated value changes with it.
        /// </summary>
        internal static string Describe(int rank) => $"Active Skill Gem · Attack · Melee · Poison\n\nSkill Level: {rank}\nDaggers and equipped fists/claws, including paired fists.\nWeapon Damage: 100%\n60% Physical Damage converted to Poison\nBase Stamina Cost: 14 (once) · Eitr: 0\nBase Poison Chance: 60%\nStrike once using your weapon's native damage. Converted Poison makes physical-only weapons eligible. Native chance modifiers, defenses, damage, duration and stack limits apply.\nAll five ranks currently use the same values.";
        /// <summary>
        /// Helpers are initialised before patching; if Plugin.Install returns false, ready stays
        /// false and CanStart refuses every cast.
        /// </summary>
        internal static void Initialize(BepInEx.Logging.ManualLogSource logger) { log = logger; FrostBladesConversion.InitializePoison(logger);AttackPoisonChance.Initialize(logger);ViperStrikeVisual.Initialize(logger); ready = Plugin.Install(log,"viper-strike","Viper Strike native melee attack",h=>{ currentAttack=AccessTools.FieldRefAccess<Humanoid,Attack>("m_currentAttack"); h.Patch(AccessTools.DeclaredMethod(typeof(Attack),"OnAttackTrigger"),prefix:new HarmonyMethod(typeof(ViperStrikeAttack),nameof(ReleaseOnce))); h.Patch(AccessTools.DeclaredMethod(typeof(Attack),"Start"),prefix:new HarmonyMethod(typeof(ViperStrikeAttack),nameof(OnlyRequested))); h.Patch(AccessTools.DeclaredMethod(typeof(Character),"AddRootMotion",new []{typeof(Vector3)}),prefix:new HarmonyMethod(typeof(ViperStrikeAttack),nameof(Stationary))); }); }
        /// <summary>
        /// Only these three supports are resolved for Viper Strike; others are filtered out in
        /// TryStart.
        /// </summary>
        internal static bool Accepts(SocketGemKinds.Definition support) => support == SocketGemKinds.AddedCold || support == SocketGemKinds.AddedLightning || support == SocketGemKinds.ColdToFire;
        /// <summary>
        /// finally clears request even if StartAttack throws, so OnlyRequested cannot go on
        /// blocking later attacks.
        /// </summary>
        internal static void TryStart(Player player,ItemDrop.ItemData weapon,int rank) { if(!CanStart(weapon,rank)){return;} var supports=ResolvedSupports.Resolve(weapon,PrefabId,Accepts); request=new Cast{Player=player,Weapon=weapon,Rank=rank,Supports=supports,Conversion=new FrostBladesConversion.Context{Supports=supports,PhysicalToPoison=true}}; try { log.LogDebug($"VWG Viper Strike rank {rank}, {weapon.m_dropPrefab.name}: native start accepted={player.StartAttack(null,false)}; 100% weapon damage, 60% Physical to Poison, base stamina 14, base Poison chance 60%."); } catch(Exception e){log.LogWarning($"VWG Viper Strike startup failed: {e}");} finally{request=null;} }
        /// <summary>
        /// Returns null unless the request is for this exact player and weapon. The copy keeps the
        /// donor's aim and reach but forces one hit, 14 stamina, 1x damage and no item use; when
        /// the donor chains or randomises animations, a 0 is appended, e.g. swing becomes swing0.
        /// </summary>
        internal static Attack GetRequestedAttack(Humanoid player,ItemDrop.ItemData weapon) { var c=request; if(c==null||c.Player!=player||c.Weapon!=weapon){return null;} var donor=Donor(weapon); var a=new Attack { m_attackType=donor.m_attackType,m_attackAnimation=(donor.m_attackChainLevels>1||donor.m_attackRandomAnimations>1)?donor.m_attackAnimation+"0":donor.m_attackAnimation,m_attackOriginJoint=donor.m_attackOriginJoint,m_attackHeight=donor.m_attackHeight,m_attackOffset=donor.m_attackOffset,m_attackRange=donor.m_attackRange,m_attackAngle=donor.m_attackAngle,m_attackRayWidth=donor.m_attackRayWidth,m_multiHit=false,m_lowerDamagePerHit=false,m_attackStamina=14,m_damageMultiplier=1,m_speedFactor=0,m_consumeItem=false }; Live.Add(a,c); AttackSupportDamage.Track(a,PrefabId,c.Rank,weapon,c.Supports,false); FrostBladesConversion.Track(a,c.Conversion); AttackPoisonChance.Track(a); return a; }
        /// <summary>
        /// Unknown attacks run normally; a Viper Strike hit is skipped if already released, if the
        /// caster is not the local player, is dead, dodging, staggered or blocking, or has changed
        /// weapons.
        /// </summary>
        static bool ReleaseOnce(Attack __instance){ if(!Live.TryGetValue(__instance,out var c)){return true;} if(c.Released||c.Player!=Player.m_localPlayer||c.Player.IsDead()||c.Player.InDodge()||c.Player.IsStaggering()||c.Player.IsBlocking()||c.Player.GetCurrentWeapon()!=c.Weapon){return false;} c.Released=true; return true; }
        /// <summary>
        /// While a request exists for this humanoid, any attack not in Live is refused with a false
        /// result; other characters are unaffected.
        /// </summary>
        static bool OnlyRequested(Attack __instance, Humanoid __0, ref bool __result) { if(request==null||request.Player!=__0||Live.TryGetValue(__instance,out _)){return true;} __result=false;return false; }
        /// <summary>
        /// Returning false skips AddRootMotion, so the animation does not move a player performing
        /// a Viper Strike.
        /// </summary>
        static bool Stationary(Character __instance){ return !(__instance is Player p)||currentAttack(p)==null||!Live.TryGetValue(currentAttack(p),out _); }
    }
    internal static class ViperStrikeVisual
    {
        /// <summary>
        /// prefab stays null until Register succeeds, which keeps Impact from spawning anything.
        /// </summary>
        const string Id="VWG_ViperStrikeImpact"; static GameObject prefab; static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// If the scene already exists, Register runs at once, since the Awake postfix would not
        /// fire for it.
        /// </summary>
        internal static void Initialize(BepInEx.Logging.ManualLogSource logger) { log=logger; Plugin.Install(log,"viper-strike-impact","Viper Strike optional venom impact",h=>{ h.Patch(AccessTools.DeclaredMethod(typeof(Character),"Damage",new []{typeof(HitData)}),postfix:new HarmonyMethod(typeof(ViperStrikeVisual),nameof(Impact))); h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene),"Awake"),postfix:new HarmonyMethod(typeof(ViperStrikeVisual),nameof(Register))); if(ZNetScene.instance){Register(ZNetScene.instance,AccessTools.FieldRefAccess<ZNetScene,Dictionary<int,GameObject>>(ZNetScene.instance,"m_namedPrefabs"));} }); }
        /// <summary>
        /// Spawns only after the original Damage ran, for a flagged hit with positive damage by the
        /// local player on an untamed, undodged other character, while the scene still maps Id to
        /// this prefab. Players count only when both have PvP on. TakeVisual is asked last, after
        /// every other check passes.
        /// </summary>
        static void Impact(Character __instance,HitData __0,bool __runOriginal) { if(!__runOriginal||!AttackPoisonChance.HasVisual(__0)||!prefab||!ZNetScene.instance||ZNetScene.instance.GetPrefab(Id)!=prefab||__0.GetAttacker()!=Player.m_localPlayer||!Player.m_localPlayer||!__instance||__instance==Player.m_localPlayer||__instance.IsTamed()||__0.m_damage.GetTotalDamage()<=0f||(__0.m_dodgeable&&__instance.IsDodgeInvincible())){return;} if(!(__instance.IsPlayer()?__instance.IsPVPEnabled()&&Player.m_localPlayer.IsPVPEnabled():BaseAI.IsEnemy(Player.m_localPlayer,__instance))||!AttackPoisonChance.TakeVisual(__0)){return;} UnityEngine.Object.Instantiate(prefab,__0.m_point,Quaternion.identity); }
        /// <summary>
        /// An existing entry under Id is accepted only if it is this prefab. The donor is a
        /// particle hit effect of the poison arrow, preferring names containing poison, else the
        /// ice shard hit. The template sits under an inactive parent so its TimedDestruction does
        /// not run there; spawned copies last 0.65 s. Lights are removed, non-particle renderers
        /// hidden, materials copied and tinted, and only the first three particle systems emit one
        /// burst of 6. Any exception leaves prefab null and the attack usable.
        /// </summary>
        static void Register(ZNetScene __instance,Dictionary<int,GameObject> ___m_namedPrefabs) { try{ if(___m_namedPrefabs.TryGetValue(Id.GetStableHashCode(),out var existing)){ if(existing!=prefab||!existing){throw new InvalidOperationException("Viper impact prefab collision.");} return; } var attack=__instance.GetPrefab("ArrowPoison")?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack; var projectile=attack?.m_attackProjectile??__instance.GetPrefab("arrow_poison_projectile"); var donors=projectile?.GetComponent<Projectile>()?.m_hitEffects?.m_effectPrefabs?.Where(e=>e.m_enabled&&e.m_prefab&&e.m_prefab.GetComponentInChildren<ParticleSystem>(true)).Select(e=>e.m_prefab).ToArray(); var donor=donors?.OrderByDescending(p=>p.name.IndexOf("poison",StringComparison.OrdinalIgnoreCase)>=0).FirstOrDefault(); if(!donor) { donor=__instance.GetPrefab("fx_iceshard_hit"); } if(!donor) { throw new InvalidOperationException("No native particle hit donor available; venom impact omitted."); } var pool=new GameObject("Viper Strike visual template"); pool.SetActive(false); pool.transform.SetParent(__instance.transform,false); var root=new GameObject(Id); root.transform.SetParent(pool.transform,false); root.AddComponent<ZNetView>().m_persistent=false; var timed=root.AddComponent<TimedDestruction>(); timed.m_triggerOnAwake=true; timed.m_timeout=.65f; var vfx=UnityEngine.Object.Instantiate(donor,root.transform,false); vfx.SetActive(false); if(!FireballSpell.StripVisual(vfx)){throw new InvalidOperationException("Could not isolate venom visual.");} vfx.transform.localPosition=Vector3.zero; vfx.transform.localScale=Vector3.one*.45f; foreach(var l in vfx.GetComponentsInChildren<Light>(true)){UnityEngine.Object.DestroyImmediate(l);} foreach(var r in vfx.GetComponentsInChildren<Renderer>(true)){ if(!(r is ParticleSystemRenderer)){r.enabled=false;continue;} var mats=r.sharedMaterials; for(int m=0;m<mats.Length;m++){ var old=mats[m]; if(!old||!old.shader||!old.shader.isSupported||old.shader.name=="Hidden/InternalErrorShader"){r.enabled=false;continue;} var material=new Material(old){name="VWG venom "+old.name}; foreach(var color in new[]{"_Color","_BaseColor","_TintColor"}) { if(material.HasProperty(color)){material.SetColor(color,new Color(.65f,1f,.45f,.65f));} } mats[m]=material;} r.sharedMaterials=mats; } var particles=vfx.GetComponentsInChildren<ParticleSystem>(true); if(particles.Length==0){throw new InvalidOperationException("Native venom donor contains no particle system.");} for(int i=0;i<particles.Length;i++){ var p=particles[i]; p.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear); var m=p.main; m.loop=false; m.duration=.3f; m.maxParticles=12; m.startDelay=0; m.playOnAwake=true; m.prewarm=false; m.startLifetime=new ParticleSystem.MinMaxCurve(.15f,.4f); m.startColor=new Color(.35f,.85f,.12f,.65f); m.startSizeMultiplier*=.55f; m.startSpeedMultiplier*=.45f; var e=p.emission; e.enabled=i<3; e.rateOverTime=0; e.rateOverDistance=0; e.SetBursts(i<3?new []{new ParticleSystem.Burst(0,6)}:Array.Empty<ParticleSystem.Burst>()); ParticleSystem.ShapeModule sh=p.shape; sh.radius=Mathf.Min(sh.radius,.4f); sh.scale=Vector3.Min(sh.scale,Vector3.one*.5f); } vfx.SetActive(true); ___m_namedPrefabs.Add(Id.GetStableHashCode(),root); __instance.m_prefabs.Add(root); prefab=root; log.LogInfo($"VWG Viper Strike cosmetic venom impact registered: live donor {donor.name}; small green particle burst, .65s lifetime; no lights, audio, damage or shared asset changes."); } catch(Exception e){ log.LogWarning($"VWG Viper Strike impact unavailable (attack remains usable): {e.GetBaseException().Message}"); } }
    }
}

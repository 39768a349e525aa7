/*
 * Runs a held-button melee channel that sweeps a circle around the local player, pulsing hits and
 * draining stamina while they walk. Route turns input flags into starts and stops through a static
 * Idle/Channeling/WaitForRelease machine; the static active instance then advances, renders and
 * pulses in Update each frame. Initialize must run first: it binds config, resolves reflection
 * accessors and patches Character.UpdateWalking so ScaleSpeed slows the channeling player. Stop is
 * the single teardown path and clears the shared active and state fields. WaitForRelease makes a
 * held button be released before another channel can start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace ValheimWeaponGems { internal sealed class CycloneChannel { internal const string PrefabId = "VWG_GemActiveCyclone"; private enum State { Idle, Channeling, WaitForRelease } private static bool ready; private static Player inputOwner; private static State state; private static CycloneChannel active; private static ManualLogSource log; private static BepInEx.Configuration.ConfigEntry<float> movement, basePeriod, baseRadius, damageEffectiveness, baseStaminaPerSecond; private static BepInEx.Configuration.ConfigEntry<int> pulsesPerRevolution; private static CyclonePovStats.ReadStats readStats; private static Func<Player,bool> takeInput; private static AccessTools.FieldRef<Character,bool> run, block; private static AccessTools.FieldRef<Character,Vector3> pushForce; private static AccessTools.FieldRef<Humanoid,Attack> currentAttack; private readonly Player player; private readonly ZNetView view; private readonly ItemDrop.ItemData weapon; private readonly string socket; private readonly int rank; private CycloneVisual visual; private float nextStatsAt, speed, area, reach, effectiveStamina, effectiveness, revDuration, radius; private int areaRank, pulseCount; private (string GemItem,string GemBag) storedRecords; private ResolvedSupports supports; private Attack staminaQuote; private double paidThrough; private long pulseBoundary; internal double Revolutions { get; private set; } internal float RevolutionDuration => revDuration; internal float Radius => radius; internal float AngularPhase => (float)((Revolutions % 1.0) * 360.0); internal static CycloneChannel Current(Player owner) => active != null && active.player == owner ? active : null; private CycloneChannel(Player player,ItemDrop.ItemData weapon,string socket,int rank) { this.player=player; view=player.GetComponent<ZNetView>(); this.weapon=weapon; this.socket=socket; this.rank=rank; storedRecords=WeaponSockets.StoredRecords(weapon); supports=ResolvedSupports.Resolve(weapon,PrefabId,AcceptsSupport); }
		/// <summary>
		/// Binds the settings, then sets ready from Plugin.Install; while ready is false, CanRoute
		/// refuses every rank and Update returns at once.
		/// </summary>
		internal static void Initialize(ConfigFile config,ManualLogSource logger) {
			// With the defaults a revolution lasts 1 s at attack speed 1, and 2 pulses per
			// revolution means a hit every 0.5 s.
			log=logger; movement=config.Bind("Cyclone","MovementMultiplier",.7f,new ConfigDescription("Multiplier for effective walking speed while channeling Cyclone.",new AcceptableValueRange<float>(.1f,1))); basePeriod=config.Bind("Cyclone","BaseRevolutionSeconds",1f,new ConfigDescription("Seconds per Cyclone revolution at normal attack speed.",new AcceptableValueRange<float>(.2f,10))); baseRadius=config.Bind("Cyclone","BaseRadius",2.5f,new ConfigDescription("Unmodified Cyclone radius in meters.",new AcceptableValueRange<float>(.5f,10))); pulsesPerRevolution=config.Bind("Cyclone","PulsesPerRevolution",2,new ConfigDescription("Native melee pulses per full revolution.",new AcceptableValueRange<int>(1,4))); damageEffectiveness=config.Bind("Cyclone","DamageEffectiveness",.5f,new ConfigDescription("Provisional native damage effectiveness per pulse at every gem rank.",new AcceptableValueRange<float>(.01f,4))); baseStaminaPerSecond=config.Bind("Cyclone","BaseStaminaPerSecond",12f,new ConfigDescription("Stamina per second before native modifiers.",new AcceptableValueRange<float>(.1f,100)));
			// If the melee helper cannot initialize, ready is never assigned here and routing
			// stays disabled.
			if(!CycloneMelee.Initialize(logger)) return;
			// The TakeInput delegate and field refs are resolved once here and reused every frame
			// by InvalidReason and ScaleSpeed.
			ready=Plugin.Install(logger,"cyclone","Cyclone channel",harmony=>{ readStats=CyclonePovStats.Bind(Plugin.PovAssembly); var m=AccessTools.DeclaredMethod(typeof(Player),"TakeInput",Type.EmptyTypes); if(m?.ReturnType!=typeof(bool))throw new MissingMethodException("Player.TakeInput()"); takeInput=AccessTools.MethodDelegate<Func<Player,bool>>(m); run=AccessTools.FieldRefAccess<Character,bool>("m_run"); block=AccessTools.FieldRefAccess<Character,bool>("m_blocking"); pushForce=AccessTools.FieldRefAccess<Character,Vector3>("m_pushForce"); currentAttack=AccessTools.FieldRefAccess<Humanoid,Attack>("m_currentAttack"); var original=AccessTools.DeclaredMethod(typeof(Character),"UpdateWalking") ?? throw new MissingMethodException("Character.UpdateWalking"); harmony.Patch(original,transpiler:new HarmonyMethod(typeof(CycloneChannel),nameof(ScaleWalking))); }); }
		/// <summary>
		/// Only ranks from 1 up to GemProgression.EffectiveMax can route, and only after Initialize
		/// has set ready.
		/// </summary>
		internal static bool CanRoute(int rank)=>ready&&rank>=1&&rank<=GemProgression.EffectiveMax;
		internal static string Describe(int rank)=>$"Active Skill Gem · Attack · Melee · Area · Channelling\n\nSkill Level: {rank}\n"+"Hold the primary attack button to channel a circular sweep while moving.";
		/// <summary>
		/// A new local player stops any channel without a hold. The middle button interrupts,
		/// carrying whether primary is still down. WaitForRelease only clears once the press flag,
		/// the hold flag and the physical button are all up. A running channel stops when both
		/// flags drop, and an idle state starts only on a fresh press.
		/// </summary>
		internal static void Route(Player player,ItemDrop.ItemData weapon,string socket,int rank,bool primaryPress,bool primaryHold,bool middle){ if(inputOwner!=player){ Stop("local player changed",false); inputOwner=player; } if(middle){ Interrupt("native primary requested",primaryPress||primaryHold); return; } if(state==State.WaitForRelease){ if(!primaryPress&&!primaryHold&&!PrimaryDown()) state=State.Idle; return; } if(state==State.Channeling){ if(!primaryPress&&!primaryHold) Stop("released",false); return; } if(!primaryPress) return;
			// State becomes WaitForRelease before validation, so a rejected start waits for
			// release instead of retrying and logging on every held frame.
			state=State.WaitForRelease; var channel=new CycloneChannel(player,weapon,socket,rank); var invalid=channel.InvalidReason(); if(invalid!=null){ log.LogDebug($"VWG Cyclone rank {rank} start rejected: {invalid}.");return; }
			// The start rejects only when stamina costs something and the player has none.
			// paidThrough starts at now, so the first Update bills just the time since start. Any
			// exception removes the visual.
			try{ channel.pulseCount=pulsesPerRevolution.Value; channel.staminaQuote=CycloneMelee.NewAction(player,weapon); channel.ResolveStats(); if(channel.effectiveStamina*Game.m_staminaRate>0&&!player.HaveStamina(0)){ log.LogInfo("VWG Cyclone start rejected: insufficient stamina.");return; } channel.visual=CycloneVisual.Create();channel.Render();channel.paidThrough=Time.realtimeSinceStartupAsDouble;active=channel;state=State.Channeling;CyclonePose.Begin(player,weapon);channel.Report("started"); }catch(Exception e){channel.visual?.Remove();log.LogWarning("VWG Cyclone could not start: "+e.GetBaseException().Message);} }
		/// <summary>
		/// Without an active channel, a held button still enters WaitForRelease so it cannot start
		/// a channel until it is released.
		/// </summary>
		internal static void Interrupt(string reason,bool held){ if(active!=null) Stop(reason,held); else if(held) state=State.WaitForRelease; }
		/// <summary>
		/// Checks the physical attack buttons rather than Route's flags, so releasing ends the
		/// channel even on frames Route is not called.
		/// </summary>
		internal static void Update() { if(!ready) return; if(inputOwner!=Player.m_localPlayer){ Stop("local player changed",false);inputOwner=null; } var channel=active; if(channel==null){ if(state==State.WaitForRelease&&!PrimaryDown()) state=State.Idle; return; } var invalid=channel.InvalidReason(); bool held=PrimaryDown(); if(invalid!=null||!held){ Stop(invalid??"released",held);return; }
			// Stamina is billed on real time since paidThrough: 12/s over 0.02 s costs 0.24. A
			// pause or a gap over 0.5 s stops the channel instead of charging one large sum.
			// Rotation uses game deltaTime capped at 0.05 s. With 2 pulses, moving from 0.49 to
			// 0.51 revolutions crosses boundary 1 and fires one pulse. A frame that crosses
			// several boundaries still pulses once.
			try{ double now=Time.realtimeSinceStartupAsDouble,dt=now-channel.paidThrough; if(Time.timeScale==0||dt>.5){Stop("paused or interrupted by a frame stall",held);return;} float cost=channel.effectiveStamina*(float)dt; if(cost>0){float required=cost*Game.m_staminaRate;if(required>0&&!channel.player.HaveStamina(required)){Stop("insufficient stamina",held);return;} channel.player.UseStamina(cost);} channel.paidThrough=now; if(Time.unscaledTime>=channel.nextStatsAt)channel.ResolveStats();channel.Revolutions+=Math.Min(Time.deltaTime,.05f)/channel.revDuration;channel.Render(); long boundary=(long)Math.Floor(channel.Revolutions*channel.pulseCount); if(boundary>channel.pulseBoundary){channel.pulseBoundary=boundary;CycloneMelee.Pulse(channel.player,channel.weapon,channel.rank,channel.effectiveness,channel.radius,channel.supports);} }catch(Exception e){Stop("runtime binding failed: "+e.GetBaseException().Message,held);} }
		internal static void Shutdown()=>Stop("plugin teardown",false);
		/// <summary>
		/// True while either the keyboard/mouse or the gamepad attack button is down.
		/// </summary>
		private static bool PrimaryDown()=>ZInput.GetButton("Attack")||ZInput.GetButton("JoyAttack");
		/// <summary>
		/// Returns the first failing condition in order, or null when the channel may continue. A
		/// changed socket record with the same active gem re-resolves supports and sets nextStatsAt
		/// to 0, which forces ResolveStats on the next Update.
		/// </summary>
		private string InvalidReason(){ if(!player||player!=Player.m_localPlayer||!view||!view.IsValid()||!view.IsOwner())return"local ownership lost"; if(player.IsDead()||player.IsTeleporting())return"death or teleport"; if(player.GetCurrentWeapon()!=weapon)return"equipped weapon changed"; var records=WeaponSockets.StoredRecords(weapon);if(records!=storedRecords){ if(!string.Equals(WeaponSockets.ActiveGem(weapon),socket,StringComparison.Ordinal))return"active gem changed";storedRecords=records;supports=ResolvedSupports.Resolve(weapon,PrefabId,AcceptsSupport);nextStatsAt=0;} if(player.InPlaceMode()||!takeInput(player))return"input context changed"; if(player.IsStaggering()||pushForce(player).sqrMagnitude>=1)return"stagger or knockback"; if(player.InDodge()||player.IsAttached()||player.InEmote()||player.IsSitting()||player.InMinorAction()||player.InAttack()||currentAttack(player)?.IsDone()==false)return"native action or attack recovery"; if(block(player)||player.IsBlocking())return"blocking"; if(run(player)||player.IsRunning()||player.IsCrouching())return"sprint or crouch"; if(!player.IsOnGround()||player.IsSwimming()||player.IsFlying())return"left grounded movement"; return null; }
		/// <summary>
		/// Refreshes at most every 0.2 s unscaled. The radius grows with the square root of area:
		/// base 2.5, area 0.2 and supports 0.24 at multiplier 1 give area 1.44, sqrt 1.2, so 3.0 m
		/// at reach 1. A non-finite input throws, and the caller's catch then stops or aborts the
		/// channel.
		/// </summary>
		private void ResolveStats(){ nextStatsAt=Time.unscaledTime+.2f; var pov=readStats(player,weapon);var linked=supports.Linked?.Find(entry=>entry.Support==SocketGemKinds.IncreasedArea).EffectiveRank??0; float rawCost=ClampFinite(CycloneMelee.CostPerSecond(staminaQuote,baseStaminaPerSecond.Value),0,1000),rawEffectiveness=damageEffectiveness.Value*GemProgression.AttackMultiplier(rank),rawArea=(1+pov.area+supports.IncreasedArea)*pov.areaMultiplier,rawSpeed=ClampFinite(pov.swing,.2f,4),clampedArea=ClampFinite(rawArea,.1f,16),rawReach=ClampFinite(pov.range,.1f,4),rawRadius=ClampFinite(baseRadius.Value*Mathf.Sqrt(clampedArea)*rawReach,.1f,25);
			// Small drifts below the thresholds do not log. The revolution time is basePeriod
			// divided by speed, so 1 s at speed 1.25 gives 0.8 s. The log is skipped during start,
			// which reports "started" itself.
			bool changed=Math.Abs(speed-rawSpeed)>=.01f||Math.Abs(area-clampedArea)>=.01f||Math.Abs(radius-rawRadius)>=.02f||areaRank!=linked||Math.Abs(effectiveStamina-rawCost)>=.01f||effectiveness!=rawEffectiveness;speed=rawSpeed;area=clampedArea;reach=rawReach;areaRank=linked;effectiveStamina=rawCost;effectiveness=rawEffectiveness;radius=rawRadius;revDuration=ClampFinite(basePeriod.Value/speed,.16f,50); if(active==this&&changed)Report("stats changed"); }
		/// <summary>
		/// Only Increased Area, Added Cold and Added Lightning supports are resolved for this
		/// skill.
		/// </summary>
		private static bool AcceptsSupport(SocketGemKinds.Definition support)=>support==SocketGemKinds.IncreasedArea||support==SocketGemKinds.AddedCold||support==SocketGemKinds.AddedLightning;
		/// <summary>
		/// Throws on NaN or infinity rather than clamping them, so bad stats abort instead of
		/// producing a silent extreme.
		/// </summary>
		private static float ClampFinite(float value,float min,float max) { if(float.IsNaN(value)||float.IsInfinity(value))throw new InvalidOperationException("Cyclone received a non-finite stat.");return Mathf.Clamp(value,min,max); }
		/// <summary>
		/// The pulse rate is pulseCount over the revolution time; for example, 2 pulses at 0.8 s
		/// give 2.50/s.
		/// </summary>
		private void Report(string action) => log.LogInfo($"VWG Cyclone {action}, rank {rank}, movement ×{movement.Value:0.00}, " + $"Attack Speed ×{speed:0.00}, revolution {revDuration:0.00}s, " + $"{pulseCount} pulses/rev ({pulseCount/revDuration:0.00}/s), " + $"stamina {effectiveStamina*Game.m_staminaRate:0.00}/s including world rate, effectiveness {effectiveness:P0}, " + $"+{supports.FlatCold:0.##} Frost, +{supports.FlatLightning:0.##} Lightning, " + $"area ×{area:0.00}, reach ×{reach:0.00}, radius {radius:0.00}m, linked Increased AoE rank {areaRank}.");
		/// <summary>
		/// The phase is the fractional revolution in degrees: 2.25 revolutions places the sweep at
		/// 90°.
		/// </summary>
		private void Render()=>visual.Place(player.transform.position,radius,AngularPhase);
		/// <summary>
		/// Clears active before teardown, so repeated calls are harmless. The state is still set to
		/// match held when nothing was active.
		/// </summary>
		private static void Stop(string reason,bool held){ var old=active;active=null;state=held?State.WaitForRelease:State.Idle;if(old==null)return;CyclonePose.Stop();old.visual?.Remove();log.LogInfo("VWG Cyclone stopped: "+reason+"."); }
		/// <summary>
		/// Looks for GetAttackSpeedFactorMovement, then mul and a store to a float local, then that
		/// local's address loaded two instructions before the ApplyStatusEffectSpeedMods call. Zero
		/// or several matches throw. After the match it inserts this Character, the same local's
		/// address and a call to ScaleSpeed, so the scaling applies after status-effect speed
		/// modifiers.
		/// </summary>
		private static IEnumerable<CodeInstruction> ScaleWalking(IEnumerable<CodeInstruction> instructions){ var code=instructions.ToList();var speedMethod=AccessTools.DeclaredMethod(typeof(Character),"GetAttackSpeedFactorMovement",Type.EmptyTypes);var mods=AccessTools.DeclaredMethod(typeof(SEMan),"ApplyStatusEffectSpeedMods",new[]{typeof(float).MakeByRefType(),typeof(Vector3)});if(speedMethod==null||mods==null)throw new MissingMethodException("Character.GetAttackSpeedFactorMovement or SEMan.ApplyStatusEffectSpeedMods");var matches=new List<int>();for(int i=0;i+7<code.Count;i++){ if(!code[i].Calls(speedMethod)||code[i+1].opcode!=OpCodes.Mul||!code[i+7].Calls(mods))continue;var address=code[i+5];var store=code[i+2];if((address.opcode!=OpCodes.Ldloca_S&&address.opcode!=OpCodes.Ldloca)||!(address.operand is LocalBuilder loadedLocal)||loadedLocal.LocalType!=typeof(float)||(store.opcode!=OpCodes.Stloc_S&&store.opcode!=OpCodes.Stloc)||!(store.operand is LocalBuilder storedLocal)||storedLocal.LocalIndex!=loadedLocal.LocalIndex)continue;matches.Add(i+7);}if(matches.Count!=1)throw new InvalidOperationException($"Expected one walking-speed calculation in Character.UpdateWalking, found {matches.Count}.");int insertion=matches[0];var speedLoad=code[insertion-2];code.InsertRange(insertion+1,new[]{new CodeInstruction(OpCodes.Ldarg_0),new CodeInstruction(speedLoad.opcode,speedLoad.operand),new CodeInstruction(OpCodes.Call,AccessTools.DeclaredMethod(typeof(CycloneChannel),nameof(ScaleSpeed)))});return code; }
		/// <summary>
		/// Scales only the active channel's owned player, and not while running or blocking; at the
		/// 0.7 default a speed of 4 becomes 2.8.
		/// </summary>
		private static void ScaleSpeed(Character character,ref float speed){var channel=active;if(channel!=null&&character==channel.player&&channel.view&&channel.view.IsOwner()&&!run(character)&&!block(character))speed*=movement.Value;}
	} }

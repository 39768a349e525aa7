/*
 * Shows Lightning Arrow impact particles at up to four points and mirrors them to other clients.
 * Register builds a particle-only template from the lightning-staff hit prefab and registers the
 * RPC once per ZRoutedRpc instance. Emit shows locally before broadcasting, and Receive validates
 * the packet before showing the same effect.
 */
using System;using System.Collections.Generic;using BepInEx.Logging;using HarmonyLib;using UnityEngine;
namespace ValheimWeaponGems { internal static class LightningArrowVisual { private const string Rpc="com.valheimweapongems.LightningArrow.v1";static GameObject visual;static ZRoutedRpc registered;static ManualLogSource log;static bool warned;
 /// <summary>
 /// Hooks ZNetScene.Awake, and registers immediately if a scene already exists.
 /// </summary>
 internal static void Initialize(ManualLogSource logger){log=logger;Plugin.Install(log,"lightning-arrow-visual","Lightning Arrow native impact particles",h=>{h.Patch(AccessTools.DeclaredMethod(typeof(ZNetScene),"Awake"),postfix:new HarmonyMethod(typeof(LightningArrowVisual),nameof(Register)));if(ZNetScene.instance)Register(ZNetScene.instance);});}
 /// <summary>
 /// The copy hangs under an inactive root, so the template never renders itself. It becomes the
 /// template only when StripVisual succeeds; otherwise a single warning is logged.
 /// </summary>
 private static void Register(ZNetScene __instance){if(!visual){var source=__instance.GetPrefab("fx_lightningstaffprojectile_hit");if(source){var root=new GameObject("VWG Lightning Arrow visual template");root.SetActive(false);root.transform.SetParent(__instance.transform,false);var copy=UnityEngine.Object.Instantiate(source,root.transform,false);copy.SetActive(false);if(FireballSpell.StripVisual(copy)){copy.name="VWG_LightningArrowVisual";copy.AddComponent<SpellImpactLifetime>();copy.SetActive(true);visual=copy;log.LogInfo("VWG Lightning Arrow uses fx_lightningstaffprojectile_hit particles only; no copied damage, audio or network components.");}}if(!visual&&!warned){warned=true;log.LogWarning("Lightning Arrow particles unavailable; native hits remain functional.");}}
   if(ZRoutedRpc.instance!=null&&registered!=ZRoutedRpc.instance){registered=ZRoutedRpc.instance;registered.Register<ZPackage>(Rpc,Receive);}}
 /// <summary>
 /// Local particles appear even without a network. The point count is capped at 4 and written
 /// before the points.
 /// </summary>
 internal static void Emit(Player owner,List<Vector3> points){Show(points);if(registered==null||registered!=ZRoutedRpc.instance)return;try{var p=new ZPackage();p.Write(owner.GetPlayerID());p.Write(Math.Min(4,points.Count));for(int i=0;i<points.Count&&i<4;i++)p.Write(points[i]);registered.InvokeRoutedRPC(0L,Rpc,p);}catch(Exception error){if(!warned){warned=true;log.LogWarning("Lightning Arrow cosmetic replication unavailable: "+error.GetBaseException().Message);}}}
 /// <summary>
 /// Counts outside 1..4 and the sender's own echo are dropped, and any non-finite coordinate
 /// discards the whole packet. Each effect spawns at .35 scale.
 /// </summary>
 private static void Receive(long sender,ZPackage p){long owner=p.ReadLong();int count=p.ReadInt();if(count<1||count>4||(Player.m_localPlayer&&owner==Player.m_localPlayer.GetPlayerID()))return;var pts=new List<Vector3>();for(int i=0;i<count;i++){Vector3 v=p.ReadVector3();if(float.IsNaN(v.x)||float.IsInfinity(v.x)||float.IsNaN(v.y)||float.IsInfinity(v.y)||float.IsNaN(v.z)||float.IsInfinity(v.z))return;pts.Add(v);}Show(pts);}static void Show(List<Vector3> pts){if(!visual)return;for(int i=0;i<pts.Count&&i<4;i++)UnityEngine.Object.Instantiate(visual,pts[i],Quaternion.identity).transform.localScale=Vector3.one*.35f;}
}}

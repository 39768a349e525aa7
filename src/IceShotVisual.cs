/*
 * Builds a particle-only copy of the native fx_iceshard_hit prefab once ZNetScene exists, then
 * shows it as a three-burst cone on the casting client and relays the same cone to other clients
 * through a routed RPC. Initialize hooks ZNetScene.Awake and also runs Register directly when a
 * scene already exists. Register fills the shared visual template and binds the RPC to the current
 * router. Emit and Receive both end in Show, which does nothing until the template exists.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ValheimWeaponGems;

/// <summary>Presents the locally resolved Ice Shot cone without new combat state or native lifecycle ownership.</summary>
internal static class IceShotVisual
{
    /// <summary>
    /// Emit and Receive must agree on this name and on the order of fields in the package.
    /// </summary>
    private const string Rpc = "com.valheimweapongems.IceShotCone.v1";
    private static GameObject? visual;
    private static ZRoutedRpc? registered;
    private static ManualLogSource? log;
    /// <summary>
    /// Register and Emit share this flag, so at most one of their two warnings is ever logged.
    /// </summary>
    private static bool warned;

    internal static void Initialize(ManualLogSource logger)
    {
        log = logger;
        Plugin.Install(logger, "ice-shot-visual", "Ice Shot native frost particles", h =>
        {
            h.Patch(
                AccessTools.DeclaredMethod(typeof(ZNetScene), nameof(ZNetScene.Awake))!,
                postfix: new HarmonyMethod(typeof(IceShotVisual), nameof(Register)));
            if (ZNetScene.instance) Register(ZNetScene.instance);
        });
    }

    private static void Register(ZNetScene __instance)
    {
        if (!visual)
        {
            GameObject? template = __instance.GetPrefab("fx_iceshard_hit");
            if (template)
            {
                GameObject holder = new("VWG Ice Shot visual template");
                // The holder stays inactive, which keeps the template hidden even after the copy
                // is marked active, so clones made by Instantiate come out active.
                holder.SetActive(false);
                holder.transform.SetParent(__instance.transform, false);
                GameObject copy = UnityEngine.Object.Instantiate(template, holder.transform, false);
                copy.SetActive(false);
                // The copy becomes the template only if StripVisual returns true; otherwise it
                // stays inactive under the holder and the warning below fires.
                if (FireballSpell.StripVisual(copy))
                {
                    copy.name = "VWG_IceShotConeVisual";
                    copy.AddComponent<SpellImpactLifetime>();
                    copy.SetActive(true);
                    visual = copy;
                    log!.LogInfo("VWG Ice Shot uses fx_iceshard_hit particles only; gameplay, audio and networking components stripped.");
                }
            }
            if (!visual && !warned)
            {
                warned = true;
                log!.LogWarning("Ice Shot frost visual unavailable; damage and cone remain independent.");
            }
        }

        // ZNetScene.Awake can run again; register only once per current router.
        if (ZRoutedRpc.instance is not null && !ReferenceEquals(registered, ZRoutedRpc.instance))
        {
            registered = ZRoutedRpc.instance;
            registered.Register<ZPackage>(Rpc, Receive);
        }
    }

    internal static void Emit(Player owner, Vector3 point, Vector3 forward, float radius)
    {
        Show(point, forward, radius);
        // The network send is skipped unless Register bound the RPC on the router that is current
        // now; the local Show above has already run.
        if (registered is null || !ReferenceEquals(registered, ZRoutedRpc.instance)) return;
        try
        {
            // The field order here must match the reads in Receive: owner id, point, forward,
            // radius.
            ZPackage package = new();
            package.Write(owner.GetPlayerID());
            package.Write(point);
            package.Write(forward);
            package.Write(radius);
            registered.InvokeRoutedRPC(0L, Rpc, package);
        }
        catch (Exception exception)
        {
            if (!warned)
            {
                warned = true;
                log!.LogWarning($"Ice Shot cosmetic replication unavailable: {exception.GetBaseException().Message}");
            }
        }
    }

    private static void Receive(long sender, ZPackage package)
    {
        long owner = package.ReadLong();
        Vector3 point = package.ReadVector3();
        Vector3 forward = package.ReadVector3();
        float radius = package.ReadSingle();
        // The owner already saw the cone through the local Show in Emit, so its own echo is
        // dropped.
        if (Player.m_localPlayer && owner == Player.m_localPlayer.GetPlayerID()) return;
        // A packet is shown only if radius lies strictly between 0 and 100 and forward is longer
        // than 0.1 (squared length above 0.01); forward is normalized before use.
        if (radius > 0f && radius < 100f && !float.IsNaN(radius) && forward.sqrMagnitude > 0.01f)
            Show(point, forward.normalized, radius);
    }

    private static void Show(Vector3 point, Vector3 forward, float radius)
    {
        if (!visual) return;
        // Shows one burst at the point and two smaller bursts turned 25 degrees left and right
        // about world up. With radius 4 and a unit forward, each side burst sits 2.6 m from the
        // point.
        Quaternion rotation = Quaternion.LookRotation(forward);
        UnityEngine.Object.Instantiate(visual, point, rotation).transform.localScale = Vector3.one * 0.35f;
        for (int side = -1; side <= 1; side += 2)
            UnityEngine.Object.Instantiate(visual, point + Quaternion.AngleAxis(side * 25f, Vector3.up) * forward * radius * 0.65f, rotation).transform.localScale = Vector3.one * 0.25f;
    }
}

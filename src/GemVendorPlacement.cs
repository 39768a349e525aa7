/*
 * Places one persistent vendor record just outside the stone circle at the world's starting
 * location and keeps that single record across a multiplayer session. On every peer, Update is
 * throttled. It resolves the start location, measures the circle, searches rings of candidate
 * spots on loaded terrain, and sends the chosen spot to the server. The host calls Receive
 * directly; a client uses the routed RPC. The server first scans persisted records for an existing
 * vendor, reusing or repairing one, and creates a new record from a validated proposal only while
 * none is known. Bind must run before Update, because every delegate it compiles is called later.
 * GemVisuals separately tints per-renderer copies of a prefab's materials.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using System.Linq.Expressions;
using UnityEngine;
namespace ValheimWeaponGems
{
    internal static class GemVendorPlacement
    {
        /// <summary>
        /// Name shared by registration and invocation; the payload is the candidate position
        /// followed by the circle radius the proposer measured.
        /// </summary>
        internal const string ProposalRpc = "VWG.GemVendor.Place.v2";
        /// <summary>
        /// Filled by Bind through reflection, so fields and methods are reached regardless of their
        /// access level.
        /// </summary>
        private static Func<Game, string> startName;
        private static Func<ZoneSystem, float> water;
        private static Func<ZRoutedRpc, long> serverPeer;
        private static Func<ZoneSystem, string, ZoneSystem.ZoneLocation> locationDefinition;
        private static Func<ZDOMan, System.Collections.Generic.Dictionary<ZDOID, ZDO>> allRecords;
        /// <summary>
        /// Maps a report key to its last logged message and the real time it was logged, so Report
        /// can throttle repeats.
        /// </summary>
        private static readonly Dictionary<string, (string, float)> reports = new();
        /// <summary>
        /// Records carrying the vendor prefab, collected by the iterative scan across several
        /// Server calls.
        /// </summary>
        private static readonly List<ZDO> matches = new();
        /// <summary>
        /// Real time of each sender's last proposal, used for the per-sender five-second limit in
        /// Receive.
        /// </summary>
        private static readonly Dictionary<long, float> requests = new();
        private static float nextInstanceCheck;
        /// <summary>
        /// The RPC instance the handler was registered on; a different instance triggers
        /// re-registration in Update.
        /// </summary>
        private static ZRoutedRpc registeredRpc;
        /// <summary>
        /// Manager, scene and world UID together identify the current server context; any mismatch
        /// resets all scan state in Server.
        /// </summary>
        private static ZDOMan manager;
        private static ZNetScene scene;
        private static long world;
        /// <summary>
        /// Resume cursor for GetAllZDOsWithPrefabIterative, which fills matches in chunks and
        /// advances this index.
        /// </summary>
        private static int scanIndex;
        /// <summary>
        /// scanned marks a completed scan; applied marks that Policy has been written to the known
        /// record.
        /// </summary>
        private static bool scanned, applied;
        /// <summary>
        /// Id of the vendor record in use, or None while no vendor is known; Receive only creates a
        /// record while it is None.
        /// </summary>
        private static ZDOID known;
        private static float next, nextProposal;
        /// <summary>
        /// Layer mask for the body-capsule test, built once on first use because it stays zero
        /// until then.
        /// </summary>
        private static int mask;
        /// <summary>
        /// Reason for the most recent GroundClear rejection, read by TryPlacement to tally
        /// failures.
        /// </summary>
        private static string groundReason;

        /// <summary>
        /// Compiles expression-tree field getters and open-instance method delegates. It throws
        /// MissingFieldException or MissingMethodException as soon as a member is absent, so
        /// failures surface when binding rather than midway through placement.
        /// </summary>
        internal static void Bind()
        {
            var game = Expression.Parameter(typeof(Game));
            startName = Expression.Lambda<Func<Game, string>>(Expression.Field(game, typeof(Game).GetField("m_StartLocation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException("Game.m_StartLocation")), game).Compile();
            var z = Expression.Parameter(typeof(ZoneSystem));
            water = Expression.Lambda<Func<ZoneSystem, float>>(Expression.Field(z, typeof(ZoneSystem).GetField("m_waterLevel", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException("ZoneSystem.m_waterLevel")), z).Compile();
            serverPeer = (Func<ZRoutedRpc, long>)(typeof(ZRoutedRpc).GetMethod("GetServerPeerID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingMethodException("ZRoutedRpc.GetServerPeerID")).CreateDelegate(typeof(Func<ZRoutedRpc, long>));
            var zdoMan = Expression.Parameter(typeof(ZDOMan));
            allRecords = Expression.Lambda<Func<ZDOMan, Dictionary<ZDOID, ZDO>>>(Expression.Field(zdoMan, typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) ?? throw new MissingFieldException("ZDOMan.m_objectsByID")), zdoMan).Compile();
            locationDefinition = (Func<ZoneSystem, string, ZoneSystem.ZoneLocation>)(typeof(ZoneSystem).GetMethod("GetLocation", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new[] { typeof(string) }, null) ?? throw new MissingMethodException("ZoneSystem.GetLocation(string)")).CreateDelegate(typeof(Func<ZoneSystem, string, ZoneSystem.ZoneLocation>));
            // These two methods are only checked for existence here, because later code calls them
            // directly.
            if (typeof(ZDOMan).GetMethod("GetAllZDOsWithPrefabIterative", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null || typeof(ZoneSystem).GetMethod("GetLocationIcon", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) == null) throw new MissingMethodException("Native vendor reconciliation/location contract");
        }

        internal static void Update()
        {
            var rpc = ZRoutedRpc.instance;
            // A new RPC instance means a new session, so the handler is registered on it and both
            // timers are zeroed so that checks run at once. Reports are cleared so messages can
            // log again.
            if (rpc != null && rpc != registeredRpc) { rpc.Register<Vector3, float>(ProposalRpc, Receive); registeredRpc = rpc; next = nextProposal = 0f; reports.Clear(); Report("rpc", "Placement RPC registered; waiting for world/location data."); }
            // Everything below runs at most every 0.25 seconds of real time.
            if (Time.realtimeSinceStartup < next) return; next = Time.realtimeSinceStartup + .25f;
            if (!ZNet.instance || !Game.instance || !ZoneSystem.instance || !ZNetScene.instance) return;
            if (!GemVendor.Prefab) { Report("prefab-wait", "Prefab not registered; placement cannot proceed. Check registration errors; retry scheduled.", true); return; }
            // Server work runs on each 0.25-second tick, before the ten-second proposal gate, so a
            // host both scans and proposes.
            if (ZNet.instance.IsServer()) Server();
            // Proposals need a local player and run at most every ten seconds.
            if (Time.realtimeSinceStartup < nextProposal || !Player.m_localPlayer) return; nextProposal = Time.realtimeSinceStartup + 10f;
            if (!TryStart(out var center, out float startRadius)) { Report("location-wait", "Starting location unresolved; retry scheduled in 10s.", true); return; }
            Report("location", $"Starting stones resolved: key={startName(Game.instance)}, center={center}, native exterior radius={startRadius:0.##}, server={ZNet.instance.IsServer()}.");
            // The player must be within 160 m of the centre (a squared distance of 25600), and the
            // zone must be loaded. GroundClear relies on physics raycasts against loaded
            // colliders.
            if ((Player.m_localPlayer.transform.position - center).sqrMagnitude > 160*160 || !ZoneSystem.instance.IsZoneLoaded(center) || !ZNetScene.instance.IsAreaReady(center)) { Report("area-wait", "Starting area is distant or not fully loaded; retry scheduled in 10s."); return; }
            // A live Location within 4 m of the centre (squared distance 16) supplies the rotation
            // and replaces the radius with its own exterior radius. Otherwise, the first loaded
            // proxy within 4 m supplies only the rotation.
            var location = Location.GetLocation(center); Quaternion rotation = Quaternion.identity; if (location && ((location.transform.position - center).sqrMagnitude <= 16)) { rotation = location.transform.rotation; startRadius = location.m_exteriorRadius; }
            else { foreach (var p in UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None)) if ((p.transform.position - center).sqrMagnitude <= 16) { rotation = p.transform.rotation; break; } Report("transform-fallback", "Live starting Location unavailable; using native location position and loaded proxy rotation (identity only if proxy absent).", true); }
            float circle = CircleRadius(center, startRadius);
            // Any active vendor identity component in the scene means a vendor already exists
            // locally, so no proposal is sent.
            foreach (var v in UnityEngine.Object.FindObjectsByType<GemVendorIdentity>(FindObjectsSortMode.None)) if (v.gameObject.activeInHierarchy) { Report("loaded", $"Existing vendor Unity instance loaded at {v.transform.position}; no spawn request."); return; }
            Report("search", $"Placement search initiated: circle boundary={circle:0.##}m, rings 3–6m outside; origin={center}.");
            if (!TryPlacement(center, rotation, circle, out var spot)) { Report("blocked", "Placement failed: all candidates were unloaded, wet, uneven or obstructed. No terrain/objects changed; retry scheduled in 10s.", true); return; }
            Report("candidate", $"Selected clear candidate {spot}; measured circle={circle:0.##}, role={(ZNet.instance.IsServer() ? "server/host" : "client proposal")}.");
            // The host passes its own UID as the sender, so Receive skips the distance check it
            // applies to remote peers.
            if (ZNet.instance.IsServer()) Receive(ZNet.GetUID(), spot, circle); else if (registeredRpc != null) registeredRpc.InvokeRoutedRPC(serverPeer(registeredRpc), ProposalRpc, spot, circle);
        }
        /// <summary>
        /// Reads the start location key and takes the centre from its location icon. Only the
        /// server falls back to the instance closest to the world origin. The radius comes from the
        /// closest generated instance on the server, or else from the location definition. It
        /// succeeds only when the radius is positive.
        /// </summary>
        private static bool TryStart(out Vector3 center, out float radius)
        {
            center = default; radius = 0; var key = startName(Game.instance); if (string.IsNullOrEmpty(key)) return false;
            if (!ZoneSystem.instance.GetLocationIcon(key, out center)) { if (!ZNet.instance.IsServer() || !ZoneSystem.instance.FindClosestLocation(key, Vector3.zero, out var anchor)) return false; center = anchor.m_position; }
            if (ZNet.instance.IsServer() && ZoneSystem.instance.FindClosestLocation(key, center, out var instance)) radius = instance.m_location.m_exteriorRadius; else { var definition = locationDefinition(ZoneSystem.instance, key); if (definition != null) radius = definition.m_exteriorRadius; }
            return radius > 0;
        }

        /// <summary>
        /// True only for a record whose prefab hash is zero but whose identity string, written by
        /// Policy, equals the vendor prefab id.
        /// </summary>
        internal static bool Recoverable(int prefab, string identity) => prefab == 0 && identity == GemVendor.PrefabId;
        /// <summary>
        /// Runs on the server each tick. It needs generated locations and a resolvable start
        /// location before doing anything.
        /// </summary>
        private static void Server()
        {
            if (ZDOMan.instance == null || !ZoneSystem.instance.LocationsGenerated || !TryStart(out _, out _)) return;
            // A change of manager, scene or world discards all progress, so records from a
            // previous world are never reused.
            if (manager != ZDOMan.instance || scene != ZNetScene.instance || world != ZNet.instance.GetWorldUID()) { manager = ZDOMan.instance; scene = ZNetScene.instance; world = ZNet.instance.GetWorldUID(); scanIndex = 0; scanned = applied = false; known = ZDOID.None; matches.Clear(); requests.Clear(); Report("authority", $"Server authority active for world {world}; beginning complete persistent identity scan."); }
            // The iterative scan returns false until it has covered every record; scanIndex
            // carries its progress into the next tick.
            if (!scanned) { if (!manager.GetAllZDOsWithPrefabIterative(GemVendor.PrefabId, matches, ref scanIndex)) return; scanned = true;
                // When no record has the vendor prefab, every record is walked once. The first
                // recoverable record is given server ownership and the correct prefab hash, and
                // the search stops there.
                if (matches.Count == 0) foreach (var z in allRecords(manager).Values) if (z.IsValid() && Recoverable(z.GetPrefab(), z.GetString("vwg.gemvendor.identity"))) { z.SetOwner(ZNet.GetUID()); z.SetPrefab(GemVendor.PrefabId.GetStableHashCode()); matches.Add(z); Report("repair", $"Repaired own legacy hash-zero record {z.m_uid} in place at {z.GetPosition()}; unrelated records untouched."); break; }
                // The first match becomes the vendor. Extra matches are only warned about, so no
                // record is ever deleted.
                if (matches.Count > 0) { known = matches[0].m_uid; GemVendor.Log.LogInfo($"[VWG GemVendor] Existing persistent vendor found: ZDO {known}, prefab={matches[0].GetPrefab()}, position={matches[0].GetPosition()}; reusing identity ({matches.Count} matches)."); if (matches.Count > 1) GemVendor.Log.LogWarning("[VWG GemVendor] pre-existing duplicates found; no additional vendor will be created. No persisted entity was deleted."); } else GemVendor.Log.LogInfo("[VWG GemVendor] complete persisted-world scan found no vendor; waiting for a safe loaded-area proposal."); }
            // Policy is written once per known record. If the record has vanished, the full rescan
            // starts over before any replacement can be created.
            if (!known.IsNone() && !applied) { var z = manager.GetZDO(known); if (z == null) { Report("lost-record", $"Known vendor {known} is unavailable; a complete rescan is required before replacement.", true); known = ZDOID.None; scanned = applied = false; scanIndex = 0; matches.Clear(); return; } Policy(z); applied = true; }
            // Every five seconds, it confirms the record still exists and, if it is instantiated
            // locally, counts enabled renderers. A count of zero is logged as a warning.
            if (!known.IsNone() && Time.realtimeSinceStartup >= nextInstanceCheck) { nextInstanceCheck = Time.realtimeSinceStartup + 5f; var z = manager.GetZDO(known); if (z == null) { Report("lost-record", $"Known vendor {known} no longer exists; restarting full scan before any replacement.", true); known = ZDOID.None; scanned = applied = false; scanIndex = 0; matches.Clear(); return; } if (scene.FindInstance(z) is ZNetView view && view) { int visible = 0; foreach (Renderer r in view.GetComponentsInChildren<Renderer>(true)) if (r.enabled && r.gameObject.activeInHierarchy) visible++; Report("instance", $"Vendor Unity/network instance confirmed: {known}, position={view.transform.position}, active={view.gameObject.activeInHierarchy}, active renderers={visible}.", visible == 0); } else Report("instance-wait", $"Vendor record {known} has prefab {z.GetPrefab()}; no local Unity instance yet (possibly unloaded/dedicated). Native streaming will retry."); }
        }
        /// <summary>
        /// Takes server ownership and writes a price of at least 1, the enabled flag, and the
        /// identity string later checked by Recoverable.
        /// </summary>
        private static void Policy(ZDO z) { z.SetOwner(ZNet.GetUID()); z.Set(GemVendor.PriceKey, Math.Max(1, GemVendor.Price.Value)); z.Set(GemVendor.EnabledKey, GemVendor.Enabled.Value); z.Set("vwg.gemvendor.identity", GemVendor.PrefabId); }
        /// <summary>
        /// Creates the vendor record from a proposal, but only after every gate passes. Any failed
        /// gate leaves the proposer to retry on its own ten-second cycle.
        /// </summary>
        private static void Receive(long sender, Vector3 candidate, float measuredRadius)
        {
            // Creation is allowed only on the server, after a completed scan, while no vendor is
            // known and the context matches. This limits creation to once per scan state.
            if (!ZNet.instance || !ZNet.instance.IsServer() || !GemVendor.Enabled.Value || !GemVendor.Prefab || !scanned || !known.IsNone() || manager == null || manager != ZDOMan.instance || scene != ZNetScene.instance || world != ZNet.instance.GetWorldUID() || !ZoneSystem.instance.LocationsGenerated || !TryStart(out var center, out float startRadius)) { Report("request-wait", $"Spawn request deferred: not server/enabled/registered/scanned, or persistent identity already reserved. Retry scheduled on proposing peer."); return; }
            // The timestamp is stored before the remaining checks, so a rejected proposal also
            // starts that sender's five-second cooldown.
            if (requests.TryGetValue(sender, out float then) && Time.realtimeSinceStartup - then < 5) return; requests[sender] = Time.realtimeSinceStartup;
            // A remote sender's reference position must lie within 200 m of the centre.
            if (sender != ZNet.GetUID()) { var peer = ZNet.instance.GetPeer(sender); if (peer == null || (peer.GetRefPos() - center).sqrMagnitude > 200 * 200) return; }
            // The measured radius must be between 6 and max(startRadius, 12) + 12. For example, a
            // start radius of 10 allows up to 24. The candidate must also lie in the annulus for
            // that radius.
            if (!Finite(measuredRadius) || measuredRadius < 6 || measuredRadius > Math.Max(startRadius, 12) + 12 || !WithinAnnulus(center, candidate, measuredRadius)) { Report("reject-bounds", "Candidate rejected: invalid measured circle/boundary offset; retry scheduled.", true); return; }
            // The candidate must be within 4 m of the generated terrain height and more than 0.5 m
            // above water level.
            float terrain = WorldGenerator.instance.GetHeight(candidate); if (Math.Abs(candidate.y - terrain) > 4 || candidate.y <= water(ZoneSystem.instance) + .5f) { Report("reject-height", $"Candidate {candidate} rejected: native terrain={terrain:0.##}, water={water(ZoneSystem.instance):0.##}; retry scheduled.", true); return; }
            // When the server has the area loaded, it repeats the clearance test and requires the
            // ground point to be within 0.5 m of the candidate (a squared distance of 0.25).
            if (ZoneSystem.instance.IsZoneLoaded(candidate) && Heightmap.FindHeightmap(candidate)) { if (!GroundClear(candidate, out var ground) || (ground - candidate).sqrMagnitude > .25f) { Report("reject-clearance", "Server clearance recheck rejected candidate; retry scheduled.", true); return; } }
            Report("attempt", $"Vendor spawn attempted by server: {candidate}, prefab={GemVendor.PrefabId}.");
            // The new record is persistent and solid, and its rotation faces the circle centre
            // horizontally. Setting known and applied here blocks further creation.
            var created = manager.CreateNewZDO(candidate, GemVendor.PrefabId.GetStableHashCode()); if (created == null) return; known = created.m_uid; created.SetPrefab(GemVendor.PrefabId.GetStableHashCode()); created.Persistent = true; created.Type = ZDO.ObjectType.Solid; created.SetRotation(Quaternion.LookRotation(new Vector3(center.x - candidate.x, 0, center.z - candidate.z), Vector3.up)); Policy(created); applied = true; GemVendor.Log.LogInfo($"[VWG GemVendor] Persistent vendor created: ZDO {known}, prefab={created.GetPrefab()}, position={candidate}; awaiting native Unity instantiation. Price={GemVendor.Price.Value}, two rank-1 blanks.");
        }
        /// <summary>
        /// Ring 0 sits 3 m outside the boundary and ring 3 sits 6 m outside. An exterior radius of
        /// 8 gives 11, 12, 13 and 14 m.
        /// </summary>
        internal static float RingRadius(float exterior, int ring) => exterior + 3 + ring;
        /// <summary>
        /// Uses horizontal distance only. The bounds are exterior + 2.5 to exterior + 6.5, leaving
        /// 0.5 m of slack around the ring radii. An exterior radius of 8 accepts 10.5 to 14.5 m.
        /// </summary>
        internal static bool WithinAnnulus(Vector3 center, Vector3 p, float exterior) { if (!Finite(p.x) || !Finite(p.y) || !Finite(p.z)) return false; Vector3 d = p - center; d.y = 0; float min = exterior + 2.5f, max = exterior + 6.5f; return d.sqrMagnitude >= min * min && d.sqrMagnitude <= max * max; }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
        /// <summary>
        /// Counts BossStones within max(fallback, 12) + 6 m horizontally and 10 m vertically. The
        /// radius is the largest stone distance or solid-collider footprint, where a footprint is
        /// the distance to the bounds centre plus the horizontal extents diagonal. Footprints
        /// beyond max(fallback, 12) + 10 are ignored.
        /// </summary>
        private static float CircleRadius(Vector3 center, float fallback)
        {
            int count = 0; float radius = 0;
            foreach (var stone in UnityEngine.Object.FindObjectsByType<BossStone>(FindObjectsSortMode.None)) { Vector3 d = stone.transform.position - center; d.y = 0; if (d.magnitude > Math.Max(fallback, 12f) + 6 || Math.Abs(stone.transform.position.y - center.y) > 10) continue; count++; radius = Math.Max(radius, d.magnitude); foreach (Collider collider in stone.GetComponentsInChildren<Collider>()) if (collider.enabled && !collider.isTrigger) { var b = collider.bounds; Vector3 c = b.center - center; c.y = 0; float outer = c.magnitude + new Vector2(b.extents.x, b.extents.z).magnitude; if (outer <= Math.Max(fallback, 12) + 10) radius = Math.Max(radius, outer); } }
            // Needs at least four stones and a radius of 6 m or more; otherwise the native radius
            // is used, floored at 6.
            if (count >= 4 && radius >= 6) { Report("geometry", $"Measured starting-circle outer geometry: {count} BossStones, boundary radius={radius:0.##}m, native location radius={fallback:0.##}m."); return radius; }
            Report("geometry-fallback", $"Only {count} BossStones measurable; using native location radius {fallback:0.##}m, not the location origin as a boundary.", true); return Math.Max(6, fallback);
        }
        /// <summary>
        /// A key that repeats its last message is never logged again, and a changed message waits
        /// until ten seconds after the last one logged. The stored time updates only when something
        /// is logged.
        /// </summary>
        private static void Report(string key, string message, bool warning = false) { if (reports.TryGetValue(key, out var old) && (old.Item1 == message || Time.realtimeSinceStartup - old.Item2 < 10f)) return; reports[key] = (message, Time.realtimeSinceStartup); if (warning) GemVendor.Log.LogWarning("[VWG GemVendor] " + message); else GemVendor.Log.LogInfo("[VWG GemVendor] " + message); }
        private static bool TryPlacement(Vector3 center, Quaternion rotation, float radius, out Vector3 result)
        {
            var reasons = new Dictionary<string, int>();
            // Integer division yields angles of 0, 15, −15, 30, −30 and so on, up to −165 and then
            // 180 at step 23. These are rotated from the location's forward direction. Inner rings
            // are tried first, and the first clear spot wins.
            for (int ring = 0; ring < 4; ring++) for (int step = 0; step < 24; step++) { float d = step == 0 ? 0 : (step + 1) / 2 * 15 * (step % 2 == 1 ? 1 : -1); Vector3 offset = rotation * (Quaternion.AngleAxis(d, Vector3.up) * Vector3.forward) * RingRadius(radius, ring); if (GroundClear(center + offset, out result)) return true; reasons.TryGetValue(groundReason, out int count); reasons[groundReason] = count + 1; }
            // Joining the dictionary prints each reason with its rejection count.
            Report("search-failure-details", "Candidate rejections: " + string.Join("; ", reasons) + ". Retry scheduled in 10s.", true); result = default; return false;
        }
        /// <summary>
        /// Tests a spot with physics. On success, it returns the terrain hit point as the spot; on
        /// failure, it records the reason through Reject.
        /// </summary>
        private static bool GroundClear(Vector3 point, out Vector3 result)
        {
            result = default; if (!ZoneSystem.instance.IsZoneLoaded(point) || !Heightmap.FindHeightmap(point)) return Reject("unloaded zone/heightmap");
            if (mask == 0) mask = LayerMask.GetMask("terrain", "Default", "Default_small", "static_solid", "piece", "vehicle", "character", "character_net", "character_noenv", "hitbox");
            // Casts a 40 m ray down from 12 m above the spot. A normal y of at least 0.92 limits
            // the slope to about 23 degrees.
            if (!Physics.Raycast(point + Vector3.up * 12f, Vector3.down, out var terrain, 40f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)) return Reject("terrain ray missed"); if (terrain.normal.y < .92f) return Reject("slope too steep"); if (terrain.point.y <= water(ZoneSystem.instance) + .5f) return Reject("water clearance");
            // Four probes 1.3 m out in each direction must hit terrain within 0.3 m of the centre
            // height.
            Vector3 p = terrain.point; foreach (Vector3 d in new[] { Vector3.forward, Vector3.back, Vector3.left, Vector3.right }) { if (!Physics.Raycast(p + d * 1.3f + Vector3.up * 3f, Vector3.down, out var n, 6f, LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore) || Math.Abs(n.point.y - p.y) > .3f) return Reject("uneven footprint"); }
            // The capsule's 1.2 m radius reaches from 0.2 m to 3.4 m above the ground.
            if (Physics.CheckCapsule(p + Vector3.up * 1.4f, p + Vector3.up * 2.2f, 1.2f, mask, QueryTriggerInteraction.Ignore)) return Reject("body capsule obstructed");
            // Pieces or vehicles within a 2 m sphere, or anywhere in a 10 m column overhead, count
            // as construction or a roof.
            int blockers = LayerMask.GetMask("piece", "vehicle"); if (Physics.CheckSphere(p + Vector3.up, 2f, blockers, QueryTriggerInteraction.Ignore) || Physics.Raycast(p + Vector3.up * .2f, Vector3.up, 10f, blockers, QueryTriggerInteraction.Ignore)) return Reject("construction/roof clearance"); result = p; return true;
        }
        /// <summary>
        /// Lets GroundClear record the reason and fail in one expression.
        /// </summary>
        private static bool Reject(string reason) { groundReason = reason; return false; }
    }
    internal static class GemVisuals
    {
        /// <summary>
        /// Applies the icon first, then replaces each usable material on every renderer, including
        /// inactive children, with a tinted copy.
        /// </summary>
        internal static void Apply(GameObject prefab, ItemDrop.ItemData item, SocketColor color)
        {
            GemIcons.Apply(item, prefab.name);
            var tint = (Color)SocketColours.Tint(color);
            foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                // The array is edited and then assigned back below, which is what puts the
                // replacements on the renderer.
                var materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    var source = materials[i];
                    // Null materials, unsupported shaders and error shaders are left unchanged.
                    if (source == null || source.shader == null || !source.shader.isSupported || source.shader.name == "Hidden/InternalErrorShader")
                        continue;
                    // Copying keeps the tint off the source material, which other objects may
                    // share.
                    var material = new Material(source);
                    // Each colour property the shader has is tinted, emission included, so
                    // differently written shaders still take the colour.
                    foreach (var name in new[] { "_Color", "_BaseColor", "_TintColor", "_EmissionColor" }) if (material.HasProperty(name)) material.SetColor(name, tint);
                    materials[i] = material;
                }
                renderer.sharedMaterials = materials;
            }
        }
    }
}

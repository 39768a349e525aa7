// Stand-in for the game's Projectile (assembly_valheim): a shot that flies under gravity and drag, hits what its path meets and ends.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour, IProjectile
{
    public float m_gravity;
    public float m_drag;
    public float m_aoe;
    public float m_rayRadius;
    public float m_ttl = 4f;
    public bool m_hitMidFlight;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    public bool m_respawnItemOnHit;
    public ItemDrop.ItemData m_spawnItem;
    public EffectList m_hitEffects = new EffectList();

    private static int s_rayMask;
    private ZNetView m_nview;
    private Character m_owner;
    private HitData m_damage;
    private Vector3 m_vel;
    private Vector3 m_startPoint;
    private bool m_haveStartPoint, m_didHit, m_didBounce;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (s_rayMask == 0)
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "hitbox", "vehicle");
    }

    /// <summary>
    /// hitNoise and item are ignored in this stub. The game keeps hitNoise and uses it to make
    /// AI-alerting noise where the shot lands.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        if (m_respawnItemOnHit && ammo != null) m_spawnItem = ammo;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    // The object a collider belongs to for hits: the nearest IDestructible above it, else the collider's own object.
    public static GameObject FindHitObject(Collider collider)
    {
        IDestructible destructible = collider.GetComponentInParent<IDestructible>();
        return destructible is Component component ? component.gameObject : collider.gameObject;
    }

    // The owner and, without PvP on both sides, other players are not hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool IsValidTarget(IDestructible destructible)
    {
        if (!(destructible is Character character)) return true;
        if (character == m_owner || character.IsDead()) return false;
        return m_owner == null || !m_owner.IsPlayer() || !character.IsPlayer() || (m_owner.IsPVPEnabled() && character.IsPVPEnabled());
    }

    private void FixedUpdate()
    {
        if (m_didHit || (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner())) return;
        float dt = Time.deltaTime;
        Vector3 position = transform.position;
        if (!m_haveStartPoint)
        {
            m_startPoint = position;
            m_haveStartPoint = true;
        }
        m_ttl -= dt;
        if (m_ttl <= 0f)
        {
            Remove();
            return;
        }
        m_vel += Vector3.down * (m_gravity * dt);
        m_vel *= Mathf.Max(0f, 1f - m_drag * dt);
        Vector3 step = m_vel * dt;
        float distance = step.magnitude;
        if (distance <= 0f) return;
        RaycastHit[] hits = Physics.SphereCastAll(position, m_rayRadius, step / distance, distance, s_rayMask, QueryTriggerInteraction.Ignore);
        Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
        foreach (RaycastHit hit in hits)
        {
            GameObject go = FindHitObject(hit.collider);
            IDestructible destructible = go.GetComponent<IDestructible>();
            if ((m_owner != null && go.transform.IsChildOf(m_owner.transform)) || (destructible != null && !IsValidTarget(destructible))) continue;
            OnHit(hit.collider, hit.point, false, hit.normal);
            return;
        }
        Vector3 next = position + step;
        if (ZoneSystem.instance != null && next.y < ZoneSystem.instance.m_waterLevel)
        {
            OnHit(null, new Vector3(next.x, ZoneSystem.instance.m_waterLevel, next.z), true, Vector3.up);
            return;
        }
        transform.position = next;
        transform.rotation = Quaternion.LookRotation(m_vel);
    }

    // Deals the carried hit to what was struck, splashes around it, plays the hit effects and ends the flight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        m_didHit = true;
        transform.position = hitPoint;
        GameObject go = collider != null ? FindHitObject(collider) : null;
        IDestructible destructible = go != null ? go.GetComponent<IDestructible>() : null;
        if (!water && destructible != null && IsValidTarget(destructible))
        {
            m_damage.m_point = hitPoint;
            m_damage.m_dir = m_vel.normalized;
            m_damage.m_hitCollider = collider;
            destructible.Damage(m_damage);
        }
        if (!water && m_aoe > 0f) DoAOE(hitPoint, go);
        m_hitEffects.Create(hitPoint, Quaternion.LookRotation(normal.sqrMagnitude > 0f ? normal : Vector3.up));
        if (m_respawnItemOnHit && m_spawnItem != null) ItemDrop.DropItem(m_spawnItem, 1, hitPoint, transform.rotation);
        bool stay = !water && (destructible is Character ? m_stayAfterHitDynamic : m_stayAfterHitStatic);
        if (!stay) Remove();
    }

    private void DoAOE(Vector3 point, GameObject direct)
    {
        var struck = new HashSet<GameObject> { direct };
        foreach (Collider collider in Physics.OverlapSphere(point, m_aoe, s_rayMask, QueryTriggerInteraction.Ignore))
        {
            GameObject go = FindHitObject(collider);
            IDestructible destructible = go.GetComponent<IDestructible>();
            if (destructible == null || !IsValidTarget(destructible) || !struck.Add(go)) continue;
            HitData hit = m_damage.Clone();
            hit.m_point = collider.ClosestPoint(point);
            destructible.Damage(hit);
        }
    }

    private void Remove()
    {
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

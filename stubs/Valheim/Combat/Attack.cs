// Stand-in for the game's Attack (assembly_valheim): one swing, area blow or projectile volley, from start through trigger to end.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

[Serializable]
public class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, Area }

    private class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public int m_attackRandomAnimations;
    public int m_attackChainLevels;
    public bool m_loopingAttack;
    public bool m_consumeItem;
    public bool m_hitTerrain = true;
    public float m_attackStamina = 20f;
    public float m_attackEitr;
    public float m_attackEitrAdd;
    public float m_attackHealth;
    public float m_attackHealthPercentage;
    public bool m_attackHealthLowBlockUse;
    public float m_speedFactor = 0.2f;
    public float m_damageMultiplier = 1f;
    public float m_forceMultiplier = 1f;
    public float m_staggerMultiplier = 1f;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public bool m_bowDraw;
    public float m_drawDurationMin;
    public float m_drawStaminaDrain;
    public float m_drawEitrDrain;
    public string m_drawAnimationState = "";
    public EffectList m_hitEffect = new EffectList();
    public EffectList m_startEffect = new EffectList();
    public EffectList m_triggerEffect = new EffectList();
    public GameObject m_spawnOnTrigger;

    public float m_attackRange = 1.5f;
    public float m_attackHeight = 0.6f;
    public float m_attackHeightChar1;
    public float m_attackHeightChar2;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public float m_attackRayWidth;
    public float m_attackRayWidthCharExtra;
    public float m_maxYAngle;
    public float m_attackAngle = 90f;
    public bool m_multiHit = true;
    public bool m_lowerDamagePerHit = true;

    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public float m_projectileAccuracy = 10f;
    public float m_projectileAccuracyMin = 20f;
    public int m_projectiles = 1;
    public int m_projectileBursts = 1;
    public float m_burstInterval;
    public bool m_perBurstResourceUsage;

    // Seconds of animation (at speed 1) until the hit frame and until the attack is over.
    private const float TriggerTime = 0.35f, Duration = 0.8f, Lunge = 1f, ChainWindow = 1.2f;
    // Everything melee and area hits can strike; set when the first attack starts.
    private static int m_snowShovelRayMask;

    private Humanoid m_character;
    private Rigidbody m_body;
    private ZSyncAnimation m_zanim;
    private CharacterAnimEvent m_animEvent;
    private VisEquipment m_visEquipment;
    private ItemDrop.ItemData m_weapon;
    private ItemDrop.ItemData m_ammoItem;
    private float m_attackDrawPercentage;
    private int m_chainLevel;
    private float m_time;
    private bool m_wasInAttack, m_triggered, m_done;
    private int m_projectileBurstsFired;
    private float m_burstTimer;

    public Attack Clone() => (Attack)MemberwiseClone();

    // Binds the attack to its character and weapon, checks and pays the costs, and starts the animation.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent, VisEquipment visEquipment,
        ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack, float attackDrawPercentage)
    {
        m_character = character;
        m_body = body;
        m_zanim = zanim;
        m_animEvent = animEvent;
        m_visEquipment = visEquipment;
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_snowShovelRayMask == 0)
            m_snowShovelRayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "character", "character_net", "hitbox", "vehicle");
        if (m_requiresReload && timeSinceLastAttack < m_reloadTime) return false;
        float stamina = GetAttackStamina();
        if (stamina > 0f && !character.HaveStamina(stamina)) return false;
        float eitr = GetAttackEitr(character, weapon);
        if (eitr > 0f && !character.HaveEitr(eitr)) return false;
        float health = m_attackHealth + character.GetMaxHealth() * m_attackHealthPercentage / 100f;
        if (health > 0f && m_attackHealthLowBlockUse && character.GetHealth() <= health) return false;
        if (!string.IsNullOrEmpty(weapon.m_shared.m_ammoType) && (m_ammoItem = character.GetAmmoItem()) == null) return false;
        if (!m_perBurstResourceUsage)
        {
            character.UseStamina(stamina);
            character.UseEitr(eitr);
        }
        if (health > 0f) character.UseHealth(health);
        string animation = m_attackAnimation;
        if (m_attackChainLevels > 1)
        {
            bool chained = previousAttack != null && previousAttack.m_attackAnimation == m_attackAnimation && timeSinceLastAttack < ChainWindow;
            m_chainLevel = chained ? (previousAttack.m_chainLevel + 1) % m_attackChainLevels : 0;
            animation += m_chainLevel;
        }
        else if (m_attackRandomAnimations > 1) animation += Random.Range(0, m_attackRandomAnimations);
        if (m_zanim != null && animation.Length > 0) m_zanim.SetTrigger(animation);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;

    // The weapon's own primary cost, plus this attack's extra.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackEitr(Character character, ItemDrop.ItemData weapon) => weapon.m_shared.m_attack.m_attackEitr + m_attackEitrAdd;

    // Runs the attack's plain timeline: start effects, a small lunge, the hit frame, extra bursts, the end.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_done) return;
        Transform origin = GetAttackOrigin();
        if (!m_wasInAttack)
        {
            m_wasInAttack = true;
            if (m_animEvent != null) m_animEvent.Speed(1f);
            m_weapon.m_shared.m_startEffect.Create(origin.position, m_character.transform.rotation, origin);
            m_startEffect.Create(origin.position, m_character.transform.rotation, origin);
        }
        float step = dt * (m_animEvent != null ? m_animEvent.GetSpeed() : 1f);
        m_time += step;
        if (!m_triggered)
        {
            if (m_attackType != AttackType.Projectile) m_character.AddRootMotion(m_character.transform.forward * (Lunge * step));
            // The hit frame comes after a fixed 0.35 s of animation time here. In the game, an
            // event in the attack animation calls OnAttackTrigger through the character.
            if (m_time >= TriggerTime)
            {
                m_triggered = true;
                m_character.OnAttackTrigger();
            }
        }
        else if (m_projectileBurstsFired > 0 && m_projectileBurstsFired < m_projectileBursts && (m_burstTimer += dt) >= m_burstInterval)
        {
            m_burstTimer = 0f;
            m_projectileBurstsFired++;
            FireProjectileBurst();
        }
        if (m_time >= Duration && (m_projectileBurstsFired == 0 || m_projectileBurstsFired >= m_projectileBursts)) Stop();
    }

    public bool IsDone() => m_done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop() => m_done = true;

    // The hit frame: a melee swing, an area blow or a projectile volley, then durability wear.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_character == null || m_weapon == null) return;
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        else
        {
            Transform origin = GetAttackOrigin();
            m_weapon.m_shared.m_triggerEffect.Create(origin.position, m_character.transform.rotation);
            m_triggerEffect.Create(origin.position, m_character.transform.rotation);
            if (m_attackType == AttackType.Area) DoAreaAttack();
            else DoMeleeAttack();
        }
        if (m_weapon.m_shared.m_useDurability) m_weapon.m_durability -= m_weapon.m_shared.m_useDurabilityDrain * Game.m_durabilityRate;
        if (m_spawnOnTrigger != null) Object.Instantiate(m_spawnOnTrigger, m_character.transform.position, m_character.transform.rotation);
    }

    private Transform GetAttackOrigin()
    {
        Transform root = m_character.transform;
        return string.IsNullOrEmpty(m_attackOriginJoint) ? root : FindChild(root, m_attackOriginJoint) ?? root;
    }

    private static Transform FindChild(Transform parent, string name)
    {
        foreach (Transform child in parent)
        {
            Transform found = child.name == name ? child : FindChild(child, name);
            if (found != null) return found;
        }
        return null;
    }

    private void GetMeleeAttackDir(out Transform originJoint, out Vector3 attackDir)
    {
        originJoint = GetAttackOrigin();
        attackDir = m_character.transform.forward;
    }

    // Keeps one hit point per object: the nearest.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance)
    {
        HitPoint known = list.Find(hit => hit.go == go);
        if (known == null) list.Add(new HitPoint { go = go, collider = collider, point = point, distance = distance });
        else if (distance < known.distance) { known.collider = collider; known.point = point; known.distance = distance; }
    }

    private GameObject TargetOf(Collider collider)
    {
        GameObject go = Projectile.FindHitObject(collider);
        return go == null || go.transform.IsChildOf(m_character.transform) ? null : go;
    }

    // Everything within range and inside the swing's arc in front of the character takes the weapon's damage.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoMeleeAttack()
    {
        GetMeleeAttackDir(out Transform origin, out Vector3 forward);
        Vector3 center = origin.position + Vector3.up * m_attackHeight + m_character.transform.right * m_attackOffset;
        var hits = new List<HitPoint>();
        // One overlap sphere plus an arc filter stands in for the game's melee sweep, which
        // sphere-casts rays of m_attackRayWidth across m_attackAngle. m_hitTerrain is not
        // consulted here.
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRange + m_attackRayWidth, m_snowShovelRayMask, QueryTriggerInteraction.Ignore))
        {
            GameObject target = TargetOf(collider);
            if (target == null) continue;
            Vector3 point = collider.ClosestPoint(center);
            Vector3 flat = point - center;
            flat.y = 0f;
            if (flat.sqrMagnitude > 0.0001f && Vector3.Angle(forward, flat) > m_attackAngle * 0.5f) continue;
            AddHitPoint(hits, target, collider, point, Vector3.Distance(center, point));
        }
        hits.Sort((a, b) => a.distance.CompareTo(b.distance));
        // The damage is shared among the things that take it, not the ground the swing also touches.
        int struck = hits.FindAll(h => h.go.GetComponent<IDestructible>() != null).Count;
        float factor = m_lowerDamagePerHit && struck > 1 ? 1f / struck : 1f;
        foreach (HitPoint hitPoint in hits)
        {
            IDestructible destructible = hitPoint.go.GetComponent<IDestructible>();
            if (destructible == null) continue;
            // These hits carry no push force, stagger, backstab bonus or skill scaling. So
            // m_forceMultiplier and m_staggerMultiplier change nothing here, unlike in the game's
            // hits.
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = hitPoint.point, m_dir = forward, m_hitCollider = hitPoint.collider, m_dodgeable = true };
            hit.SetAttacker(m_character);
            ModifyDamage(hit, factor);
            destructible.Damage(hit);
            m_hitEffect.Create(hitPoint.point, Quaternion.identity);
            if (!m_multiHit) break;
        }
    }

    // A sphere of m_attackRayWidth (plus the extra against characters) m_attackRange ahead of the character.
    private void DoAreaAttack()
    {
        Transform origin = GetAttackOrigin();
        Transform root = m_character.transform;
        Vector3 center = origin.position + Vector3.up * m_attackHeight + root.forward * m_attackRange + root.right * m_attackOffset;
        var struck = new HashSet<GameObject>();
        foreach (Collider collider in Physics.OverlapSphere(center, m_attackRayWidth + m_attackRayWidthCharExtra, m_snowShovelRayMask, QueryTriggerInteraction.Ignore))
        {
            GameObject target = TargetOf(collider);
            IDestructible destructible = target != null ? target.GetComponent<IDestructible>() : null;
            Vector3 point = collider.ClosestPoint(center);
            if (destructible == null || (!(destructible is Character) && Vector3.Distance(point, center) > m_attackRayWidth) || !struck.Add(target)) continue;
            var hit = new HitData { m_damage = m_weapon.GetDamage(), m_point = point, m_dir = (point - center).normalized, m_hitCollider = collider, m_dodgeable = true };
            hit.SetAttacker(m_character);
            ModifyDamage(hit, 1f);
            destructible.Damage(hit);
            m_hitEffect.Create(point, Quaternion.identity);
        }
    }

    // Scales a hit of this attack by its damage multiplier and the caller's factor.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyDamage(HitData hitData, float damageFactor)
    {
        hitData.m_damage.Modify(m_damageMultiplier * damageFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ProjectileAttackTriggered()
    {
        Transform origin = GetAttackOrigin();
        m_weapon.m_shared.m_triggerEffect.Create(origin.position, m_character.transform.rotation);
        m_triggerEffect.Create(origin.position, m_character.transform.rotation);
        m_projectileBurstsFired = 1;
        m_burstTimer = 0f;
        FireProjectileBurst();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform origin = GetAttackOrigin();
        Transform root = m_character.transform;
        spawnPoint = origin.position + root.up * m_attackHeight + root.forward * m_attackRange + root.right * m_attackOffset;
        aimDir = m_character.GetLookDir();
    }

    // One burst: m_projectiles shots sharing the weapon's (and ammo's) damage, each set up with its own hit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FireProjectileBurst()
    {
        if (m_perBurstResourceUsage)
        {
            float stamina = GetAttackStamina(), eitr = GetAttackEitr(m_character, m_weapon);
            if ((stamina > 0f && !m_character.HaveStamina(stamina)) || (eitr > 0f && !m_character.HaveEitr(eitr))) return;
            m_character.UseStamina(stamina);
            m_character.UseEitr(eitr);
        }
        ItemDrop.ItemData ammo = m_ammoItem;
        if (ammo != null && !m_character.GetInventory().RemoveItem(ammo, 1)) return;
        GameObject prefab = m_attackProjectile != null ? m_attackProjectile : ammo?.m_shared.m_attack.m_attackProjectile;
        if (prefab == null) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        HitData.DamageTypes damage = m_weapon.GetDamage();
        if (ammo != null) damage.Add(ammo.GetDamage());
        float draw = m_bowDraw ? m_attackDrawPercentage : 1f;
        float speed = Mathf.Lerp(m_projectileVelMin, m_projectileVel, draw);
        float spread = Mathf.Lerp(m_projectileAccuracyMin, m_projectileAccuracy, draw);
        Quaternion aim = Quaternion.LookRotation(aimDir);
        for (int i = 0; i < m_projectiles; i++)
        {
            Vector3 dir = aim * Quaternion.Euler(Random.Range(-spread, spread), Random.Range(-spread, spread), 0f) * Vector3.forward;
            GameObject go = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(dir));
            var hit = new HitData { m_damage = damage, m_point = spawnPoint, m_dir = dir, m_ranged = true, m_dodgeable = true };
            hit.SetAttacker(m_character);
            ModifyDamage(hit, 1f);
            IProjectile projectile = go.GetComponent<IProjectile>();
            projectile.Setup(m_character, dir * speed, 0f, hit, m_weapon, ammo);
        }
    }
}

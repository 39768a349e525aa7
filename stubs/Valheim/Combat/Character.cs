// Stand-in for the game's Character (assembly_valheim): health and hits, movement, root motion and the shared character state.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Boss }

    private static readonly List<Character> s_characters = new List<Character>();

    public Faction m_faction = Faction.ForestMonsters;
    public bool m_tamed;
    // Maximum health; the current value starts here.
    public float m_health = 10f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_acceleration = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public EffectList m_hitEffects = new EffectList();
    public EffectList m_deathEffects = new EffectList();
    public EffectList m_jumpEffects = new EffectList();
    public GameObject m_visual;

    protected ZNetView m_nview;
    protected Rigidbody m_body;
    protected Collider m_collider;
    protected ZSyncAnimation m_zanim;
    protected Animator m_animator;
    protected CharacterAnimEvent m_animEvent;
    protected SEMan m_seman;
    protected bool m_attack, m_attackHold, m_secondaryAttack, m_secondaryAttackHold;
    protected bool m_run, m_blocking, m_crouchToggled, m_pvp, m_flying;
    protected Vector3 m_moveDir;
    protected Vector3 m_pushForce;
    protected Vector3 m_rootMotion;
    protected float m_staggerTimer;
    private float m_currentHealth;
    private bool m_dead;
    private bool m_groundContact;
    private Vector3 m_velocity;
    private static int s_groundMask;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_currentHealth = m_health;
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_animEvent = GetComponentInChildren<CharacterAnimEvent>();
        m_seman = new SEMan(this);
        if (s_groundMask == 0) s_groundMask = LayerMask.GetMask("terrain", "static_solid", "Default", "piece", "vehicle");
    }

    protected virtual void OnDestroy() => s_characters.Remove(this);

    protected virtual void FixedUpdate()
    {
        float dt = Time.deltaTime;
        if (m_staggerTimer > 0f) m_staggerTimer -= dt;
        if (!IsDead()) UpdateWalking(dt);
        UpdateBody(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character character in s_characters)
            if (Vector3.Distance(character.transform.position, point) < radius) characters.Add(character);
    }

    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsDead() => m_dead;
    public float GetHealth() => m_currentHealth;
    public float GetMaxHealth() => m_health;
    public void SetHealth(float health) => m_currentHealth = Mathf.Min(health, m_health);
    // Paid health never kills: at least 1 is left.
    public void UseHealth(float amount) => m_currentHealth = Mathf.Max(1f, m_currentHealth - amount);
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public GameObject GetVisual() => m_visual;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetLookDir() => transform.forward;
    public HitData.DamageModifiers GetDamageModifiers() => m_damageModifiers;
    public virtual bool InAttack() => false;
    public virtual bool InDodge() => false;
    public virtual bool IsDodgeInvincible() => false;
    public virtual bool IsTeleporting() => false;
    public bool IsStaggering() => m_staggerTimer > 0f;
    public void Stagger() => m_staggerTimer = 1f;
    public bool IsBlocking() => m_blocking && !InAttack();
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0f;
    public bool IsCrouching() => m_crouchToggled;
    public bool IsFlying() => m_flying;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => ZoneSystem.instance != null && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.2f;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    // The body's velocity when there is one; otherwise the character keeps its own.
    protected Vector3 Velocity
    {
        get => m_body != null ? m_body.linearVelocity : m_velocity;
        set { if (m_body != null) m_body.linearVelocity = value; else m_velocity = value; }
    }

    public virtual float GetStamina() => 0f;
    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float amount) { }
    public virtual float GetEitr() => 0f;
    public virtual float GetMaxEitr() => 0f;
    public virtual bool HaveEitr(float amount = 0f) => true;
    public virtual void UseEitr(float amount) { }

    // Entry point of every hit; the owner applies it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (IsDead() || (hit.m_dodgeable && IsDodgeInvincible())) return;
        // The hit is applied here at once with sender 0, while the game sends it by RPC to the
        // owner of the object, which applies it there.
        RPC_Damage(0L, hit);
    }

    // Resistances scale each type, then the summed damage comes off health.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier _);
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        m_hitEffects.Create(hit.m_point, Quaternion.identity, transform);
        m_currentHealth -= total;
        if (m_currentHealth <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDeath()
    {
        m_currentHealth = 0f;
        m_dead = true;
        m_deathEffects.Create(transform.position, transform.rotation);
        if (IsPlayer()) return;
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddRootMotion(Vector3 vel)
    {
        if (InDodge() || InAttack()) m_rootMotion += vel;
    }

    // Vertical speed is replaced, horizontal speed adds to the current motion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceJump(Vector3 vel, bool effects = true)
    {
        Vector3 velocity = Velocity;
        Velocity = new Vector3(velocity.x + vel.x, vel.y, velocity.z + vel.z);
        m_groundContact = false;
        if (effects) m_jumpEffects.Create(transform.position, transform.rotation);
    }

    protected virtual float GetAttackSpeedFactorMovement() => 1f;

    // Falls under gravity and stands on the first solid surface below, or on the terrain height where there is none.
    private void UpdateBody(float dt)
    {
        Vector3 velocity = Velocity;
        Vector3 position = transform.position;
        if (!m_groundContact || velocity.y > 0f) velocity.y += Physics.gravity.y * dt;
        position += velocity * dt;
        float ground = Physics.Raycast(position + Vector3.up * 0.5f, Vector3.down, out RaycastHit hit, 1000f, s_groundMask, QueryTriggerInteraction.Ignore)
            ? hit.point.y : WorldGenerator.instance.GetHeight(position);
        m_groundContact = velocity.y <= 0f && position.y <= ground + 0.05f;
        if (m_groundContact)
        {
            position.y = Mathf.Max(position.y, ground);
            velocity.y = 0f;
        }
        transform.position = position;
        Velocity = velocity;
    }

    // Steers toward the wanted move speed, adds pushes and applies root motion.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWalking(float dt)
    {
        Vector3 moveDir = m_moveDir;
        moveDir.y = 0f;
        Vector3 velocity = Velocity;
        bool grounded = IsOnGround();
        float baseSpeed = m_run ? m_runSpeed : m_speed;
        float speed = baseSpeed * GetAttackSpeedFactorMovement();
        m_seman.ApplyStatusEffectSpeedMods(ref speed, moveDir);
        Vector3 wanted = moveDir.normalized * speed;
        float step = (grounded ? m_acceleration : m_acceleration * 0.2f) * dt;
        velocity.x = Mathf.MoveTowards(velocity.x, wanted.x, step * Mathf.Max(baseSpeed, 1f));
        velocity.z = Mathf.MoveTowards(velocity.z, wanted.z, step * Mathf.Max(baseSpeed, 1f));
        Velocity = velocity + m_pushForce;
        m_pushForce = Vector3.zero;
        transform.position += m_rootMotion;
        m_rootMotion = Vector3.zero;
    }
}

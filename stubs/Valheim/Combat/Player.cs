// Stand-in for the game's Player (assembly_valheim): the local player's buttons, attack input and bow draw, stamina and Eitr.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public float m_maxStamina = 100f;
    public float m_maxEitr = 100f;
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    public float m_eitrRegen = 2f;
    public float m_maxInteractDistance = 5f;
    private float m_stamina, m_eitr, m_staminaRegenTimer;
    // A press stays queued this long, so a press during an attack starts the next one.
    private float m_queuedAttackTimer, m_queuedSecondAttackTimer;
    private float m_dodgeTimer;
    private bool m_teleporting, m_attached, m_sitting, m_inEmote, m_minorAction;
    private const float QueueTime = 0.5f;

    protected override void Awake()
    {
        base.Awake();
        m_faction = Faction.Players;
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
        if (m_localPlayer == null) m_localPlayer = this;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        if (m_localPlayer == this) m_localPlayer = null;
    }

    private void Update()
    {
        float dt = Time.deltaTime;
        UpdateStats(dt);
        if (this != m_localPlayer || IsDead()) return;
        bool input = TakeInput();
        m_attack = input && (ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack"));
        m_attackHold = input && (ZInput.GetButton("Attack") || ZInput.GetButton("JoyAttack"));
        m_secondaryAttack = input && (ZInput.GetButtonDown("SecondaryAttack") || ZInput.GetButtonDown("JoySecondaryAttack"));
        m_secondaryAttackHold = input && (ZInput.GetButton("SecondaryAttack") || ZInput.GetButton("JoySecondaryAttack"));
        m_run = input && ZInput.GetButton("Run");
        m_blocking = input && ZInput.GetButton("Block");
        Vector3 move = Vector3.zero;
        if (input && ZInput.GetButton("Forward")) move += transform.forward;
        if (input && ZInput.GetButton("Backward")) move -= transform.forward;
        if (input && ZInput.GetButton("Right")) move += transform.right;
        if (input && ZInput.GetButton("Left")) move -= transform.right;
        m_moveDir = move;
        if (input && ZInput.GetButtonDown("Use")) Interact();
        PlayerAttackInput(dt);
    }

    // "Use": the first thing straight ahead within reach, when it is an Interactable.
    private void Interact()
    {
        if (Physics.Raycast(GetCenterPoint(), transform.forward, out RaycastHit hit, m_maxInteractDistance) &&
            hit.collider.GetComponentInParent<Interactable>() is Interactable interactable)
            interactable.Interact(this, false, false);
    }

    private void UpdateStats(float dt)
    {
        if (m_dodgeTimer > 0f) m_dodgeTimer -= dt;
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && !InAttack()) m_stamina = Mathf.Min(m_maxStamina, m_stamina + m_staminaRegen * dt);
        m_eitr = Mathf.Min(m_maxEitr, m_eitr + m_eitrRegen * dt);
    }

    // Starts attacks from the button flags: on press (kept queued for a moment) for melee and staffs, on release for a drawn bow.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt)
    {
        if (InPlaceMode()) return;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon != null && weapon.m_shared.m_attack.m_bowDraw)
        {
            UpdateBowDraw(weapon, dt);
            return;
        }
        if (m_attack) { m_queuedAttackTimer = QueueTime; m_queuedSecondAttackTimer = 0f; }
        if (m_secondaryAttack) { m_queuedSecondAttackTimer = QueueTime; m_queuedAttackTimer = 0f; }
        m_queuedAttackTimer -= dt;
        m_queuedSecondAttackTimer -= dt;
        if (m_queuedAttackTimer > 0f && StartAttack(null, false)) m_queuedAttackTimer = 0f;
        if (m_queuedSecondAttackTimer > 0f && StartAttack(null, true)) m_queuedSecondAttackTimer = 0f;
    }

    private void UpdateBowDraw(ItemDrop.ItemData weapon, float dt)
    {
        string drawState = weapon.m_shared.m_attack.m_drawAnimationState;
        if (m_attackDrawTime < 0f)
        {
            if (!(m_attack || m_attackHold) || InAttack()) return;
            m_attackDrawTime = 0f;
            if (m_zanim != null && !string.IsNullOrEmpty(drawState)) m_zanim.SetBool(drawState, true);
        }
        else if (m_attackHold)
        {
            m_attackDrawTime += dt;
            UseStamina(weapon.GetDrawStaminaDrain() * dt);
            UseEitr(weapon.GetDrawEitrDrain() * dt);
        }
        else
        {
            StartAttack(null, false);
            if (m_zanim != null && !string.IsNullOrEmpty(drawState)) m_zanim.SetBool(drawState, false);
            m_attackDrawTime = -1f;
        }
    }

    /// <summary>
    /// Only death, the inventory window and the console block input in this stub. The game's check
    /// also covers chat, text input, menus and other open windows.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsDead() && !InventoryGui.IsVisible() && !Console.IsVisible();

    public override bool IsPlayer() => true;
    public long GetPlayerID() => ZNet.GetUID();
    public void SetPVP(bool enabled) => m_pvp = enabled;
    /// <summary>
    /// The stub treats a Tool in the right hand as place mode. In the game, place mode is decided
    /// by the build pieces the player has open.
    /// </summary>
    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Tool;
    public void Dodge() => m_dodgeTimer = 0.7f;
    public override bool InDodge() => m_dodgeTimer > 0f;
    public override bool IsDodgeInvincible() => m_dodgeTimer > 0.2f;
    public override bool IsTeleporting() => m_teleporting;
    public bool IsAttached() => m_attached;
    public bool IsSitting() => m_sitting;
    public bool InEmote() => m_inEmote;
    public bool InMinorAction() => m_minorAction;

    /// <summary>
    /// The game's Message also takes an optional amount and icon, and forwards the message to the
    /// owning client. This stub only shows it on the local MessageHud.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg);
    }

    public override float GetStamina() => m_stamina;
    public override bool HaveStamina(float amount = 0f) => m_stamina > amount;
    public override void UseStamina(float amount)
    {
        if (amount <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }
    public override float GetEitr() => m_eitr;
    public override float GetMaxEitr() => m_maxEitr;
    public override bool HaveEitr(float amount = 0f) => m_eitr > amount;
    public override void UseEitr(float amount) { if (amount > 0f) m_eitr = Mathf.Max(0f, m_eitr - amount); }
}

// Stand-in for the game's Humanoid (assembly_valheim): equipment, the running attack and bow draw.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem, m_leftItem, m_ammoItem;
    protected ItemDrop.ItemData m_hiddenRightItem, m_hiddenLeftItem;
    protected Attack m_currentAttack, m_previousAttack;
    protected float m_timeSinceLastAttack = 999f;
    // Seconds the bow has been drawn; -1 while not drawing.
    protected float m_attackDrawTime = -1f;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_visEquipment = GetComponent<VisEquipment>();
    }

    protected override void FixedUpdate()
    {
        base.FixedUpdate();
        float dt = Time.deltaTime;
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null && !m_currentAttack.IsDone()) m_currentAttack.Update(dt);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon() =>
        m_rightItem != null && m_rightItem.IsWeapon() ? m_rightItem : m_leftItem != null && m_leftItem.IsWeapon() ? m_leftItem : null;

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem);

    // Right hand takes one- and two-handed items, the left hand bows and shields; two-handed items free the other hand.
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        ItemDrop.ItemData.ItemType type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Ammo) { Swap(ref m_ammoItem, item); return; }
        bool left = type is ItemDrop.ItemData.ItemType.Bow or ItemDrop.ItemData.ItemType.Shield or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        bool both = type is ItemDrop.ItemData.ItemType.TwoHandedWeapon or ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft or ItemDrop.ItemData.ItemType.Bow;
        if (left) { Swap(ref m_leftItem, item); if (both) Swap(ref m_rightItem, null); }
        else { Swap(ref m_rightItem, item); if (both) Swap(ref m_leftItem, null); }
        if (m_visEquipment != null) m_visEquipment.SetRightItem(m_rightItem);
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (item == m_ammoItem) Swap(ref m_ammoItem, null);
        if (item == m_leftItem) Swap(ref m_leftItem, null);
        if (item == m_rightItem) Swap(ref m_rightItem, null);
        if (m_visEquipment != null) m_visEquipment.SetRightItem(m_rightItem);
    }

    private static void Swap(ref ItemDrop.ItemData slot, ItemDrop.ItemData item)
    {
        if (slot != null) slot.m_equipped = false;
        slot = item;
        if (item != null) item.m_equipped = true;
    }

    // The equipped ammo, else the first ammo in the bag that fits the weapon.
    public ItemDrop.ItemData GetAmmoItem()
    {
        string ammoType = GetCurrentWeapon()?.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(ammoType)) return null;
        if (m_ammoItem != null && m_inventory.ContainsItem(m_ammoItem) && m_ammoItem.m_shared.m_ammoType == ammoType) return m_ammoItem;
        return m_inventory.GetAllItems().Find(item =>
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoType);
    }

    public override bool InAttack() => m_currentAttack != null && !m_currentAttack.IsDone();

    protected override float GetAttackSpeedFactorMovement() => InAttack() ? m_currentAttack.m_speedFactor : 1f;

    // Clones the weapon's attack and starts it; the started clone becomes the current attack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || InAttack() || IsDead()) return false;
        if (secondaryAttack && string.IsNullOrEmpty(weapon.m_shared.m_secondaryAttack.m_attackAnimation)) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack.Clone() : weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, m_body, m_zanim, m_animEvent, m_visEquipment, weapon, m_previousAttack, m_timeSinceLastAttack, GetAttackDrawPercentage()))
            return false;
        m_previousAttack = m_currentAttack;
        m_currentAttack = attack;
        m_timeSinceLastAttack = 0f;
        return true;
    }

    // Reached from the attack's timing when its hit frame comes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal void OnAttackTrigger()
    {
        if (m_currentAttack != null) m_currentAttack.OnAttackTrigger();
    }

    // Share of the bow's minimum draw time already held, 0..1.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackDrawPercentage()
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        // Nothing in this stub ever sets m_attackDrawTime to a value of 0 or more, so this always
        // returns 0 for a bow. In the game the draw time grows while the attack is held.
        if (weapon == null || !weapon.m_shared.m_attack.m_bowDraw || m_attackDrawTime < 0f) return 0f;
        Attack attack = weapon.m_shared.m_attack;
        return attack.m_drawDurationMin > 0f ? Mathf.Clamp01(m_attackDrawTime / attack.m_drawDurationMin) : 1f;
    }
}

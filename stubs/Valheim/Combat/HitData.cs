// Stand-in for the game's HitData (assembly_valheim): one hit's damage, geometry and attacker, with resistances and wire form.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageTypes
    {
        /// <summary>
        /// The game's damage types also include chop and pickaxe damage, which this stub lacks. Its
        /// totals, resistances and wire form therefore leave them out.
        /// </summary>
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier;
            m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        public void Add(DamageTypes other)
        {
            m_damage += other.m_damage; m_blunt += other.m_blunt; m_slash += other.m_slash; m_pierce += other.m_pierce; m_fire += other.m_fire;
            m_frost += other.m_frost; m_lightning += other.m_lightning; m_poison += other.m_poison; m_spirit += other.m_spirit;
        }
    }

    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    public DamageTypes m_damage;
    public bool m_dodgeable;
    public bool m_ranged;
    public float m_skillRaiseAmount = 1f;
    public Vector3 m_point;
    public Vector3 m_dir;
    public Collider m_hitCollider;
    public ZDOID m_attacker = ZDOID.None;
    // The live attacker for hits made in this process; a deserialized hit finds it again by ZDOID.
    private Character m_attackerCharacter;

    public void SetAttacker(Character attacker)
    {
        m_attackerCharacter = attacker;
        m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    }

    public Character GetAttacker()
    {
        if (m_attackerCharacter) return m_attackerCharacter;
        GameObject go = m_attacker.IsNone() || ZNetScene.instance == null ? null : ZNetScene.instance.FindInstance(m_attacker);
        return go ? go.GetComponent<Character>() : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public HitData Clone() => (HitData)MemberwiseClone();

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    // Scales each damage type by the target's modifier and reports the strongest one that applied.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significant)
    {
        DamageModifier best = DamageModifier.Normal;
        float Scale(float value, DamageModifier mod)
        {
            if (value <= 0f) return value;
            if (mod != DamageModifier.Normal && mod != DamageModifier.Ignore && (best == DamageModifier.Normal || mod == DamageModifier.Immune)) best = mod;
            return value * mod switch
            {
                DamageModifier.Resistant => 0.5f, DamageModifier.VeryResistant => 0.25f, DamageModifier.Weak => 1.5f,
                DamageModifier.VeryWeak => 2f, DamageModifier.Immune => 0f, _ => 1f
            };
        }
        m_damage.m_blunt = Scale(m_damage.m_blunt, modifiers.m_blunt);
        m_damage.m_slash = Scale(m_damage.m_slash, modifiers.m_slash);
        m_damage.m_pierce = Scale(m_damage.m_pierce, modifiers.m_pierce);
        m_damage.m_fire = Scale(m_damage.m_fire, modifiers.m_fire);
        m_damage.m_frost = Scale(m_damage.m_frost, modifiers.m_frost);
        m_damage.m_lightning = Scale(m_damage.m_lightning, modifiers.m_lightning);
        m_damage.m_poison = Scale(m_damage.m_poison, modifiers.m_poison);
        m_damage.m_spirit = Scale(m_damage.m_spirit, modifiers.m_spirit);
        significant = best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Serialize(ref ZPackage pkg)
    {
        DamageTypes d = m_damage;
        foreach (float value in new[] { d.m_damage, d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit }) pkg.Write(value);
        pkg.Write(m_dodgeable); pkg.Write(m_ranged); pkg.Write(m_skillRaiseAmount);
        pkg.Write(m_point); pkg.Write(m_dir); pkg.Write(m_attacker);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ref ZPackage pkg)
    {
        m_damage = new DamageTypes
        {
            m_damage = pkg.ReadSingle(), m_blunt = pkg.ReadSingle(), m_slash = pkg.ReadSingle(), m_pierce = pkg.ReadSingle(), m_fire = pkg.ReadSingle(),
            m_frost = pkg.ReadSingle(), m_lightning = pkg.ReadSingle(), m_poison = pkg.ReadSingle(), m_spirit = pkg.ReadSingle()
        };
        m_dodgeable = pkg.ReadBool(); m_ranged = pkg.ReadBool(); m_skillRaiseAmount = pkg.ReadSingle();
        m_point = pkg.ReadVector3(); m_dir = pkg.ReadVector3(); m_attacker = pkg.ReadZDOID();
        m_attackerCharacter = null;
    }
}

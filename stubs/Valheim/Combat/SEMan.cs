// Stand-in for the game's SEMan (assembly_valheim): the status effects on one character.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class SEMan
{
    private Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character) { m_character = character; }

    public void AddStatusEffect(StatusEffect effect) => m_statusEffects.Add(effect);

    // Every effect adjusts the speed from the same base value.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir)
    {
        float baseSpeed = speed;
        foreach (StatusEffect effect in m_statusEffects) effect.ModifySpeed(baseSpeed, ref speed);
    }
}

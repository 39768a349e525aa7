// Stand-in for the game's StatusEffect (assembly_valheim): an effect on a character that may change its speed.
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public float m_speedModifier;

    public virtual void ModifySpeed(float baseSpeed, ref float speed) => speed += baseSpeed * m_speedModifier;
}

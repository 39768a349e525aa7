// Stand-in for the game's BaseAI (assembly_valheim): who counts as an enemy of whom.
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    // Players and tamed creatures form one side; other factions are hostile to everyone outside their own.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        if (a.IsPlayer() && b.IsPlayer()) return a.IsPVPEnabled() && b.IsPVPEnabled();
        bool aPlayers = a.IsPlayer() || a.IsTamed(), bPlayers = b.IsPlayer() || b.IsTamed();
        if (aPlayers || bPlayers) return aPlayers != bPlayers;
        return a.m_faction != b.m_faction;
    }
}

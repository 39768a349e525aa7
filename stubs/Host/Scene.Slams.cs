// The game's heavy blunt weapons for the slam skills (stand-in for the game's Iron Sledge prefab data).
using UnityEngine;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsSlams()
    {
        // The Iron Sledge's blow: one area of 3 m radius centred 1.5 m ahead, struck into the ground.
        Attack slam = FindPrefab("SledgeIron").GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
        slam.m_attackRange = 1.5f;
        slam.m_attackRayWidth = 3f;
        slam.m_attackStamina = 22f;
    }
}

// Stand-in for the game's EffectList (assembly_valheim): prefabs spawned together as one effect.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        // -1 plays for every variant.
        public int m_variant = -1;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var created = new List<GameObject>();
        foreach (EffectData effect in m_effectPrefabs)
        {
            if (!effect.m_enabled || effect.m_prefab == null || (variant >= 0 && effect.m_variant >= 0 && effect.m_variant != variant)) continue;
            GameObject go = Object.Instantiate(effect.m_prefab, basePos, baseRot);
            go.transform.localScale *= scale;
            // Every effect is parented to the given parent here, while in the game only entries
            // marked to attach are parented.
            if (baseParent != null) go.transform.SetParent(baseParent, true);
            created.Add(go);
        }
        return created.ToArray();
    }
}

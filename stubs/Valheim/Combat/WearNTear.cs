// Stand-in for the game's WearNTear (assembly_valheim): a built piece that takes damage and breaks.
using UnityEngine;

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage();
        if (m_health > 0f) return;
        ZNetView view = GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }
}

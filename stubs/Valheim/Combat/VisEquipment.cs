// Stand-in for the game's VisEquipment (assembly_valheim): the weapon model held in the right hand.
using UnityEngine;

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
    private GameObject m_rightItemInstance;

    // Shows the item's "attach" model (or the whole prefab) in the right hand.
    public void SetRightItem(ItemDrop.ItemData item)
    {
        if (m_rightItemInstance != null) Destroy(m_rightItemInstance);
        m_rightItemInstance = null;
        GameObject prefab = item?.m_dropPrefab;
        if (prefab == null) return;
        Transform attach = prefab.transform.Find("attach");
        Transform hand = m_rightHand != null ? m_rightHand : transform;
        m_rightItemInstance = Instantiate(attach != null ? attach.gameObject : prefab, hand, false);
    }
}

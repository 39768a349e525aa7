// Stand-in for the game's merchant prefab content: Haldor's animated, rendered model under the Trader.
using UnityEngine;

namespace Host;

public static partial class HostWorld
{
    static partial void AddPrefabsVendor()
    {
        GameObject haldor = FindPrefab("Haldor");
        if (haldor == null) return;
        var model = new GameObject("Visual", typeof(Animator), typeof(SkinnedMeshRenderer));
        model.transform.SetParent(haldor.transform, false);
    }
}

// Stand-in for the game's ZSyncAnimation (assembly_valheim): animator triggers and bools, shared with every peer.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        if (m_animator == null) m_animator = gameObject.AddComponent<Animator>();
    }

    public void SetTrigger(string name) => RPC_SetTrigger(ZNet.GetUID(), name);

    public void SetBool(string name, bool value) => m_animator.SetBool(name, value);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetTrigger(long sender, string name) => m_animator.SetTrigger(name);
}

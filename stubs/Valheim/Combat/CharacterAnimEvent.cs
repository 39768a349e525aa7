// Stand-in for the game's CharacterAnimEvent (assembly_valheim): the animation events of a character's rig, here the clip speed.
using System.Runtime.CompilerServices;
using UnityEngine;

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;

    // Resolved at Start, so the rig may be set up before or after its character component.
    private void Start()
    {
        m_character = GetComponentInParent<Character>();
        m_animator = GetComponentInChildren<Animator>();
    }

    // The clip's speed event; attacks play at this speed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale)
    {
        if (m_animator != null) m_animator.speed = speedScale;
    }

    public float GetSpeed() => m_animator != null ? m_animator.speed : 1f;
}

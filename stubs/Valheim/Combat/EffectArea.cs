// Stand-in for the game's EffectArea (assembly_valheim): a zone marker such as a fire's warmth or a no-build area (marker only).
using UnityEngine;

public class EffectArea : MonoBehaviour { }

// Stand-in for the game's BossStone (assembly_valheim): an offering stone of the start location (marker only).
using UnityEngine;

public class BossStone : MonoBehaviour { }

// Stand-in for the game's CreatureSpawner (assembly_valheim): a fixed spawn point of a creature (marker only).
using UnityEngine;

public class CreatureSpawner : MonoBehaviour { }

// Stand-in for the game's IProjectile (assembly_valheim): a fired object an attack sets up once per shot.
using UnityEngine;

public interface IProjectile
{
    void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo);
}

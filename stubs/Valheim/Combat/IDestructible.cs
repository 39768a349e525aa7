// Stand-in for the game's IDestructible (assembly_valheim): anything a hit can damage.
public interface IDestructible
{
    void Damage(HitData hit);
}

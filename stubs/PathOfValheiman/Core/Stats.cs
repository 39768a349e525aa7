// Stand-in for Path of Valheiman's stat model: stats, subjects, mods, stat sets, tunables and the local player's progress.
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;

namespace PassiveTree
{
    public enum Stat
    {
        AttackSpeedPct = 4, CastSpeedPct = 5, CritChance = 7, CritMulti = 8, RangePct = 10, StaminaCostPct = 11,
        DamagePct = 12, EitrCostPct = 13, AreaPct = 14, DurationPct = 15, DotMultiplier = 16, AilmentSpeed = 17,
        Conversion = 18, CreateGround = 19, FreeAttackChance = 20, BlastPct = 21, ChargedDamagePct = 22,
        ProjectileCount = 60, ProjectileCountChance = 61, ProjectilePierce = 65, ProjectileChain = 66, ProjectileSpeedPct = 68,
        ProjectileBounce = 474, ProjectilePierceChance = 966, ProjectileChainChance = 967, ProjectileBounceChance = 968,
        SourceShare = 1908
    }

    /// <summary>What a mod is limited to: hit kinds, damage types and ailments.</summary>
    public enum Subject
    {
        Attack = 1, Spell = 2, Melee = 3, Projectile = 4, Area = 5, DamageOverTime = 6, Weapon = 7,
        Physical = 45, Fire = 46, Frost = 47, Lightning = 48, Poison = 49, Spirit = 50,
        Bleeding = 110, Poisoning = 111, Chill = 112, Shock = 113, Piercing = 120
    }

    /// <summary>Flat and Inc values add up; More values multiply; Native values are base shares (conversion).</summary>
    public enum Form { Flat = 1, Inc = 2, More = 3, Native = 4 }

    public sealed class Mod
    {
        public Stat Stat;
        public float Value;
        public Form Form;
        /// <summary>The subjects the mod is limited to; empty applies everywhere.</summary>
        public Subject[] Overs = new Subject[0];

        public Mod(Stat stat, float value, bool more)
        {
            Stat = stat;
            Value = value;
            Form = more ? Form.More : Form.Inc;
        }

        internal bool Reaches(Subjects scope) => Overs == null || Overs.All(subject => scope != null && scope.Has(subject));
    }

    /// <summary>The subjects one hit or value is read for.</summary>
    public sealed class Subjects
    {
        private readonly HashSet<Subject> set;
        private Subjects(IEnumerable<Subject> subjects) { set = new HashSet<Subject>(subjects); }

        public static Subjects Of(params Subject[] subjects) => new Subjects(subjects ?? new Subject[0]);
        public bool Has(Subject subject) => set.Contains(subject);
        public Subjects And(Subject subject) => new Subjects(set.Append(subject));
        public override string ToString() => string.Join("+", set);
    }

    public sealed class StatSet
    {
        private readonly List<Mod> mods;
        public StatSet(IEnumerable<Mod> mods = null) { this.mods = new List<Mod>(mods ?? Enumerable.Empty<Mod>()); }

        /// <summary>Changes whenever the set is edited in place.</summary>
        public int Version { get; private set; }

        public void Replace(IEnumerable<Mod> next)
        {
            mods.Clear();
            mods.AddRange(next);
            Version++;
        }

        /// <summary>A new set holding these mods and the extra ones.</summary>
        public StatSet With(Mod[] extra) => new StatSet(mods.Concat(extra));

        /// <summary>Sum of the additive mods of a stat that reach the scope.</summary>
        public float Get(Stat stat, Subjects scope)
            => mods.Where(m => m.Stat == stat && m.Form != Form.More && m.Reaches(scope)).Sum(m => m.Value);

        /// <summary>Product of (1 + value) of the multiplicative mods of a stat that reach the scope.</summary>
        public float MulOf(Stat stat, Subjects scope)
            => mods.Where(m => m.Stat == stat && m.Form == Form.More && m.Reaches(scope)).Aggregate(1f, (product, m) => product * (1f + m.Value));

        /// <summary>A base value scaled by the stat's increases and multipliers in the scope.</summary>
        public float Apply(Stat stat, float value, Subjects scope) => value * (1f + Get(stat, scope)) * MulOf(stat, scope);

        /// <summary>Sum of every additive mod of the stat, whatever it is limited to.</summary>
        public float Get(Stat stat) => mods.Where(m => m.Stat == stat && m.Form != Form.More).Sum(m => m.Value);

        public bool Mentions(Stat stat) => mods.Any(m => m.Stat == stat);
    }

    /// <summary>Fixed numbers of the rules.</summary>
    public static class Tunables
    {
        private static readonly Dictionary<string, float> Values = new Dictionary<string, float>
        {
            ["ailment.poison.base-chance"] = 0.1f, ["crit.base-chance"] = 0.05f, ["charged.after-seconds"] = 2f,
            ["charged.stamina-more"] = 0.5f, ["blast.radius"] = 1.5f
        };

        public static float Of(string key) => Values.TryGetValue(key, out float value) ? value : 0f;
    }

    public static class Discrete
    {
        /// <summary>The whole part of a flat count, e.g. 1.9999 projectiles count as 2, 1.5 as 1.</summary>
        public static int Count(float value) => value <= 0f ? 0 : (int)System.Math.Floor(value + 0.0001f);
    }

    /// <summary>The passive talents one can take and the mods each grants.</summary>
    public static class Talents
    {
        internal static readonly Dictionary<string, Mod[]> Nodes = new Dictionary<string, Mod[]>
        {
            ["fire"] = new[] { new Mod(Stat.DamagePct, 0.2f, false) { Overs = new[] { Subject.Fire } } },
            ["cold"] = new[] { new Mod(Stat.DamagePct, 0.2f, false) { Overs = new[] { Subject.Frost } } },
            ["spell"] = new[] { new Mod(Stat.DamagePct, 0.15f, false) { Overs = new[] { Subject.Spell } } },
            ["haste"] = new[] { new Mod(Stat.AttackSpeedPct, 0.1f, false), new Mod(Stat.CastSpeedPct, 0.1f, false) },
            ["crit"] = new[] { new Mod(Stat.CritChance, 0.05f, false), new Mod(Stat.CritMulti, 0.25f, false) },
            ["area"] = new[] { new Mod(Stat.AreaPct, 0.2f, false) },
            ["volley"] = new[] { new Mod(Stat.ProjectileCount, 1f, false) { Overs = new[] { Subject.Projectile } } },
            ["endurance"] = new[] { new Mod(Stat.StaminaCostPct, -0.15f, false) },
            ["brute"] = new[] { new Mod(Stat.DamagePct, 0.25f, false) { Overs = new[] { Subject.Melee } } },
            ["blast"] = new[] { new Mod(Stat.BlastPct, 0.3f, false) { Overs = new[] { Subject.Melee } } }
        };
    }

    /// <summary>The local player's progress: taken talents, and the stats they, the skill-gem board and the
    /// wielded weapon's implicit grant.</summary>
    public sealed class Progress
    {
        private static Progress local;
        private static Player owner;
        private static bool dirty;
        public readonly HashSet<string> Taken = new HashSet<string>();
        public readonly StatSet Stats = new StatSet();
        private ItemDrop.ItemData weapon;
        private string implicitRoll;

        /// <summary>The local player's progress, or null when no player is in the world.</summary>
        public static Progress Current
        {
            get
            {
                Player player = Player.m_localPlayer;
                if (player == null) return null;
                if (owner != player) { owner = player; local = new Progress(); dirty = true; }
                ItemDrop.ItemData wielded = player.GetCurrentWeapon();
                string roll = null;
                wielded?.m_customData?.TryGetValue(Implicits.Key, out roll);
                if (dirty || wielded != local.weapon || roll != local.implicitRoll)
                {
                    dirty = false;
                    local.weapon = wielded;
                    local.implicitRoll = roll;
                    local.Stats.Replace(local.Mods(null));
                }
                return local;
            }
        }

        internal static void MarkDirty() => dirty = true;

        /// <summary>The mods of taken talents (plus one more, for previews), the board and the weapon implicit.</summary>
        internal IEnumerable<Mod> Mods(string extraTalent)
        {
            foreach (string talent in Taken.Append(extraTalent))
                if (talent != null && Talents.Nodes.TryGetValue(talent, out Mod[] mods))
                    foreach (Mod mod in mods) yield return mod;
            foreach (Mod mod in GemPlayer.Scheme.Mods) yield return mod;
            foreach (Mod mod in Implicits.ModsOf(weapon)) yield return mod;
        }
    }
}

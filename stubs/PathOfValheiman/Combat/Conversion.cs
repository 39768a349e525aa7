// Stand-in for Path of Valheiman's damage conversion: moving shares of one damage type into another on a hit.
using System.Runtime.CompilerServices;

namespace PassiveTree
{
    public static class Conversion
    {
        /// <summary>Element indexes: 0 Blunt, 1 Slash, 2 Pierce, 3 Fire, 4 Frost, 5 Lightning, 6 Poison, 7 Spirit.</summary>
        public const int Elements = 8;
        static readonly Subject[] Sources = { Subject.Physical, Subject.Physical, Subject.Physical, Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit };
        static readonly Subject[] Targets = { Subject.Fire, Subject.Frost, Subject.Lightning, Subject.Poison, Subject.Spirit };

        /// <summary>How much of each element ended up in each other one.</summary>
        public sealed class Converted
        {
            readonly float[,] amounts = new float[Elements, Elements];
            public float From(int from, int into) => amounts[from, into];
            public float Into(int into) { float sum = 0f; for (int i = 0; i < Elements; i++) sum += amounts[i, into]; return sum; }
            public void Add(int from, int into, float amount) => amounts[from, into] += amount;
            public void ScaleInto(int into, float factor) { for (int i = 0; i < Elements; i++) amounts[i, into] *= factor; }
        }

        /// <summary>
        /// Moves, for every source element, its Conversion shares (summed over the targets, scaled down to at most cap)
        /// into the target elements, and records what moved. 60% Physical to Frost turns 10 slash into 4 slash and 6 frost.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Hit(ref HitData.DamageTypes damage, StatSet stats, Subjects scope, Converted record, float cap)
        {
            if (stats == null) return;
            float[] before = Read(damage), after = (float[])before.Clone();
            var shares = new float[Targets.Length];
            for (int from = 0; from < Elements; from++)
            {
                if (before[from] <= 0f) continue;
                float total = 0f;
                for (int t = 0; t < Targets.Length; t++)
                    total += shares[t] = Targets[t] == Sources[from] ? 0f : UnityEngine.Mathf.Max(0f, CombatStats.ConversionShare(stats, scope, Sources[from], Targets[t]));
                if (total <= 0f) continue;
                float scale = total > cap ? cap / total : 1f;
                for (int t = 0; t < Targets.Length; t++)
                {
                    float moved = before[from] * shares[t] * scale;
                    if (moved <= 0f) continue;
                    int into = Index(Targets[t]);
                    after[from] -= moved;
                    after[into] += moved;
                    record?.Add(from, into, moved);
                }
            }
            Write(ref damage, after);
        }

        static int Index(Subject s) => s == Subject.Fire ? 3 : s == Subject.Frost ? 4 : s == Subject.Lightning ? 5 : s == Subject.Poison ? 6 : 7;

        static float[] Read(HitData.DamageTypes d) => new[] { d.m_blunt, d.m_slash, d.m_pierce, d.m_fire, d.m_frost, d.m_lightning, d.m_poison, d.m_spirit };

        static void Write(ref HitData.DamageTypes d, float[] v)
        {
            d.m_blunt = v[0]; d.m_slash = v[1]; d.m_pierce = v[2]; d.m_fire = v[3];
            d.m_frost = v[4]; d.m_lightning = v[5]; d.m_poison = v[6]; d.m_spirit = v[7];
        }
    }
}

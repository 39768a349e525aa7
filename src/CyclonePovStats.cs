/*
 * Compiles a delegate that reads four swing figures from PassiveTree types in another assembly,
 * with no compile-time reference to that assembly. Bind looks up every type and method by name, so
 * a missing member throws once when binding, not on each call. The compiled delegate takes the
 * current StatSet from Effects and resolves the weapon's affix profile and its swing scope. It
 * then returns the swing factor, the AreaPct value, its multiplier and the range factor as one
 * tuple.
 */
using HarmonyLib;
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace ValheimWeaponGems;
internal static class CyclonePovStats
{
    internal static ReadStats Bind(Assembly pov)
    { Type Find(string name) => pov.GetType("PassiveTree." + name, true);
      var effects = Find("Effects"); var stats = Find("StatSet"); var stat = Find("Stat");
      var subjects = Find("Subjects"); var affixes = Find("WeaponAffixes"); var blasts = Find("Blasts");
      var player = Expression.Parameter(typeof(Player), "player");
      var weapon = Expression.Parameter(typeof(ItemDrop.ItemData), "weapon");
      var snapshot = Expression.Variable(stats, "stats");
      var profileMethod = Method(affixes, "For", typeof(ItemDrop.ItemData), typeof(bool), typeof(bool), typeof(Humanoid));
      var profile = Expression.Variable(profileMethod.ReturnType, "profile");
      var scope = Expression.Variable(subjects, "scope");
      // AreaPct is parsed into the stat enum and typed as that enum, so the Get and MulOf calls
      // receive the exact parameter type they declare.
      var area = Expression.Constant(Enum.Parse(stat, "AreaPct"), stat);
      // This single false constant fills every bool argument of For, SwingScope and SwingFactor.
      var no = Expression.Constant(false);
      var combat = Expression.Field(profile, "Combat");
      // Steps run in order: the snapshot is null-checked before the profile and scope are built
      // from it, and the block's value is its last expression, the tuple.
      var body = Expression.Block(new[] { snapshot, profile, scope },
        Expression.Assign(snapshot, Expression.Call(Method(effects, "get_S"))),
        Expression.IfThen(Expression.Equal(snapshot, Expression.Constant(null, stats)),
          Expression.Throw(Expression.New(typeof(InvalidOperationException).GetConstructor([typeof(string)]),
            Expression.Constant("PoV player stats are not ready.")))),
        Expression.Assign(profile, Expression.Call(profileMethod, weapon, no, no, player)),
        Expression.Assign(scope, Expression.Call(Method(blasts, "SwingScope", profile.Type, typeof(bool), typeof(bool)), profile, no, no)),
        Expression.New(typeof(ValueTuple<float, float, float, float>).GetConstructor([typeof(float), typeof(float), typeof(float), typeof(float)]),
          Expression.Call(Method(effects, "SwingFactor", typeof(Player), stats, typeof(ItemDrop.ItemData), profile.Type, combat.Type,
            typeof(bool), typeof(bool), typeof(bool), typeof(bool)), player, snapshot, weapon, profile, combat, no, no, no, no),
          Expression.Call(snapshot, Method(stats, "Get", stat, subjects), area, scope),
          Expression.Call(snapshot, Method(stats, "MulOf", stat, subjects), area, scope),
          Expression.Call(Method(blasts, "RangeFactor", stats, subjects), snapshot, scope)));
      // Each Bind call repeats all lookups and the compilation.
      return Expression.Lambda<ReadStats>(body, player, weapon).Compile(); }
    /// <summary>
    /// DeclaredMethod matches only methods declared on the type itself with this exact parameter
    /// list; a miss becomes MissingMethodException naming the type and the method.
    /// </summary>
    private static MethodInfo Method(Type type, string name, params Type[] parameters) =>
        AccessTools.DeclaredMethod(type, name, parameters) ?? throw new MissingMethodException(type.FullName, name);
    /// <summary>
    /// The tuple elements follow the constructor argument order in the block: swing, area,
    /// multiplier, range.
    /// </summary>
    internal delegate (float swing, float area, float areaMultiplier, float range) ReadStats(Player player, ItemDrop.ItemData weapon);
}

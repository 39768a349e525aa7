/*
 * Builds a ground-targeted bow attack that fires five projectiles and deals its poison damage over
 * time per pod, and binds the reflection delegates that the pod code calls into. ToxicRainAttack
 * reads per-rank stats from the gem table, scales per-pod poison DPS by a config value and builds
 * the tooltip. Its Create method clones a donor Attack, sets projectile count, stamina and damage
 * multiplier, then registers the clone with the support, conversion and pod trackers. CanRoute
 * gates all of this on rank range and on several other systems reporting ready.
 * ToxicRainNative.Bind looks up members of a separate assembly by name and compiles typed
 * delegates for them. DotScale and every delegate start null, so Initialize and Bind must run
 * before BaseDps, Describe or any delegate call.
 */
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace ValheimWeaponGems
{
    internal static class ToxicRainAttack
    {
        internal const string PrefabId = "VWG_GemActiveToxicRain";
        internal const int BaseArrows=5; internal const float BaseDuration=1f,BaseRadius=1.8f,BaseSpread=3.5f; // PoE: 1 s/pod, 1.8 m AOE, 5 arrows.
        /// <summary>
        /// Null until Initialize binds it, so BaseDps and Describe throw before then; the value is
        /// clamped to 0–100 and read on every call, so a change applies to the next computation.
        /// </summary>
        internal static ConfigEntry<float> DotScale;
        // Base Poison DPS is PER POD.
        internal readonly struct Rank
        {
            /// <summary>
            /// Effectiveness becomes the clone's damage multiplier in Create, and Stamina becomes
            /// its stamina cost; PoeDps is only used through ScaledDps.
            /// </summary>
            internal readonly float Effectiveness,PoeDps; internal readonly int Stamina;
            internal Rank(float effectiveness,float poeDps,int stamina){Effectiveness=effectiveness;PoeDps=poeDps;Stamina=stamina;}
        }
        /// <summary>
        /// Does no range check of its own; CanRoute is what keeps rank between 1 and
        /// GemProgression.EffectiveMax.
        /// </summary>
        internal static Rank Stats(int rank) => SocketGemKinds.ToxicRain.At(rank);
        /// <summary>
        /// Example: a rank with PoeDps 20 and the default scale 0.1 gives 20 × 0.1 = 2 poison DPS
        /// per pod.
        /// </summary>
        internal static float ScaledDps(int rank,float scale) => Stats(rank).PoeDps*scale;
        internal static float BaseDps(int rank){return ScaledDps(rank,DotScale.Value);}
        /// <summary>
        /// Only these six supports pass; Create hands this filter to ResolvedSupports.Resolve, so
        /// any other socketed support is excluded from every tracker.
        /// </summary>
        internal static bool Accepts(SocketGemKinds.Definition s) =>
            s==SocketGemKinds.Multiple||s==SocketGemKinds.IncreasedArea||s==SocketGemKinds.AddedCold||
            s==SocketGemKinds.AddedLightning||s==SocketGemKinds.ColdToFire||s==SocketGemKinds.FasterProjectiles;
        /// <summary>
        /// Short-circuits left to right, so an out-of-range rank returns false before any readiness
        /// flag or the weapon check is read.
        /// </summary>
        internal static bool CanRoute(ItemDrop.ItemData weapon,int rank) =>
            rank>=1&&rank<=GemProgression.EffectiveMax&&ToxicRainPods.Ready&&ToxicRainPods.PodPrefab&&FrostBladesConversion.PoisonReady&&AttackSupportDamage.Ready&&
            StaffBasicAttack.AttackSelectionReady&&FireballSpell.ProjectilePipelineReady&&SpellVolleyResources.Ready&&PunctureAttack.SupportsWeapon(weapon);
        /// <summary>
        /// Binds the config entry before initializing the pods, so DotScale exists before any pod
        /// code could read it.
        /// </summary>
        internal static void Initialize(ConfigFile config,ManualLogSource log)
        {
            DotScale=config.Bind("ToxicRain","BasePodDotScale",0.1f,
                new ConfigDescription("Provisional beta scale of original PoE base DPS PER pod. Not a PoE-to-Valheim conversion formula. Does not scale landing/burst hits. New casts use the current value.",new AcceptableValueRange<float>(0f,100f)));
            ToxicRainPods.Initialize(log);
        }
        /// <summary>
        /// P1 renders Effectiveness as a percentage with one decimal (1.25 shows as 125.0%), and
        /// 0.### drops trailing zeros, so a DPS of 0.5 prints as 0.5.
        /// </summary>
        internal static string Describe(int rank)
        {
            Rank s=Stats(rank);
            return $"Active Skill Gem · Attack · Bow · Projectile · Area · Poison · Duration\n\nSkill Level: {rank}\n"+
                $"Weapon Damage per Landing/Burst: {s.Effectiveness:P1}\n"+
                $"Base Stamina Cost: {s.Stamina} per release · Eitr: 0\n"+
                $"5 base raining arrows · Base Pod Duration: 1 second\nBase Poison DoT per Pod: {BaseDps(rank):0.###}/s\n"+
                "60% Physical converted to Poison on hits. Independent overlapping pods; projectile damage modifiers also scale pod DoT.\n"+
                "5% movement reduction per pod, capped at 30%. Pierce/Chain do not apply to this ground-targeted rain.";
        }
        /// <summary>
        /// Every setting is written to the object Clone returns rather than to the donor. The donor
        /// supplies all fields not overwritten here.
        /// </summary>
        internal static Attack Create(Player owner,ItemDrop.ItemData weapon,int rank,Attack donor)
        {
            // With one burst and per-burst usage off, the stamina cost is charged once per
            // release, matching the tooltip.
            Attack a=donor.Clone(); a.m_projectiles=BaseArrows; a.m_projectileBursts=1; a.m_perBurstResourceUsage=false;
            a.m_attackStamina=Stats(rank).Stamina; a.m_attackEitr=a.m_attackEitrAdd=0; a.m_damageMultiplier=Stats(rank).Effectiveness;
            // One resolved support set is passed to all four trackers, so they agree on which
            // supports apply to this cast.
            var resolved=ResolvedSupports.Resolve(weapon,PrefabId,Accepts);
            SpearLanceAttack.TrackSecondary(a,owner,weapon,PrefabId,rank,resolved);
            AttackSupportDamage.Track(a,PrefabId,rank,weapon,resolved);
            FrostBladesConversion.Track(a,new FrostBladesConversion.Context{PhysicalToPoison=true,Supports=resolved});
            ToxicRainPods.Track(a,owner,weapon,rank,resolved);
            return a;
        }
    }

    /// <summary>
    /// Holds typed delegates over members of another assembly, so the pod code can call them
    /// without a compile-time reference. Each field stays null until Bind runs.
    /// </summary>
    internal static class ToxicRainNative
    {
        /// <summary>
        /// DeclaredOnly means members inherited from a base type are not found by M.
        /// </summary>
        private const System.Reflection.BindingFlags Flags=System.Reflection.BindingFlags.Public|
 System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Instance|
 System.Reflection.BindingFlags.Static|System.Reflection.BindingFlags.DeclaredOnly;
        /// <summary>
        /// With no argument types it looks up by name alone, which matches any overload. With
        /// argument types it requires an exact signature. A null result becomes a
        /// MissingMethodException, so Bind stops at the first missing member.
        /// </summary>
        private static System.Reflection.MethodInfo M(System.Type t,string name,params System.Type[] args)=>
            (args.Length==0?t.GetMethod(name,Flags):t.GetMethod(name,Flags,null,args,null))
            ??throw new System.MissingMethodException(t.FullName,name);
        internal static Func<Player,Vector3> Aim;
        internal static Func<Player,float,float> Duration;
        internal static Func<float,float> ScaleDot;
        internal static Func<object,float,float> ScaleDotFor;
        internal static FasterDelegate Faster;
        internal static Func<ItemDrop.ItemData,float,float> Area;
        internal static Action<Character,Player,float> Pay;
        internal static Action<Attack,HitData,float> Modify;
        internal static Action<Character,Character,HitData,ItemDrop.ItemData> Outgoing;
        internal static Action<Character,HitData> Deliver;
        internal static Func<Character,Character,bool> Hostile;
        internal static Action<Vector3,float,List<Character>> Nearby;
        internal static Func<Vector3,Character,Transform,bool> Reaches;
        /// <summary>
        /// PushArea returns the previous context as an int that must be handed back to Pop, so the
        /// two calls are used as a pair around area hits.
        /// </summary>
        internal static Func<int> PushArea,ActionOverride;
        internal static Action<int> Pop,SetAction;
        /// <summary>
        /// ClearShot returns the old value, which RestoreShot later writes back.
        /// </summary>
        internal static Func<object> ClearShot;
        internal static Action<object> RestoreShot;
        internal static Func<HitData,int> ActionOf;
        internal static Func<Attack> Creating;
        internal static Action<Attack> SetCreating;
        /// <summary>
        /// GetType is called with throwOnError true and Enum.Parse throws on unknown names, so any
        /// renamed type, enum member or method makes Bind throw instead of leaving a field null.
        /// </summary>
        internal static void Bind(System.Reflection.Assembly pov)
        {
            Aim=(Func<Player,Vector3>)M(pov.GetType("PassiveTree.Marksman+Rain",true),"AimPoint").CreateDelegate(typeof(Func<Player,Vector3>));
            Duration=(Func<Player,float,float>)M(pov.GetType("PassiveTree.EffectDuration",true),"Factor").CreateDelegate(typeof(Func<Player,float,float>));
            var hit=pov.GetType("PassiveTree.HitBuilder",true);
            Hostile=(Func<Character,Character,bool>)M(hit,"Hostile").CreateDelegate(typeof(Func<Character,Character,bool>));
            var reach=pov.GetType("PassiveTree.AreaReach",true);
            Nearby=(Action<Vector3,float,List<Character>>)M(reach,"InRange",typeof(Vector3),typeof(float),typeof(List<Character>)).CreateDelegate(typeof(Action<Vector3,float,List<Character>>));
            Reaches=(Func<Vector3,Character,Transform,bool>)M(reach,"Reaches",typeof(Vector3),typeof(Character),typeof(Transform)).CreateDelegate(typeof(Func<Vector3,Character,Transform,bool>));
            Modify=(Action<Attack,HitData,float>)M(typeof(Attack),"ModifyDamage").CreateDelegate(typeof(Action<Attack,HitData,float>));
            var tag=pov.GetType("PassiveTree.HitTag",true); var ctx=pov.GetType("PassiveTree.HitContext",true);
            // One boxed Area tag constant is reused by Outgoing, Deliver, PushArea and the hit
            // context built for Area.
            var area=System.Linq.Expressions.Expression.Constant(Enum.Parse(tag,"Area"));
            var attacker=System.Linq.Expressions.Expression.Parameter(typeof(Character));
            var target=System.Linq.Expressions.Expression.Parameter(typeof(Character));
            var hitData=System.Linq.Expressions.Expression.Parameter(typeof(HitData));
            var weapon=System.Linq.Expressions.Expression.Parameter(typeof(ItemDrop.ItemData));
            // The delegate's first parameter is passed as the first argument of Outgoing and its
            // second as the second, followed by the hit data, the weapon and the Area tag.
            Outgoing=System.Linq.Expressions.Expression.Lambda<Action<Character,Character,HitData,ItemDrop.ItemData>>(
                System.Linq.Expressions.Expression.Call(M(hit,"Outgoing"),target,attacker,hitData,weapon,area),
                target,attacker,hitData,weapon).Compile();
            Deliver=System.Linq.Expressions.Expression.Lambda<Action<Character,HitData>>(
                System.Linq.Expressions.Expression.Call(M(hit,"Deliver"),target,hitData,area),
                target,hitData).Compile();
            // The returned tag enum is converted to int so callers need no reference to the tag
            // type; Pop converts it back.
            PushArea=System.Linq.Expressions.Expression.Lambda<Func<int>>(
                System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Call(M(ctx,"Replace"),area),typeof(int))).Compile();
            var saved=System.Linq.Expressions.Expression.Parameter(typeof(int));
            Pop=System.Linq.Expressions.Expression.Lambda<Action<int>>(
                System.Linq.Expressions.Expression.Call(M(ctx,"Pop"),
                 System.Linq.Expressions.Expression.Convert(saved,tag)),saved).Compile();
            var crit=pov.GetType("PassiveTree.CriticalHits",true);
            ActionOf=(Func<HitData,int>)M(crit,"ActionOf").CreateDelegate(typeof(Func<HitData,int>));
            // Both lambdas read or write the static field directly with no conversion, so they
            // compile only while that field is an int.
            var overrideField=ctx.GetField("ActionOverride",Flags);
            ActionOverride=System.Linq.Expressions.Expression.Lambda<Func<int>>(
                System.Linq.Expressions.Expression.Field(null,overrideField)).Compile();
            SetAction=System.Linq.Expressions.Expression.Lambda<Action<int>>(
                System.Linq.Expressions.Expression.Assign(
                 System.Linq.Expressions.Expression.Field(null,overrideField),saved),saved).Compile();
            // ClearShot boxes the current static value, sets the field to a typed null and returns
            // the boxed old value. RestoreShot casts its argument back to the field type, so it
            // must receive what ClearShot returned or null.
            var currentShot=crit.GetField("currentShot",Flags);
            var previous=System.Linq.Expressions.Expression.Variable(typeof(object));
            ClearShot=System.Linq.Expressions.Expression.Lambda<Func<object>>(
                System.Linq.Expressions.Expression.Block(new[]{previous},
                 System.Linq.Expressions.Expression.Assign(previous,
                  System.Linq.Expressions.Expression.Convert(System.Linq.Expressions.Expression.Field(null,currentShot),typeof(object))),
                 System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(null,currentShot),
                  System.Linq.Expressions.Expression.Constant(null,currentShot.FieldType)),previous)).Compile();
            var restored=System.Linq.Expressions.Expression.Parameter(typeof(object));
            RestoreShot=System.Linq.Expressions.Expression.Lambda<Action<object>>(
                System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(null,currentShot),
                 System.Linq.Expressions.Expression.Convert(restored,currentShot.FieldType)),restored).Compile();
            // Creating and SetCreating read and replace the static projectile under construction,
            // so a caller can swap it in and restore it afterward.
            var creatingField=pov.GetType("PassiveTree.ProjectileMods",true).GetField("creatingProjectile",Flags);
            Creating=System.Linq.Expressions.Expression.Lambda<Func<Attack>>(
                System.Linq.Expressions.Expression.Field(null,creatingField)).Compile();
            var incoming=System.Linq.Expressions.Expression.Parameter(typeof(Attack));
            SetCreating=System.Linq.Expressions.Expression.Lambda<Action<Attack>>(
                System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(null,creatingField),
                 incoming),incoming).Compile();
            var stats=pov.GetType("PassiveTree.StatSet",true); var subject=pov.GetType("PassiveTree.Subject",true);
            var stat=pov.GetType("PassiveTree.Stat",true); var subjects=pov.GetType("PassiveTree.Subjects",true);
            // The Poison, Projectile and Area group is built once here and embedded as a constant,
            // so every ScaleDotFor call uses the same instance.
            var groupArray=Array.CreateInstance(subject,3);
            groupArray.SetValue(Enum.Parse(subject,"Poison"),0);
            groupArray.SetValue(Enum.Parse(subject,"Projectile"),1);
            groupArray.SetValue(Enum.Parse(subject,"Area"),2);
            var groups=System.Linq.Expressions.Expression.Constant(
                M(subjects,"Of").Invoke(null,new object[]{groupArray}),subjects);
            var ailments=pov.GetType("PassiveTree.DamagingAilments",true);
            var playerArg=System.Linq.Expressions.Expression.Parameter(typeof(Player));
            // By-ref parameters let Faster adjust both the DPS and the duration in place, which is
            // why it uses FasterDelegate rather than a Func.
            var dpsArg=System.Linq.Expressions.Expression.Parameter(typeof(float).MakeByRefType());
            var secondsArg=System.Linq.Expressions.Expression.Parameter(typeof(float).MakeByRefType());
            // The poison rate for the given player is computed first and passed into Faster along
            // with the two references.
            Faster=System.Linq.Expressions.Expression.Lambda<FasterDelegate>(
                System.Linq.Expressions.Expression.Call(M(ailments,"Faster"),System.Linq.Expressions.Expression.Call(M(ailments,"Rate"),
                 playerArg,System.Linq.Expressions.Expression.Constant(Enum.Parse(subject,"Poison"))),dpsArg,secondsArg),
                playerArg,dpsArg,secondsArg).Compile();
            var localStats=System.Linq.Expressions.Expression.Variable(stats);
            var statArg=System.Linq.Expressions.Expression.Parameter(typeof(float));
            // Casts its object argument to the stat set, applies the DamagePct stat for the
            // Poison, Projectile and Area group to the input, then multiplies by the DoT
            // multiplier for the same group.
            ScaleDotFor=System.Linq.Expressions.Expression.Lambda<Func<object,float,float>>(
                System.Linq.Expressions.Expression.Block(
                 new[]{localStats},
                 System.Linq.Expressions.Expression.Assign(
                  localStats,System.Linq.Expressions.Expression.Convert(restored,stats)),
                 System.Linq.Expressions.Expression.Multiply(
                  System.Linq.Expressions.Expression.Call(
                   localStats,M(stats,"Apply",stat,typeof(float),subjects),
                   System.Linq.Expressions.Expression.Constant(Enum.Parse(stat,"DamagePct")),
                   statArg,groups),
                  System.Linq.Expressions.Expression.Call(
                   M(pov.GetType("PassiveTree.DotMultiplier",true),"Of",stats,subjects),
                   localStats,groups))),
                restored,statArg).Compile();
            // Reads the static Effects.S on every call and forwards it to ScaleDotFor, so each
            // call uses the current stats.
            ScaleDot=System.Linq.Expressions.Expression.Lambda<Func<float,float>>(
                System.Linq.Expressions.Expression.Invoke(
                 System.Linq.Expressions.Expression.Constant(ScaleDotFor),
                 System.Linq.Expressions.Expression.Convert(
                  System.Linq.Expressions.Expression.Call(M(pov.GetType("PassiveTree.Effects",true),"get_S")),typeof(object)),statArg),statArg).Compile();
            var profile=pov.GetType("PassiveTree.WeaponProfile",true);
            var source=pov.GetType("PassiveTree.HitSource",true);
            var no=System.Linq.Expressions.Expression.Constant(false);
            var percentArg=System.Linq.Expressions.Expression.Parameter(typeof(float));
            // Affixes are looked up from the weapon with both flags false and no humanoid owner.
            var affix=System.Linq.Expressions.Expression.Call(
             M(pov.GetType("PassiveTree.WeaponAffixes",true),"For",typeof(ItemDrop.ItemData),typeof(bool),typeof(bool),typeof(Humanoid)),
             weapon,no,no,System.Linq.Expressions.Expression.Constant(null,typeof(Humanoid)));
            // Builds an Attack hit context from those affixes, tagged Area, which selects the
            // AreaPct values Area reads.
            var of=System.Linq.Expressions.Expression.Call(M(ctx,"Of",profile,source,typeof(bool),typeof(bool),typeof(bool),tag),
                affix,System.Linq.Expressions.Expression.Constant(Enum.Parse(source,"Attack")),
                no,System.Linq.Expressions.Expression.Constant(true),no,area);
            var extra=System.Linq.Expressions.Expression.Variable(subjects);
            var areaPct=System.Linq.Expressions.Expression.Constant(Enum.Parse(stat,"AreaPct"));
            // Returns (1 + percent + added AreaPct) × AreaPct multiplier. Example: percent 0.2,
            // added 0.3 and multiplier 1.1 give (1 + 0.2 + 0.3) × 1.1 = 1.65.
            Area=System.Linq.Expressions.Expression.Lambda<Func<ItemDrop.ItemData,float,float>>(
                System.Linq.Expressions.Expression.Block(
                 new[]{localStats,extra},
                 System.Linq.Expressions.Expression.Assign(localStats,
                  System.Linq.Expressions.Expression.Call(M(pov.GetType("PassiveTree.Effects",true),"get_S"))),
                 System.Linq.Expressions.Expression.Assign(extra,of),
                 System.Linq.Expressions.Expression.Multiply(
                  System.Linq.Expressions.Expression.Add(
                   System.Linq.Expressions.Expression.Add(System.Linq.Expressions.Expression.Constant(1f),percentArg),
                   System.Linq.Expressions.Expression.Call(localStats,M(stats,"Get",stat,subjects),areaPct,extra)),
                  System.Linq.Expressions.Expression.Call(localStats,M(stats,"MulOf",stat,subjects),areaPct,extra))),
                weapon,percentArg).Compile();
            var packetType=pov.GetType("PassiveTree.DamagingAilments+Packet",true);
            var packetVar=System.Linq.Expressions.Expression.Variable(packetType);
            var playerParameter=System.Linq.Expressions.Expression.Parameter(typeof(Player));
            // Creates a new packet with the target, the paying player and that player's ID, kind
            // Poison and the owed amount, then passes it to DamagingAilments.Pay.
            Pay=System.Linq.Expressions.Expression.Lambda<Action<Character,Player,float>>(System.Linq.Expressions.Expression.Block(new[]{packetVar},
             System.Linq.Expressions.Expression.Assign(packetVar,System.Linq.Expressions.Expression.New(packetType)),
             System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(packetVar,"C"),target),
             System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(packetVar,"From"),playerParameter),
             System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(packetVar,"FromId"),
                System.Linq.Expressions.Expression.Call(playerParameter,typeof(Player).GetMethod("GetPlayerID"))),
             System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(packetVar,"Kind"),
                System.Linq.Expressions.Expression.Constant(Enum.Parse(subject,"Poison"))),
             System.Linq.Expressions.Expression.Assign(System.Linq.Expressions.Expression.Field(packetVar,"Owed"),statArg),
             System.Linq.Expressions.Expression.Call(M(pov.GetType("PassiveTree.DamagingAilments",true),"Pay"),packetVar)),
                target,playerParameter,statArg).Compile();
        }
        /// <summary>
        /// A custom delegate type is needed because Func cannot declare ref parameters.
        /// </summary>
        internal delegate void FasterDelegate(Player from, ref float dps, ref float seconds);
    }
}

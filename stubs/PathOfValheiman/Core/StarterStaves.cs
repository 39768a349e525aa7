// Stand-in for Path of Valheiman's starter staves: the PT_Staff* items, their recipes, and the Blood Seal ward.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace PassiveTree
{
    public static class StarterStaves
    {
        private sealed class Spec
        {
            public string Id, Name, Donor, Station;
            public Skills.SkillType Skill = Skills.SkillType.ElementalMagic;
            public HitData.DamageTypes Damage, PerLevel;
            public float Eitr;
            public int Level;
            public (string, int)[] Recipe = new (string, int)[0];
        }

        private static readonly Spec[] Specs =
        {
            new Spec { Id = "PT_StaffKindling", Name = "Kindling Staff", Donor = "StaffFireball", Eitr = 8f, Station = "piece_workbench", Level = 1,
                Damage = new HitData.DamageTypes { m_fire = 8f }, PerLevel = new HitData.DamageTypes { m_blunt = 1f, m_fire = 2f },
                Recipe = new[] { ("Wood", 10), ("Resin", 4) } },
            new Spec { Id = "PT_StaffSpark", Name = "Spark Staff", Donor = "StaffFireball", Eitr = 10f, Station = "piece_workbench", Level = 2,
                Damage = new HitData.DamageTypes { m_fire = 14f }, PerLevel = new HitData.DamageTypes { m_blunt = 2f, m_fire = 4f },
                Recipe = new[] { ("FineWood", 8), ("Resin", 6), ("Copper", 2) } },
            new Spec { Id = "PT_StaffCinder", Name = "Cinder Staff", Donor = "StaffFireball", Eitr = 12f, Station = "piece_workbench", Level = 3,
                Damage = new HitData.DamageTypes { m_fire = 24f }, PerLevel = new HitData.DamageTypes { m_blunt = 2f, m_fire = 4f },
                Recipe = new[] { ("FineWood", 10), ("GreydwarfEye", 12), ("SurtlingCore", 3), ("Resin", 8) } },
            new Spec { Id = "PT_StaffRime", Name = "Rime Staff", Donor = "StaffIceShards", Eitr = 16f,
                Damage = new HitData.DamageTypes { m_frost = 30f }, PerLevel = new HitData.DamageTypes { m_frost = 5f } },
            new Spec { Id = "PT_StaffStorm", Name = "Storm Staff", Donor = "StaffLightning", Eitr = 20f,
                Damage = new HitData.DamageTypes { m_lightning = 40f }, PerLevel = new HitData.DamageTypes { m_lightning = 6f } },
            new Spec { Id = "PT_StaffRot", Name = "Rot Staff", Donor = "StaffGreenRoots", Eitr = 18f,
                Damage = new HitData.DamageTypes { m_pierce = 20f, m_poison = 30f }, PerLevel = new HitData.DamageTypes { m_pierce = 4f, m_poison = 2f } },
            new Spec { Id = "PT_StaffBloodSeal", Name = "Blood Seal Staff", Donor = "StaffShield", Eitr = 0f, Skill = Skills.SkillType.BloodMagic,
                Damage = new HitData.DamageTypes { m_blunt = 10f }, PerLevel = new HitData.DamageTypes { m_blunt = 2f } }
        };

        private static readonly Dictionary<string, GameObject> Made = new Dictionary<string, GameObject>();

        /// <summary>Creates the starter staves once (attacks taken from their vanilla donor staff when it exists),
        /// registers them, and adds each recipe once its station and ingredients exist.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Ensure(ObjectDB db, ZNetScene scene)
        {
            if (db == null) return;
            foreach (Spec spec in Specs)
                if (!Made.ContainsKey(spec.Id)) Made[spec.Id] = Create(db, spec);
            Gems.GemItems.Register(db, scene, Made.Values);
            foreach (Spec spec in Specs.Where(s => s.Station != null)) AddRecipe(db, scene, spec);
        }

        private static GameObject Create(ObjectDB db, Spec spec)
        {
            var donor = db.GetItemPrefab(spec.Donor)?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            var go = Gems.GemItems.NewItem(spec.Id);
            new GameObject("attach").transform.SetParent(go.transform, false);
            var data = go.GetComponent<ItemDrop>().m_itemData;
            var shared = data.m_shared;
            shared.m_name = spec.Name;
            shared.m_description = "A staff of the Path.";
            shared.m_itemType = ItemDrop.ItemData.ItemType.TwoHandedWeapon;
            shared.m_animationState = ItemDrop.ItemData.AnimationState.Staves;
            shared.m_skillType = spec.Skill;
            shared.m_maxQuality = 4;
            shared.m_maxStackSize = 1;
            shared.m_useDurability = true;
            shared.m_damages = spec.Damage;
            shared.m_damagesPerLevel = spec.PerLevel;
            shared.m_icons = donor?.m_icons?.Length > 0 ? donor.m_icons : new[] { Gems.GemItems.Icon(new Color32(120, 80, 40, 255)) };
            shared.m_attack = donor?.m_attack?.Clone() ?? new Attack
            {
                m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "staff_fireball", m_attackStamina = 0f,
                m_projectileVel = 25f, m_projectileVelMin = 25f, m_projectileAccuracy = 2f, m_projectileAccuracyMin = 2f
            };
            shared.m_attack.m_attackEitr = spec.Eitr;
            shared.m_secondaryAttack = donor?.m_secondaryAttack?.Clone() ?? new Attack();
            data.m_dropPrefab = go;
            WeaponAffixes.Register(spec.Id, spec.Skill == Skills.SkillType.BloodMagic ? WeaponKind.BloodMagic : WeaponKind.ElementalMagic);
            return go;
        }

        private static void AddRecipe(ObjectDB db, ZNetScene scene, Spec spec)
        {
            ItemDrop staff = Made[spec.Id].GetComponent<ItemDrop>();
            if (db.m_recipes.Any(r => r != null && r.m_item == staff)) return;
            CraftingStation station = scene?.GetPrefab(spec.Station)?.GetComponent<CraftingStation>()
                ?? db.m_recipes.Select(r => r?.m_craftingStation).FirstOrDefault(s => s != null && s.gameObject.name == spec.Station);
            var resources = spec.Recipe.Select(row => (Item: db.GetItemPrefab(row.Item1)?.GetComponent<ItemDrop>(), Amount: row.Item2)).ToArray();
            if (station == null || resources.Any(row => row.Item == null)) return;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + spec.Id;
            recipe.m_item = staff;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = spec.Level;
            recipe.m_resources = resources.Select(row => new Piece.Requirement { m_resItem = row.Item, m_amount = row.Amount, m_amountPerLevel = row.Amount / 2 }).ToArray();
            db.m_recipes.Add(recipe);
        }

        /// <summary>A Blood Seal cast wards its caster: hits taken are weakened for a while.</summary>
        public static class Ward_Cast
        {
            private static readonly Dictionary<Character, float> Until = new Dictionary<Character, float>();

            /// <summary>Runs before Attack.OnAttackTrigger: marks a Blood Seal primary cast, so the postfix wards its caster.</summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Prefix(Attack __instance, ref bool __state)
            {
                var weapon = CombatStats.WeaponOf(__instance);
                __state = weapon?.m_dropPrefab?.name == "PT_StaffBloodSeal" && !SecondaryAttacks.Secondary(__instance);
            }

            internal static void Postfix(Attack __instance, bool __state)
            {
                if (__state && CombatStats.OwnerOf(__instance) is Character caster) Until[caster] = Time.time + 8f;
            }

            /// <summary>Runs before Character.Damage: a warded character takes a quarter less.</summary>
            internal static void Absorb(Character __instance, HitData __0)
            {
                if (__0 != null && Until.TryGetValue(__instance, out float until) && Time.time < until) __0.m_damage.Modify(0.75f);
            }
        }
    }
}

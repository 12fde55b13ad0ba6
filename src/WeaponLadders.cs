/*
 * Builds per-class weapon upgrade ladders that let a weapon climb past +4, each step aimed at the
 * damage of a stronger weapon or synthetic target from a later biome and priced from that rung's
 * recipe. Setup must run first against a loaded ObjectDB: it resolves each rung's damage, fills
 * the shared Members map and raises each member's max quality to the highest level its ladder
 * reaches. TryGetStep and TryGetRequirements then read that map for each upgrade. RungCost and the
 * caches keep recipe sums and built requirement arrays until the next Setup clears them, and
 * IsFixedAmount exposes which requirements already carry a whole step's amount.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RelicGear
{
    /// <summary>
    /// Damage is compared as E, the counted damage at a given quality, taken at +4 so weapons with
    /// different per-level growth line up.
    /// </summary>
    internal static class WeaponLadders
    {
        /// <summary>
        /// Added to every rung target for pure weapons, so a single-type weapon must reach 6
        /// counted damage above a rung's +4 E before that rung counts as passed.
        /// </summary>
        private const float PureBonus = 6f;
        /// <summary>
        /// A rung whose target sits less than 3 above the current E is passed over rather than
        /// offered as a tiny step; e.g. current 100 against target 102 moves on to the next rung.
        /// </summary>
        private const float MinGain = 3f;

        /// <summary>
        /// Biome indices in ladder order; each class declares its rungs in ascending biome, and
        /// NextRung tries them in that order.
        /// </summary>
        private const int Meadows = 0;
        private const int BlackForest = 1;
        private const int Swamp = 2;
        private const int Mountain = 3;
        private const int Plains = 4;
        private const int Mistlands = 5;
        private const int Ashlands = 6;
        private const int DeepNorth = 7;

        /// <summary>
        /// One declared rung: either a real weapon whose own damage and recipe define it, or a
        /// synthetic target E paired with another item's recipe for its cost.
        /// </summary>
        private sealed class RungDef
        {
            public int Biome;
            public string Prefab;        // null = synthetic, damage derived from the target E
            public float TargetE4;        // exact +4 E for synthetic rungs
            public string CostPrefab;      // item whose recipe sets this rung's cost
            public bool Level4Cost;       // synthetic upgrade item: one level's cost
        }

        /// <summary>
        /// A weapon that joins a class ladder without being one of its rungs; Offset shifts each
        /// target it aims at, e.g. -10 makes it stop 10 E short of every rung.
        /// </summary>
        private sealed class ExtraMember
        {
            public string Prefab;
            public int Biome;
            public float Offset;
            public bool StartsAtOwnBiome; // stronger variant joins its weapon's own ladder from this biome
            public float Level4Multiplier; // one higher level costs more for these items
        }

        private sealed class ClassDef
        {
            public string Name;
            public RungDef[] Rungs;
            public ExtraMember[] Extras;
        }

        /// <summary>
        /// A rung after BuildRungs has resolved its E4 and, for real rungs, its per-level gain;
        /// KFull is how many levels the gap from the previous rung spans, and a step of that many
        /// levels pays the rung's full cost.
        /// </summary>
        private sealed class ResolvedRung
        {
            public string Name;         // real prefab, or null when synthetic
            public int Biome;
            public float E4;            // E at +4 (equal damage)
            public float G;             // damage per level
            public int KFull;           // levels this step spans at full cost
            public string CostPrefab;
            public bool Level4Cost;
        }

        /// <summary>
        /// Per-member ladder state shared by Setup, EndQuality and TryGetStep; reskin variants
        /// point at the same instance as their base.
        /// </summary>
        private sealed class MemberInfo
        {
            public string Prefab;
            public float E4;
            public float G;             // shared per-level damage
            public bool Pure;
            public float Offset;
            public int MinBiome;
            public float Level4Multiplier;
            public List<ResolvedRung> Rungs;
        }

        public sealed class Step
        {
            public int K;           // levels this upgrade gives
            public float Fraction;  // full-ingredient fraction for this step
            public float Multiplier;
            public string CostPrefab;
            public bool Level4Cost;
        }

        /// <summary>
        /// Every resolved real rung except the last becomes a ladder member; the last rung is only
        /// ever a target.
        /// </summary>
        private static readonly ClassDef[] Classes = new[]
        {
            Class("Sword1H", new[] { Real(BlackForest, "SwordBronze"), Real(Swamp, "SwordIron"), Real(Mountain, "SwordSilver"), Real(Plains, "SwordBlackmetal"), Real(Mistlands, "SwordMistwalker"), Real(Ashlands, "SwordNiedhogg"), Real(DeepNorth, "SwordGold") },
                Extra("SwordDyrnwyn", Ashlands, 0f)),
            Class("Sword2H", new[] { Real(Mistlands, "THSwordKrom"), Real(Ashlands, "THSwordSlayer"), Real(DeepNorth, "THSwordGold") }),
            Class("Axe1H", new[] { Real(Meadows, "AxeFlint"), Real(BlackForest, "AxeBronze"), Real(Swamp, "AxeIron"), Synth(Mountain, 95f, "SwordSilver"), Real(Plains, "AxeBlackMetal"), SynthLevel4(Mistlands, 136f, "AxeJotunBane"), Real(Ashlands, "AxeBerzerkr"), Real(DeepNorth, "AxeGold") },
                Extra("AxeEarly", BlackForest, -10f),
                new ExtraMember() { Prefab = "AxeJotunBane", Biome = Mistlands, Offset = 0f, StartsAtOwnBiome = true, Level4Multiplier = 1.5f }),
            Class("Axe2H", new[] { Real(Swamp, "Battleaxe"), Real(Mountain, "BattleaxeCrystal"), Real(Plains, "BattleaxeBlackmetal"), Real(Mistlands, "BattleaxeSkullSplittur"), Synth(Ashlands, 175f, "THSwordSlayer"), Real(DeepNorth, "BattleaxeGold") }),
            Class("Mace", new[] { Real(BlackForest, "MaceBronze"), Real(Swamp, "MaceIron"), Real(Mountain, "MaceSilver"), Real(Plains, "MaceNeedle"), Synth(Mistlands, 133f, "SwordMistwalker"), Real(Ashlands, "MaceEldner"), Real(DeepNorth, "MaceGold") }),
            Class("Sledge", new[] { Real(Meadows, "SledgeStagbreaker"), Synth(BlackForest, 58f, "AtgeirBronze"), Real(Swamp, "SledgeIron"), Synth(Mountain, 103f, "BattleaxeCrystal"), Synth(Plains, 133f, "BattleaxeBlackmetal"), Real(Mistlands, "SledgeDemolisher"), Synth(Ashlands, 179f, "THSwordSlayer"), Real(DeepNorth, "SledgeGold") }),
            Class("Spear", new[] { Real(Meadows, "SpearFlint"), Real(BlackForest, "SpearBronze"), Real(Swamp, "SpearElderbark"), Real(Mountain, "SpearWolfFang"), Synth(Plains, 113f, "SwordBlackmetal"), Real(Mistlands, "SpearCarapace"), Real(Ashlands, "SpearSplitner"), Real(DeepNorth, "SpearGold") }),
            Class("Atgeir", new[] { Real(BlackForest, "AtgeirBronze"), Real(Swamp, "AtgeirIron"), Synth(Mountain, 103f, "BattleaxeCrystal"), Real(Plains, "AtgeirBlackmetal"), Real(Mistlands, "AtgeirHimminAfl"), Synth(Ashlands, 170f, "THSwordSlayer"), Real(DeepNorth, "AtgeirGold") }),
            Class("Knife", new[] { Real(Meadows, "KnifeFlint"), Real(BlackForest, "KnifeCopper"), Real(Swamp, "KnifeChitin"), Real(Mountain, "KnifeSilver"), Real(Plains, "KnifeBlackMetal"), Real(Mistlands, "KnifeSkollAndHati"), Synth(Ashlands, 106f, "SwordNiedhogg"), Real(DeepNorth, "KnifeGold") },
                Extra("KnifeVoid", BlackForest, 0f)),
            Class("Bow", new[] { Real(Meadows, "Bow"), Real(BlackForest, "BowFineWood"), Real(Swamp, "BowHuntsman"), Real(Mountain, "BowDraugrFang"), Synth(Plains, 70f, "SwordBlackmetal"), Real(Mistlands, "BowSpineSnap"), Real(Ashlands, "BowAshlands"), Real(DeepNorth, "BowGold") }),
            Class("Crossbow", new[] { Real(Mistlands, "CrossbowArbalest"), Real(Ashlands, "CrossbowRipper"), Real(DeepNorth, "CrossbowGold") }),
            Class("Fist", new[] { Real(BlackForest, "FistBjornClaw"), Synth(Swamp, 55f, "SwordIron"), Real(Mountain, "FistFenrirClaw"), Real(Plains, "FistBjornUndeadClaw"), Synth(Mistlands, 99f, "SwordMistwalker"), Synth(Ashlands, 114f, "SwordNiedhogg"), Real(DeepNorth, "FistGold") })
        };

        // Reskin variants share their base's ladder.
        private static readonly Dictionary<string, string[]> Variants = new Dictionary<string, string[]>
        {
            { "SwordNiedhogg", new[] { "SwordNiedhoggBlood", "SwordNiedhoggLightning", "SwordNiedhoggNature" } },
            { "THSwordSlayer", new[] { "THSwordSlayerBlood", "THSwordSlayerLightning", "THSwordSlayerNature" } },
            { "AxeBerzerkr", new[] { "AxeBerzerkrBlood", "AxeBerzerkrLightning", "AxeBerzerkrNature" } },
            { "MaceEldner", new[] { "MaceEldnerBlood", "MaceEldnerLightning", "MaceEldnerNature" } },
            { "SpearSplitner", new[] { "SpearSplitner_Blood", "SpearSplitner_Lightning", "SpearSplitner_Nature" } },
            { "BowAshlands", new[] { "BowAshlandsBlood", "BowAshlandsRoot", "BowAshlandsStorm" } },
            { "CrossbowRipper", new[] { "CrossbowRipperBlood", "CrossbowRipperLightning", "CrossbowRipperNature" } }
        };

        /// <summary>
        /// Real rungs are priced by their own recipe.
        /// </summary>
        private static RungDef Real(int biome, string prefab)
        {
            return new RungDef { Biome = biome, Prefab = prefab, CostPrefab = prefab };
        }

        /// <summary>
        /// Synthetic rungs take their E4 as given and their cost from another weapon's recipe.
        /// </summary>
        private static RungDef Synth(int biome, float e4, string costPrefab)
        {
            return new RungDef { Biome = biome, Prefab = null, TargetE4 = e4, CostPrefab = costPrefab };
        }

        /// <summary>
        /// Priced from the level-4 amounts alone of the cost item's recipe, scaled by the member's
        /// Level4Multiplier.
        /// </summary>
        private static RungDef SynthLevel4(int biome, float e4, string costPrefab)
        {
            return new RungDef { Biome = biome, Prefab = null, TargetE4 = e4, CostPrefab = costPrefab, Level4Cost = true };
        }

        private static ExtraMember Extra(string prefab, int biome, float offset)
        {
            // A multiplier of 1 leaves Level4Cost steps at the plain level-4 amounts.
            return new ExtraMember { Prefab = prefab, Biome = biome, Offset = offset, Level4Multiplier = 1f };
        }

        private static ClassDef Class(string name, RungDef[] rungs, params ExtraMember[] extras)
        {
            return new ClassDef { Name = name, Rungs = rungs, Extras = extras };
        }

        /// <summary>
        /// Keyed by prefab name, reskin variants included; rebuilt in full by each Setup.
        /// </summary>
        private static readonly Dictionary<string, MemberInfo> Members = new Dictionary<string, MemberInfo>();
        /// <summary>
        /// Keyed "prefab|targetQuality".
        /// </summary>
        private static readonly Dictionary<string, Piece.Requirement[]> RequirementCache = new Dictionary<string, Piece.Requirement[]>();
        /// <summary>
        /// Keyed "costPrefab|4" for level-4 pricing or "costPrefab|sum" for levels 1 to 4.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<ItemDrop, int>>> CostCache = new Dictionary<string, List<KeyValuePair<ItemDrop, int>>>();
        // Requirements whose amounts a ladder step already set in full.
        private static readonly HashSet<Piece.Requirement> FixedAmounts = new HashSet<Piece.Requirement>();

        /// <summary>
        /// Only requirement objects created by TryGetRequirements are added, and they stay in the
        /// set until the next Setup clears it.
        /// </summary>
        public static bool IsFixedAmount(Piece.Requirement requirement)
        {
            return FixedAmounts.Contains(requirement);
        }

        // Trophies, molds and boss parts never count toward a ladder step's cost.
        private static bool IsExcludedResource(string prefabName)
        {
            // Ordinal prefix checks cover every Trophy* and Mold* item; the rest are exact names.
            return prefabName.StartsWith("Trophy", StringComparison.Ordinal)
                || prefabName.StartsWith("Mold", StringComparison.Ordinal)
                || prefabName == "Chain"
                || prefabName == "MorgenHeart"
                || prefabName == "MorgenSinew"
                || prefabName == "BarkaBranch"
                || prefabName == "ScaleHide"
                || prefabName == "BonemawSerpentTooth"
                || prefabName == "Needle";
        }

        /// <summary>
        /// True for ladder members and their registered variants, but not for a class's top rung.
        /// </summary>
        public static bool IsLadderItem(string prefab)
        {
            return Members.ContainsKey(prefab);
        }

        // Physical and elemental damage; poison and spirit don't count.
        private static float Counted(HitData.DamageTypes d)
        {
            // All counted types are added with equal weight, so E is comparable across physical
            // and elemental mixes.
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_frost + d.m_lightning + d.m_fire;
        }

        private static float E(ItemDrop.ItemData.SharedData shared, int quality)
        {
            // Quality 1 is the base and each level above adds one m_damagesPerLevel, so E at 4 is
            // base plus three increments; quality 0 or below gives the base.
            int levels = Math.Max(0, quality - 1);
            return Counted(shared.m_damages) + levels * Counted(shared.m_damagesPerLevel);
        }

        private static float PerLevel(ItemDrop.ItemData.SharedData shared)
        {
            return Counted(shared.m_damagesPerLevel);
        }

        private static int CountedTypes(HitData.DamageTypes d)
        {
            // Only types with positive damage count.
            int n = 0;
            if (d.m_damage > 0f) n++;
            if (d.m_blunt > 0f) n++;
            if (d.m_slash > 0f) n++;
            if (d.m_pierce > 0f) n++;
            if (d.m_frost > 0f) n++;
            if (d.m_lightning > 0f) n++;
            if (d.m_fire > 0f) n++;
            return n;
        }

        // Exactly one counted damage type at +4, with no poison, spirit or status effect.
        private static bool IsPure(ItemDrop.ItemData.SharedData shared)
        {
            // Damage is checked at +4 (base plus three levels), so a type that only appears
            // through per-level growth still counts against purity.
            HitData.DamageTypes baseDamage = shared.m_damages;
            HitData.DamageTypes perLevel = shared.m_damagesPerLevel;
            HitData.DamageTypes plus = baseDamage;
            plus.m_damage += 3f * perLevel.m_damage;
            plus.m_blunt += 3f * perLevel.m_blunt;
            plus.m_slash += 3f * perLevel.m_slash;
            plus.m_pierce += 3f * perLevel.m_pierce;
            plus.m_frost += 3f * perLevel.m_frost;
            plus.m_lightning += 3f * perLevel.m_lightning;
            plus.m_fire += 3f * perLevel.m_fire;
            float poison = baseDamage.m_poison + 3f * perLevel.m_poison;
            float spirit = baseDamage.m_spirit + 3f * perLevel.m_spirit;
            return CountedTypes(plus) == 1 && poison <= 0f && spirit <= 0f && shared.m_attackStatusEffect == null;
        }

        private static ItemDrop ItemDropOf(ObjectDB db, string prefab)
        {
            GameObject prefabObject = db.GetItemPrefab(prefab);
            // Null when the prefab is unknown or has no ItemDrop; callers skip such items.
            return prefabObject == null ? null : prefabObject.GetComponent<ItemDrop>();
        }

        private static int StepSize(float gap, float g)
        {
            // Without positive per-level gain the gap can't be divided, so one level is the
            // fallback.
            if (g <= 0f)
            {
                return 1;
            }
            // Rounds gap/g to the nearest level, halves up, never below 1; e.g. gap 7 with g 3
            // gives floor(2.33+0.5)=2, and gap 1 with g 5 gives floor(0.7)=0, raised to 1.
            return Math.Max(1, (int)Math.Floor(gap / g + 0.5f));
        }

        public static void Setup(ObjectDB db)
        {
            // Until the ObjectDB has items there is nothing to resolve, and the tables from any
            // earlier run are left as they were.
            if (db == null || db.m_items == null || db.m_items.Count == 0)
            {
                return;
            }

            // All tables are rebuilt from scratch, so entries from an earlier run don't survive a
            // second Setup.
            Members.Clear();
            RequirementCache.Clear();
            CostCache.Clear();
            FixedAmounts.Clear();

            foreach (ClassDef cls in Classes)
            {
                var rungs = BuildRungs(db, cls);
                // A ladder needs at least one member and one rung above it.
                if (rungs.Count < 2)
                {
                    continue;
                }

                var members = new List<ExtraMember>();
                // The last rung is left out as a member because nothing lies above it; synthetic
                // rungs have no item and are skipped as well.
                for (int i = 0; i < rungs.Count - 1; i++)
                {
                    if (rungs[i].Name != null)
                    {
                        members.Add(new ExtraMember { Prefab = rungs[i].Name, Biome = rungs[i].Biome, Offset = 0f, Level4Multiplier = 1f });
                    }
                }
                members.AddRange(cls.Extras);

                foreach (ExtraMember extra in members)
                {
                    ItemDrop itemDrop = ItemDropOf(db, extra.Prefab);
                    if (itemDrop == null)
                    {
                        Jotunn.Logger.LogWarning("Weapon '" + extra.Prefab + "' skipped, prefab not found");
                        continue;
                    }

                    ItemDrop.ItemData.SharedData shared = itemDrop.m_itemData.m_shared;
                    // A member aims only at rungs from the biome after its own, unless
                    // StartsAtOwnBiome also lets it target a rung in its own biome; all members of
                    // a class share one resolved rung list.
                    var info = new MemberInfo
                    {
                        Prefab = extra.Prefab,
                        E4 = E(shared, 4),
                        G = PerLevel(shared),
                        Pure = IsPure(shared),
                        Offset = extra.Offset,
                        MinBiome = extra.StartsAtOwnBiome ? extra.Biome : extra.Biome + 1,
                        Level4Multiplier = extra.Level4Multiplier,
                        Rungs = rungs
                    };
                    // With no per-level gain current E never moves, so NextRung would keep
                    // returning the same rung and EndQuality would run all 200 passes; such
                    // weapons stay off the ladder.
                    if (info.G <= 0f)
                    {
                        continue;
                    }

                    // Variants reuse the base's MemberInfo and reachable quality, so they climb
                    // identically.
                    int endQuality = EndQuality(info);
                    Register(db, extra.Prefab, info, endQuality);
                    string[] variants;
                    if (Variants.TryGetValue(extra.Prefab, out variants))
                    {
                        foreach (string variant in variants)
                        {
                            Register(db, variant, info, endQuality);
                        }
                    }
                    Jotunn.Logger.LogInfo("Weapon ladder '" + info.Prefab + "': +4 E " + info.E4.ToString("0.#") + (info.Pure ? " (pure)" : "") + ", reachable quality +" + endQuality.ToString());
                }
            }
        }

        /// <summary>
        /// Variants missing from the ObjectDB are skipped without a warning. The max quality is
        /// only raised, so a weapon that already allows more levels keeps them.
        /// </summary>
        private static void Register(ObjectDB db, string prefab, MemberInfo info, int endQuality)
        {
            ItemDrop itemDrop = ItemDropOf(db, prefab);
            if (itemDrop == null)
            {
                return;
            }

            Members[prefab] = info;
            if (endQuality > itemDrop.m_itemData.m_shared.m_maxQuality)
            {
                itemDrop.m_itemData.m_shared.m_maxQuality = endQuality;
            }
        }

        /// <summary>
        /// Missing real prefabs drop out of the list, so their neighbours become adjacent and KFull
        /// is measured across the wider gap.
        /// </summary>
        private static List<ResolvedRung> BuildRungs(ObjectDB db, ClassDef cls)
        {
            var rungs = new List<ResolvedRung>();
            foreach (RungDef def in cls.Rungs)
            {
                var rung = new ResolvedRung { Biome = def.Biome, CostPrefab = def.CostPrefab, Level4Cost = def.Level4Cost };
                if (def.Prefab != null)
                {
                    ItemDrop itemDrop = ItemDropOf(db, def.Prefab);
                    if (itemDrop == null)
                    {
                        Jotunn.Logger.LogWarning("Weapon rung '" + def.Prefab + "' (" + cls.Name + ") skipped, prefab not found");
                        continue;
                    }
                    rung.Name = def.Prefab;
                    rung.E4 = E(itemDrop.m_itemData.m_shared, 4);
                    rung.G = PerLevel(itemDrop.m_itemData.m_shared);
                }
                else
                {
                    rung.E4 = def.TargetE4;
                }
                rungs.Add(rung);
            }

            // The first real rung's G seeds the gain so leading synthetic rungs have something to
            // divide by; it stays 0, giving spans of 1, when no real rung resolved.
            float g = 0f;
            foreach (ResolvedRung rung in rungs)
            {
                if (rung.Name != null)
                {
                    g = rung.G;
                    break;
                }
            }
            for (int i = 0; i < rungs.Count; i++)
            {
                // Example: previous rung E4 80, this rung 95, last real G 5: 15/5 gives KFull 3,
                // so a 3-level step to this rung pays the full recipe and a 2-level step two
                // thirds. The first rung has no predecessor and counts as 1.
                rungs[i].KFull = i == 0 ? 1 : StepSize(rungs[i].E4 - rungs[i - 1].E4, g);
                // Updated after this rung's KFull is set, so a real rung's own G measures only the
                // gap above it.
                if (rungs[i].Name != null)
                {
                    g = rungs[i].G;
                }
            }
            return rungs;
        }

        /// <summary>
        /// The E a member must reach to count a rung as matched: the rung's E4 shifted by the
        /// member's Offset, plus PureBonus for pure weapons.
        /// </summary>
        private static float Target(MemberInfo info, ResolvedRung rung)
        {
            return rung.E4 + info.Offset + (info.Pure ? PureBonus : 0f);
        }

        // A gain below MinGain is no step.
        private static ResolvedRung NextRung(MemberInfo info, float current)
        {
            // Rungs are tried from the earliest biome upward, and the first one allowed for the
            // member and far enough above current wins.
            foreach (ResolvedRung rung in info.Rungs)
            {
                if (rung.Biome >= info.MinBiome && Target(info, rung) - current >= MinGain)
                {
                    return rung;
                }
            }
            return null;
        }

        /// <summary>
        /// Replays each upgrade from +4 with the same step rule as TryGetStep, giving the last
        /// quality an upgrade can reach. Example: E4 100, G 6, one rung at target 118:
        /// k=floor(18/6+0.5)=3, so quality 7 at E 118; no rung is then 3 above, so 7.
        /// </summary>
        private static int EndQuality(MemberInfo info)
        {
            int quality = 4;
            float current = info.E4;
            // Caps the loop at 200 steps; each step raises current by at least G, which is
            // positive for every member.
            for (int i = 0; i < 200; i++)
            {
                ResolvedRung rung = NextRung(info, current);
                if (rung == null)
                {
                    break;
                }
                int k = StepSize(Target(info, rung) - current, info.G);
                current += k * info.G;
                quality += k;
            }
            return quality;
        }

        /// <summary>
        /// quality is the item's current level, and the ladder starts at +4. Current E is projected
        /// linearly from E4, matching the quality and E pairs that EndQuality passes through.
        /// </summary>
        public static bool TryGetStep(string prefab, int quality, out Step step)
        {
            step = null;
            MemberInfo info;
            if (quality < 4 || !Members.TryGetValue(prefab, out info))
            {
                return false;
            }

            float current = info.E4 + (quality - 4) * info.G;
            ResolvedRung rung = NextRung(info, current);
            if (rung == null)
            {
                return false;
            }

            // Fraction charges k/KFull of the rung's cost, capped at 1 when the step spans more
            // levels than the rung; Multiplier applies only on Level4Cost rungs.
            int k = StepSize(Target(info, rung) - current, info.G);
            step = new Step
            {
                K = k,
                Fraction = Math.Min(1f, k / (float)Math.Max(1, rung.KFull)),
                Multiplier = rung.Level4Cost ? info.Level4Multiplier : 1f,
                CostPrefab = rung.CostPrefab,
                Level4Cost = rung.Level4Cost
            };
            return true;
        }

        // The cost prefab's recipe summed over levels 1 to 4, or level 4 alone.
        private static List<KeyValuePair<ItemDrop, int>> RungCost(string costPrefab, bool level4)
        {
            string cacheKey = costPrefab + (level4 ? "|4" : "|sum");
            List<KeyValuePair<ItemDrop, int>> cached;
            if (CostCache.TryGetValue(cacheKey, out cached))
            {
                return cached;
            }

            var result = new List<KeyValuePair<ItemDrop, int>>();
            ObjectDB db = ObjectDB.instance;
            // Uses the global ObjectDB instance; with no instance or no recipe the empty list is
            // returned uncached, so a later call can try again.
            ItemDrop costDrop = db != null ? ItemDropOf(db, costPrefab) : null;
            Recipe costRecipe = costDrop != null ? db.GetRecipe(costDrop.m_itemData) : null;
            if (costRecipe == null)
            {
                return result;
            }

            var counts = new Dictionary<string, int>();
            var drops = new Dictionary<string, ItemDrop>();
            var order = new List<string>();
            // Amounts of the same resource from several requirements are merged under its name, in
            // first-seen order.
            foreach (Piece.Requirement req in costRecipe.m_resources)
            {
                if (req == null || req.m_resItem == null || req.m_upgraderResource)
                {
                    continue;
                }
                string name = req.m_resItem.name;
                ItemDrop drop = req.m_resItem;
                if (IsExcludedResource(name))
                {
                    continue;
                }
                if (costPrefab == "KnifeSkollAndHati" && name == "FineWood")
                {
                    // This step asks for Yggdrasil wood in place of fine wood.
                    ItemDrop yggdrasilWood = ItemDropOf(db, "YggdrasilWood");
                    if (yggdrasilWood != null)
                    {
                        drop = yggdrasilWood;
                        name = "YggdrasilWood";
                    }
                }
                int sum = 0;
                // Level-4 mode takes that single level's amount; otherwise the amounts for levels
                // 1 through 4 are added.
                if (level4)
                {
                    sum = req.GetAmount(4);
                }
                else
                {
                    for (int l = 1; l <= 4; l++)
                    {
                        sum += req.GetAmount(l);
                    }
                }
                // Resources that contribute nothing at these levels are dropped and never enter
                // the merged list.
                if (sum <= 0)
                {
                    continue;
                }
                if (!counts.ContainsKey(name))
                {
                    counts[name] = 0;
                    drops[name] = drop;
                    order.Add(name);
                }
                counts[name] += sum;
            }

            foreach (string name in order)
            {
                result.Add(new KeyValuePair<ItemDrop, int>(drops[name], counts[name]));
            }
            // Cached even when every resource was excluded, so an empty list stays until Setup
            // clears the cache.
            CostCache[cacheKey] = result;
            return result;
        }

        /// <summary>
        /// qualityArg is the quality being upgraded to; the step is read from the level below it,
        /// so only targets of +5 and up use the ladder.
        /// </summary>
        public static bool TryGetRequirements(Recipe recipe, int qualityArg, out Piece.Requirement[] requirements, out Step step)
        {
            requirements = null;
            step = null;
            if (recipe == null || recipe.m_item == null || qualityArg < 5)
            {
                return false;
            }

            string prefab = recipe.m_item.name;
            if (!TryGetStep(prefab, qualityArg - 1, out step))
            {
                return false;
            }

            // TryGetStep gives the same step for the same prefab and quality until Setup runs
            // again, so the built array can be reused.
            string key = prefab + "|" + qualityArg;
            if (RequirementCache.TryGetValue(key, out requirements))
            {
                return true;
            }

            List<KeyValuePair<ItemDrop, int>> cost = RungCost(step.CostPrefab, step.Level4Cost);
            if (cost.Count == 0)
            {
                return false;
            }

            var list = new List<Piece.Requirement>();
            foreach (KeyValuePair<ItemDrop, int> entry in cost)
            {
                // Example: 10 units, multiplier 1, fraction 2/3 gives ceil(6.67)=7. The small
                // subtraction keeps float error just above a whole number, such as 6.0000005 for
                // an exact 6, from rounding up to 7; each resource costs at least 1.
                int amount = Math.Max(1, (int)Math.Ceiling(entry.Value * step.Multiplier * step.Fraction - 0.0001f));
                // m_amountPerLevel 0 keeps the amount flat, since it already covers the whole
                // step.
                var req = new Piece.Requirement { m_resItem = entry.Key, m_amount = amount, m_amountPerLevel = 0 };
                // Recorded so IsFixedAmount reports these amounts as already set in full.
                FixedAmounts.Add(req);
                list.Add(req);
            }
            requirements = list.ToArray();
            RequirementCache[key] = requirements;
            return true;
        }
    }
}

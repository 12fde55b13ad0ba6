using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace RelicGear;

internal static class ShieldLadders
{
    // Vanilla shield max quality, and the smallest power gain a next rung must offer.
    public const int VanillaMax = 3;
    /// <summary>
    /// Rungs less than this far above the current power are passed over, so no upgrade buys a
    /// near-zero gain.
    /// </summary>
    private const float MinGain = 3f;

    // Indices into every class chain, so extras can pin a minimum biome without naming a single class.
    private const int Meadows = 0;
    private const int BlackForest = 1;
    private const int Swamp = 2;
    private const int Mountain = 3;
    private const int Plains = 4;
    private const int Mistlands = 5;
    private const int Ashlands = 6;
    private const int DeepNorth = 7;

    // Shield classes, each a chain of rungs in biome order. Real rungs use a shield's own block power,
    // synthetic rungs a fixed target. Every real rung but the last becomes a member of its class.
    private static readonly ClassDef[] Classes =
    {
        Class("Round",
            new[]
            {
                Real(Meadows, "ShieldWood"),
                Synth(BlackForest, 36, "ShieldBronzeBuckler"),
                Real(Swamp, "ShieldBanded"),
                Real(Mountain, "ShieldSilver"),
                Real(Plains, "ShieldBlackmetal"),
                Real(Mistlands, "ShieldCarapace"),
                Real(Ashlands, "ShieldFlametal"),
                Real(DeepNorth, "ShieldGold"),
            },
            Extra("ShieldRoots", Swamp, -6),
            Extra("ShieldIronSquare", Swamp, -7)),
        Class("Tower",
            new[]
            {
                Real(Meadows, "ShieldWoodTower"),
                Real(BlackForest, "ShieldBoneTower"),
                Real(Swamp, "ShieldIronTower"),
                RealCost(Mountain, "ShieldSerpentscale", "ShieldSilver"),
                Real(Plains, "ShieldBlackmetalTower"),
                Synth(Mistlands, 134, "ShieldCarapace"),
                Real(Ashlands, "ShieldFlametalTower"),
                Real(DeepNorth, "ShieldGoldTower"),
            }),
        Class("Buckler",
            new[]
            {
                Real(BlackForest, "ShieldBronzeBuckler"),
                Real(Swamp, "ShieldIronBuckler"),
                Synth(Mountain, 56, "ShieldSilver"),
                Synth(Plains, 72, "ShieldBlackmetal"),
                Real(Mistlands, "ShieldCarapaceBuckler"),
                Synth(Ashlands, 96, "ShieldFlametal"),
                Real(DeepNorth, "ShieldGoldBuckler"),
            }),
    };

    // Variant prefabs that share a member's ladder.
    private static readonly Dictionary<string, string[]> Variants = new Dictionary<string, string[]>
    {
        { "ShieldBlackmetalTower", new[] { "FW_ShieldBlackmetalTower", "SP_ShieldBlackmetalTower" } }
    };

    /// <summary>
    /// Table entry for a rung: a real shield, or a synthetic block-power target. CostPrefab decides
    /// whose recipe pays for reaching it.
    /// </summary>
    private sealed class RungDef
    {
        public int Biome;
        public string Prefab;      // null = synthetic rung
        public float TargetE3;     // synthetic target; real rungs use the item's own
        public string CostPrefab;  // cost item
    }

    /// <summary>
    /// A shield that climbs a class chain without being a rung; Offset is added to every rung
    /// target, so a negative value aims below each rung.
    /// </summary>
    private sealed class ExtraMember
    {
        public string Prefab;
        public int Biome;
        public float Offset;
    }

    private sealed class ClassDef
    {
        public string Name;
        public RungDef[] Rungs;
        public ExtraMember[] Extras;
    }

    /// <summary>
    /// Rung resolved against the ObjectDB. E3 is block power at quality 3, or the synthetic target.
    /// </summary>
    private sealed class ResolvedRung
    {
        public string Name;        // null = synthetic rung
        public int Biome;
        public float E3;
        public float G;            // block power per level
        public int KFull;          // levels from the previous rung
        public string CostPrefab;  // cost item
    }

    /// <summary>
    /// Ladder state shared by a member and its variants. E3 is its power at quality 3, which equals
    /// VanillaMax; the step math assumes the two match.
    /// </summary>
    private sealed class MemberInfo
    {
        public string Prefab;
        public float E3;
        public float G;
        public float Offset;
        public int MinBiome;       // rungs below this biome are skipped
        public List<ResolvedRung> Rungs;  // this member's class chain, in biome order
    }

    /// <summary>
    /// K is at least 1; Fraction lies in (0, 1].
    /// </summary>
    public sealed class Step
    {
        public int K;
        public float Fraction;
        public string CostPrefab;
    }

    // Trophies, molds and scale materials are never upgrade costs.
    private static bool IsExcludedResource(string prefabName)
    {
        // Prefix checks are ordinal; the other three match whole names only.
        return prefabName.StartsWith("Trophy", StringComparison.Ordinal)
            || prefabName.StartsWith("Mold", StringComparison.Ordinal)
            || prefabName == "Chain" || prefabName == "ScaleHide" || prefabName == "SerpentScale";
    }

    private static ExtraMember Extra(string prefab, int biome, float offset)
    {
        return new ExtraMember { Prefab = prefab, Biome = biome, Offset = offset };
    }

    private static ClassDef Class(string name, RungDef[] rungs, params ExtraMember[] extras)
    {
        return new ClassDef { Name = name, Rungs = rungs, Extras = extras };
    }

    private static RungDef Real(int biome, string prefab) => new RungDef { Biome = biome, Prefab = prefab, CostPrefab = prefab };
    private static RungDef RealCost(int biome, string prefab, string costPrefab) => new RungDef { Biome = biome, Prefab = prefab, CostPrefab = costPrefab };
    private static RungDef Synth(int biome, float e3, string costPrefab) => new RungDef { Biome = biome, Prefab = null, TargetE3 = e3, CostPrefab = costPrefab };

    private static readonly Dictionary<string, MemberInfo> Members = new Dictionary<string, MemberInfo>();
    private static readonly Dictionary<string, Piece.Requirement[]> RequirementCache = new Dictionary<string, Piece.Requirement[]>();
    private static readonly Dictionary<string, List<KeyValuePair<ItemDrop, int>>> CostCache = new Dictionary<string, List<KeyValuePair<ItemDrop, int>>>();
    private static readonly HashSet<Piece.Requirement> FixedAmounts = new HashSet<Piece.Requirement>();

    public static bool IsFixedAmount(Piece.Requirement requirement) => FixedAmounts.Contains(requirement);
    public static bool IsLadderItem(string prefab) => Members.ContainsKey(prefab);

    // Block power of a shield at a quality.
    private static float E(ItemDrop.ItemData.SharedData shared, int quality) => shared.m_blockPower + Math.Max(0, quality - 1) * shared.m_blockPowerPerLevel;

    private static ItemDrop ItemDropOf(ObjectDB db, string prefab)
    {
        var gameObject = db.GetItemPrefab(prefab);
        return gameObject != null ? gameObject.GetComponent<ItemDrop>() : null;
    }

    // Whole levels closest to the gap, at least one.
    private static int StepSize(float gap, float g) => g <= 0f ? 1 : Math.Max(1, (int)Math.Floor(gap / g + 0.5f));

    public static void Setup(ObjectDB db)
    {
        // A missing or empty ObjectDB returns before clearing, so the previous tables stay in
        // force.
        if (db == null || db.m_items == null || db.m_items.Count == 0) return;
        // Cleared together: cached requirements and fixed-amount markers belong to the tables
        // being replaced.
        Members.Clear();
        RequirementCache.Clear();
        CostCache.Clear();
        FixedAmounts.Clear();

        foreach (var cls in Classes)
        {
            var rungs = BuildRungs(db, cls);
            // A single rung offers no step; such a class is skipped, extras included.
            if (rungs.Count < 2) continue;
            // Members: every real rung but the last, plus the class extras.
            var members = new List<ExtraMember>();
            // The last rung has nothing above it and synthetic rungs have no prefab, so neither
            // becomes a member.
            for (var i = 0; i < rungs.Count - 1; i++)
            {
                if (rungs[i].Name == null) continue;
                members.Add(new ExtraMember { Prefab = rungs[i].Name, Biome = rungs[i].Biome, Offset = 0f });
            }
            foreach (var extra in cls.Extras) members.Add(extra);
            foreach (var extra in members)
            {
                var itemDrop = ItemDropOf(db, extra.Prefab);
                if (itemDrop == null)
                {
                    Jotunn.Logger.LogWarning($"Shield '{extra.Prefab}' skipped, prefab not found");
                    continue;
                }
                var shared = itemDrop.m_itemData.m_shared;
                // MinBiome is one past the member's own biome, so it only aims at rungs from later
                // biomes.
                var info = new MemberInfo { Prefab = extra.Prefab, E3 = E(shared, 3), G = shared.m_blockPowerPerLevel, Offset = extra.Offset, MinBiome = extra.Biome + 1, Rungs = rungs };
                // Without a positive per-level gain no rung could be reached; the shield stays
                // unregistered.
                if (info.G <= 0f) continue;
                var endQuality = EndQuality(info);
                Register(db, extra.Prefab, info, endQuality);
                // Variants share the same MemberInfo and end quality; they are skipped along with
                // the base prefab when it is missing.
                if (Variants.TryGetValue(extra.Prefab, out var variants))
                    foreach (var variant in variants) Register(db, variant, info, endQuality);
                Jotunn.Logger.LogInfo($"Shield ladder '{extra.Prefab}' ({cls.Name}): +{VanillaMax} E {info.E3:0.#}, reachable quality +{endQuality}");
            }
        }
    }

    private static void Register(ObjectDB db, string prefab, MemberInfo info, int endQuality)
    {
        var itemDrop = ItemDropOf(db, prefab);
        if (itemDrop == null) return;
        // Max quality is only raised, never lowered.
        Members[prefab] = info;
        // Raise max quality so the extra levels can be crafted.
        if (endQuality > itemDrop.m_itemData.m_shared.m_maxQuality)
            itemDrop.m_itemData.m_shared.m_maxQuality = endQuality;
    }

    // Rungs of a class in chain order; missing prefabs are skipped. KFull is the level count from the
    // previous rung, measured with the last real rung's per-level gain.
    private static List<ResolvedRung> BuildRungs(ObjectDB db, ClassDef cls)
    {
        var rungs = new List<ResolvedRung>();
        foreach (var def in cls.Rungs)
        {
            var rung = new ResolvedRung { Biome = def.Biome, CostPrefab = def.CostPrefab };
            if (def.Prefab != null)
            {
                var itemDrop = ItemDropOf(db, def.Prefab);
                if (itemDrop == null)
                {
                    Jotunn.Logger.LogWarning($"Shield rung '{def.Prefab}' ({cls.Name}) skipped, prefab not found");
                    // A dropped rung makes the next rung's KFull count from the last surviving
                    // one.
                    continue;
                }
                var shared = itemDrop.m_itemData.m_shared;
                rung.Name = def.Prefab;
                // Example: base 20 and 5 per level give 30 at quality 3.
                rung.E3 = E(shared, 3);
                rung.G = shared.m_blockPowerPerLevel;
            }
            else
            {
                rung.E3 = def.TargetE3;
            }
            rungs.Add(rung);
        }
        // Leading synthetic rungs borrow the first real rung's gain; with no real rung g stays 0
        // and every KFull is 1.
        var g = 0f;
        foreach (var rung in rungs)
        {
            if (rung.Name == null) continue;
            g = rung.G;
            break;
        }
        for (var i = 0; i < rungs.Count; i++)
        {
            // Each gap uses the gain of the nearest real rung before it. Example: gap 17 with gain
            // 5 gives 3.4 + 0.5, floored to 3 levels. The first rung has no predecessor; 1 keeps
            // the later division positive.
            rungs[i].KFull = i == 0 ? 1 : StepSize(rungs[i].E3 - rungs[i - 1].E3, g);
            if (rungs[i].Name != null) g = rungs[i].G;
        }
        return rungs;
    }

    // First class rung at or above the member's minimum biome that is at least MinGain above the current power.
    private static ResolvedRung NextRung(MemberInfo info, float current)
    {
        // Find takes the first match in list order, which relies on the chain being in biome
        // order. Null means the ladder has ended.
        return info.Rungs.Find(rung => rung.Biome >= info.MinBiome && rung.E3 + info.Offset - current >= MinGain);
    }

    // Walk the member's whole chain to its end quality.
    private static int EndQuality(MemberInfo info)
    {
        // Starts where vanilla stops, from the power at quality 3.
        int quality = VanillaMax;
        var power = info.E3;
        // Each pass adds at least one level of positive G, so the walk ends; 200 caps it
        // regardless.
        for (var guard = 0; guard < 200; guard++)
        {
            var nextRung = NextRung(info, power);
            if (nextRung == null) break;
            // Landing can miss the target by up to half a level; the next pass needs MinGain more
            // before moving on.
            var k = StepSize(nextRung.E3 + info.Offset - power, info.G);
            power += k * info.G;
            quality += k;
        }
        return quality;
    }

    // One upgrade from the given quality. K is the whole number of levels closest to the next rung's
    // target; Fraction is K's share of the rung's full level count, used to scale the cost.
    public static bool TryGetStep(string prefab, int quality, out Step step)
    {
        step = null;
        // Below VanillaMax the vanilla recipe applies.
        if (quality < VanillaMax || !Members.TryGetValue(prefab, out var info)) return false;
        // Every level past VanillaMax adds G, the same arithmetic as EndQuality, so from the
        // walk's qualities it finds the same steps.
        var power = info.E3 + (quality - VanillaMax) * info.G;
        var nextRung = NextRung(info, power);
        if (nextRung == null) return false;
        var k = StepSize(nextRung.E3 + info.Offset - power, info.G);
        // Example: K 2 against KFull 4 gives Fraction 0.5; a K above KFull is capped at 1.
        step = new Step
        {
            K = k,
            Fraction = Math.Min(1f, (float)k / Math.Max(1, nextRung.KFull)),
            CostPrefab = nextRung.CostPrefab
        };
        return true;
    }

    // Total resources of the cost item's recipe over qualities 1 to VanillaMax, excluded resources skipped.
    private static List<KeyValuePair<ItemDrop, int>> RungCost(string costPrefab)
    {
        // Cached per cost prefab, empty lists included; a missing recipe is not cached and is
        // looked up again next time.
        if (CostCache.TryGetValue(costPrefab, out var cached)) return cached;
        var resources = new List<KeyValuePair<ItemDrop, int>>();
        // Reads ObjectDB.instance at request time, not the ObjectDB given to Setup.
        var db = ObjectDB.instance;
        var itemDrop = db != null ? ItemDropOf(db, costPrefab) : null;
        var recipe = itemDrop != null ? db.GetRecipe(itemDrop.m_itemData) : null;
        if (recipe == null) return resources;
        var amounts = new Dictionary<string, int>();
        var lookup = new Dictionary<string, ItemDrop>();
        var order = new List<string>();
        foreach (var resource in recipe.m_resources)
        {
            if (resource == null || resource.m_resItem == null) continue;
            if (resource.m_upgraderResource) continue;
            var prefabName = resource.m_resItem.name;
            if (IsExcludedResource(prefabName)) continue;
            var amount = 0;
            // Sum of each quality's amount up to VanillaMax.
            for (var quality = 1; quality <= VanillaMax; quality++) amount += resource.GetAmount(quality);
            if (amount <= 0) continue;
            // Repeated resources merge by prefab name, keeping first-seen order.
            if (!amounts.ContainsKey(prefabName)) { amounts[prefabName] = 0; lookup[prefabName] = resource.m_resItem; order.Add(prefabName); }
            amounts[prefabName] += amount;
        }
        foreach (var prefabName in order) resources.Add(new KeyValuePair<ItemDrop, int>(lookup[prefabName], amounts[prefabName]));
        CostCache[costPrefab] = resources;
        return resources;
    }

    // Requirements are new instances with fixed amounts, marked in FixedAmounts.
    public static bool TryGetRequirements(Recipe recipe, int qualityArg, out Piece.Requirement[] requirements, out Step step)
    {
        requirements = null;
        step = null;
        // Qualities up to VanillaMax are left to the vanilla recipe.
        if (recipe == null || recipe.m_item == null || qualityArg <= VanillaMax) return false;
        var prefab = recipe.m_item.name;
        // The upgraded item is currently at qualityArg - 1.
        if (!TryGetStep(prefab, qualityArg - 1, out step)) return false;
        // Keyed by prefab and target quality, so variants cache separately though they share a
        // ladder.
        var key = prefab + "|" + qualityArg;
        if (RequirementCache.TryGetValue(key, out requirements)) return true;
        var resources = RungCost(step.CostPrefab);
        // An empty cost list makes this ladder decline the upgrade.
        if (resources.Count == 0) return false;
        var reqs = new List<Piece.Requirement>();
        foreach (var resource in resources)
        {
            // The small subtraction keeps float noise from rounding up: 10 × 0.3 may come out just
            // above 3 and still costs 3. Every resource costs at least 1.
            var amount = Math.Max(1, (int)Math.Ceiling(resource.Value * step.Fraction - 0.0001f));
            // m_amountPerLevel 0 keeps the amount from scaling with quality; FixedAmounts lets
            // IsFixedAmount recognise these instances.
            var req = new Piece.Requirement { m_resItem = resource.Key, m_amount = amount, m_amountPerLevel = 0 };
            FixedAmounts.Add(req);
            reqs.Add(req);
        }
        requirements = reqs.ToArray();
        // Cached arrays are returned as is, so the marked instances stay the ones handed out.
        RequirementCache[key] = requirements;
        return true;
    }
}

using System;
using System.Collections.Generic;
using UnityEngine;

namespace RelicGear
{
    /// <summary>
    /// Builds per-piece ladder data from the item database. All state here is static and rebuilt by
    /// Setup, and lookups return false for pieces Setup didn't register.
    /// </summary>
    internal static class Ladders
    {
        // armor a whole set gains per quality level
        private const float SetArmorPerLevel = 6f;

        // a rung only counts as the next one when it lies at least this much
        // above the current set armor
        private const float MinGain = 3f;

        // the pieces of each armor set, in slot order (helmet, chest, legs)
        private static readonly Dictionary<string, string[]> SetPieces = new Dictionary<string, string[]>
        {
            // Leathers
            { "Leather", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "Troll", new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" } },
            { "Bear", new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" } },
            { "Root", new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" } },
            { "Fenris", new[] { "HelmetFenring", "ArmorFenringChest", "ArmorFenringLegs" } },
            { "Lox", new[] { "HelmetLox", "ArmorLoxChest", "ArmorLoxLegs" } },
            { "Vilebone", new[] { "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs" } },
            { "AshlandsMedium", new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" } },
            { "DeepNorthMedium", new[] { "HelmetDNMediumHood", "ArmorDeepNorthMediumChest", "ArmorDeepNorthMediumlegs" } },
            // Mage sets
            { "EitrWeave", new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" } },
            { "EitrWeaveAsh", new[] { "HelmetMage_Ashlands", "ArmorMageChest_Ashlands", "ArmorMageLegs_Ashlands" } },
            { "DeepNorthMage", new[] { "HelmetDNMage", "ArmorDeepNorthMageChest", "ArmorDeepNorthMagelegs" } },
            // Metals
            { "Bronze", new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs" } },
            { "Iron", new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" } },
            { "Wolf", new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs" } },
            { "Padded", new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves" } },
            { "Carapace", new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs" } },
            { "Flametal", new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs" } },
            { "DeepNorthHeavy", new[] { "HelmetDNHeavy", "ArmorDeepNorthHeavyChest", "ArmorDeepNorthHeavylegs" } }
        };

        // a rung ends at TargetSet's 4-star set armor (or the average over AverageOf),
        // and is paid for with CostSet's materials
        private sealed class RungDef
        {
            /// <summary>
            /// When AverageOf is non-null it takes precedence and TargetSet is ignored.
            /// </summary>
            public string TargetSet;
            public string[] AverageOf;
            public string CostSet;
        }

        private sealed class LadderDef
        {
            public string[] Members;
            public RungDef[] Rungs;
        }

        private sealed class ResolvedRung
        {
            public string CostSet;
            public float Total;
        }

        private sealed class PieceInfo
        {
            public string SetName;
            public int Slot;
            public float Total4;
            public List<ResolvedRung> Rungs;
        }

        // result of a step lookup, used both for requirements and by crafting
        public sealed class Step
        {
            public int K;               // upgrade steps spanned
            public float Fraction;      // share of the whole rung's steps
            public string CostSet;      // set whose cost is scaled by the ladder
            public int Slot;            // piece's slot within that set
        }

        /// <summary>
        /// Rung order here doesn't matter, because Setup sorts rungs by armor total. A rung is
        /// dropped when its target or cost set has no total.
        /// </summary>
        private static readonly LadderDef[] LadderDefs = new[]
        {
            // Leathers (7 rungs)
            new LadderDef
            {
                Members = new[] { "Leather", "Troll", "Bear", "Root", "Fenris", "Lox", "Vilebone", "AshlandsMedium" },
                Rungs = new[]
                {
                    Rung("Troll"), Rung("Root"), Rung("Fenris"), Rung("Lox"),
                    new RungDef { TargetSet = null, AverageOf = new[] { "Vilebone", "AshlandsMedium" }, CostSet = "EitrWeave" },
                    Rung("AshlandsMedium"), Rung("DeepNorthMedium")
                }
            },
            // Mages (2 rungs)
            new LadderDef
            {
                Members = new[] { "EitrWeave", "EitrWeaveAsh" },
                Rungs = new[] { Rung("EitrWeaveAsh"), Rung("DeepNorthMage") }
            },
            // Metals (6 rungs)
            new LadderDef
            {
                Members = new[] { "Bronze", "Iron", "Wolf", "Padded", "Carapace", "Flametal" },
                Rungs = new[] { Rung("Iron"), Rung("Wolf"), Rung("Padded"), Rung("Carapace"), Rung("Flametal"), Rung("DeepNorthHeavy") }
            }
        };

        /// <summary>
        /// Shorthand for the usual rung, where the set reached is also the set paid with.
        /// </summary>
        private static RungDef Rung(string set) => new RungDef { TargetSet = set, CostSet = set };

        /// <summary>
        /// Keyed by piece prefab name. A prefab listed under two member sets keeps the last entry
        /// written.
        /// </summary>
        private static readonly Dictionary<string, PieceInfo> Pieces = new Dictionary<string, PieceInfo>();

        // requirement cache per (prefab, target quality), cleared by Setup()
        private static readonly Dictionary<string, Piece.Requirement[]> RequirementCache = new Dictionary<string, Piece.Requirement[]>();

        // material cost cache per (cost set, slot), cleared by Setup()
        private static readonly Dictionary<string, List<KeyValuePair<ItemDrop, int>>> CostCache = new Dictionary<string, List<KeyValuePair<ItemDrop, int>>>();

        // requirements we generated with fixed amounts, so the GetAmount patch
        // keeps them instead of charging per additional quality upgrade
        private static readonly HashSet<Piece.Requirement> FixedAmounts = new HashSet<Piece.Requirement>();

        public static bool IsFixedAmount(Piece.Requirement requirement) => FixedAmounts.Contains(requirement);

        // resources left out of ladder costs: trophies, chains and Morgen hearts
        private static bool IsExcludedResource(string prefabName) =>
            prefabName.StartsWith("Trophy", StringComparison.Ordinal) ||
            prefabName == "Chain" ||
            prefabName == "MorgenHeart";

        // Safe to re-run at any time: recomputation is pure w.r.t. the item
        // database and the static ladder/cost data. Re-run on CopyOtherDB
        // (server -> client sync). An empty/unready database leaves the
        // previous valid state untouched.
        public static void Setup(ObjectDB db)
        {
            if (db == null || db.m_items == null || db.m_items.Count == 0) return;

            // Requirement objects from an earlier run lose their GetAmount pin here, and cached
            // costs and requirements are rebuilt from the new database.
            Pieces.Clear();
            RequirementCache.Clear();
            CostCache.Clear();
            FixedAmounts.Clear();

            // set armor totals at level 4 (default plain craft)
            Dictionary<string, float> totals = new Dictionary<string, float>();
            foreach (KeyValuePair<string, string[]> set in SetPieces)
            {
                float total = 0f;
                bool complete = true;
                foreach (string prefab in set.Value)
                {
                    ItemDrop drop = ItemDropOf(db, prefab);
                    if (drop == null)
                    {
                        Jotunn.Logger.LogWarning($"Set '{set.Key}' skipped, prefab not found: {prefab}");
                        complete = false;
                        break;
                    }
                    // SetArmorPerLevel assumes 2 per piece across three pieces. Other values only
                    // warn, and the set is still used.
                    if (Math.Abs(drop.m_itemData.m_shared.m_armorPerLevel - 2f) > 0.01f)
                    {
                        Jotunn.Logger.LogWarning($"{prefab} has armor per level {drop.m_itemData.m_shared.m_armorPerLevel} (expected 2), k values will be off");
                    }
                    ItemDrop.ItemData.SharedData data = drop.m_itemData.m_shared;
                    // 4-star armor is base plus three upgrades. For example, base 8 at 2 per level
                    // gives 14 per piece, or 42 for three such pieces.
                    total += data.m_armor + 3f * data.m_armorPerLevel;
                }
                // An incomplete set gets no total, so it can be neither a ladder member nor a
                // rung.
                if (complete) totals[set.Key] = total;
            }

            // build each ladder and compute every member's star ceiling
            foreach (LadderDef def in LadderDefs)
            {
                List<ResolvedRung> rungs = new List<ResolvedRung>();
                foreach (RungDef rung in def.Rungs)
                {
                    // Both totals are required. PieceCost later indexes SetPieces by the cost set,
                    // so a rung whose cost set is missing would have no materials.
                    if (TryRungTotal(rung, totals, out float rungTotal) && totals.ContainsKey(rung.CostSet))
                    {
                        rungs.Add(new ResolvedRung { CostSet = rung.CostSet, Total = rungTotal });
                    }
                }
                // Sorted ascending so NextRung returns the lowest rung that is high enough.
                rungs.Sort((a, b) => a.Total.CompareTo(b.Total));

                foreach (string member in def.Members)
                {
                    if (!totals.ContainsKey(member)) continue;
                    float total4 = totals[member];
                    // climb the rungs from the 4-star armor to the highest reachable quality
                    int bestQuality = 4;
                    float armor = total4;
                    // This loop ends because each pass adds at least 6 armor until no rung lies 3
                    // above. For example, 42 with rungs 60 and 66 goes +3 to 60, then +1 to 66,
                    // giving ceiling 8.
                    while (true)
                    {
                        ResolvedRung rung = NextRung(rungs, armor);
                        if (rung == null) break;
                        int k = StepSize(rung.Total, armor);
                        armor += k * SetArmorPerLevel;
                        bestQuality += k;
                    }
                    string[] pieces = SetPieces[member];
                    for (int slot = 0; slot < pieces.Length; slot++)
                    {
                        // Every member of a ladder shares the same rungs list.
                        Pieces[pieces[slot]] = new PieceInfo { SetName = member, Slot = slot, Total4 = total4, Rungs = rungs };
                        // raise the piece's max quality to the reachable ceiling
                        ItemDrop pieceDrop = ItemDropOf(db, pieces[slot]);
                        // This only ever raises max quality; a higher vanilla max is left alone.
                        if (pieceDrop != null && bestQuality > pieceDrop.m_itemData.m_shared.m_maxQuality)
                        {
                            pieceDrop.m_itemData.m_shared.m_maxQuality = bestQuality;
                        }
                    }
                    Jotunn.Logger.LogInfo($"Ladder '{member}': +4 total {total4}, reachable quality +{bestQuality}");
                }
            }
        }

        private static bool TryRungTotal(RungDef def, Dictionary<string, float> totals, out float total)
        {
            total = 0f;
            if (def.AverageOf != null)
            {
                foreach (string set in def.AverageOf)
                {
                    if (!totals.TryGetValue(set, out float setTotal)) return false;
                    total += setTotal;
                }
                // A plain mean, so totals 40 and 50 give a rung at 45.
                total /= def.AverageOf.Length;
                return true;
            }
            return totals.TryGetValue(def.TargetSet, out total);
        }

        private static ItemDrop ItemDropOf(ObjectDB db, string prefab)
        {
            GameObject go = db.GetItemPrefab(prefab);
            return go != null ? go.GetComponent<ItemDrop>() : null;
        }

        private static ResolvedRung NextRung(List<ResolvedRung> rungs, float armor)
        {
            foreach (ResolvedRung rung in rungs)
            {
                // Rungs less than MinGain above are skipped. At armor 58, a rung at 60 is passed
                // over for the next one.
                if (rung.Total - armor >= MinGain) return rung;
            }
            return null;
        }

        // quality levels needed to climb from armor to target,
        // rounded to nearest (and at least 1)
        private static int StepSize(float target, float armor)
        {
            // Rounds half up. A gap of 8 gives 1, 9 gives 2 and 3 gives 1; results below 1 are
            // clamped to 1.
            return Math.Max(1, (int)Math.Floor((target - armor) / SetArmorPerLevel + 0.5));
        }

        // the ladder step for a piece currently at `quality`
        public static bool TryGetStep(string prefab, int quality, out Step step)
        {
            step = null;
            // Quality 4 is the ladder's base, so lower qualities never take a ladder step.
            if (quality < 4 || !Pieces.TryGetValue(prefab, out PieceInfo piece)) return false;

            // Assumes every level above 4 added SetArmorPerLevel. With a 4-star total of 42,
            // quality 6 counts as 54.
            float armor = piece.Total4 + (quality - 4) * SetArmorPerLevel;
            ResolvedRung rung = NextRung(piece.Rungs, armor);
            if (rung == null) return false;

            // Fraction compares this step with the whole rung, measured from the highest rung
            // total below it. With prev 42, a rung at 60 and armor 54, the whole rung is 3 steps,
            // so k 1 gives 1/3. Min caps rounding overshoot at 1.
            float prev = piece.Total4;   // top of the rung below (or the 4-star armor)
            foreach (ResolvedRung r in piece.Rungs)
            {
                if (r.Total < rung.Total && r.Total > prev) prev = r.Total;
            }
            int k = StepSize(rung.Total, armor);
            step = new Step
            {
                K = k,
                Fraction = Math.Min(1f, (float)k / StepSize(rung.Total, prev)),
                CostSet = rung.CostSet,
                Slot = piece.Slot
            };
            return true;
        }

        public static bool IsLadderItem(string prefab) => Pieces.ContainsKey(prefab);

        // summed materials of levels 1-4 for the cost set's piece in this slot,
        // cached per (cost set, slot)
        private static List<KeyValuePair<ItemDrop, int>> PieceCost(string costSet, int slot)
        {
            // Cost depends only on cost set and slot, not on the quality being reached.
            string key = costSet + "|" + slot;
            if (CostCache.TryGetValue(key, out List<KeyValuePair<ItemDrop, int>> cached)) return cached;

            var result = new List<KeyValuePair<ItemDrop, int>>();
            ObjectDB db = ObjectDB.instance;
            ItemDrop drop = db != null ? ItemDropOf(db, SetPieces[costSet][slot]) : null;
            Recipe recipe = drop != null ? db.GetRecipe(drop.m_itemData) : null;
            // An empty result is returned uncached, so a later call retries once the database and
            // recipe exist.
            if (recipe == null) return result;

            var totals = new Dictionary<string, int>();
            var drops = new Dictionary<string, ItemDrop>();
            var order = new List<string>();
            foreach (Piece.Requirement r in recipe.m_resources)
            {
                // Upgrader resources and excluded items are skipped. Repeated entries for one
                // resource are summed into one entry, kept in first-seen order.
                if (r == null || r.m_resItem == null || r.m_upgraderResource) continue;
                string resName = r.m_resItem.name;
                if (IsExcludedResource(resName)) continue;
                int sum = 0;
                // These are the recipe's own requirements, which aren't pinned, so GetAmount gives
                // the game's per-level amounts.
                for (int level = 1; level <= 4; level++) sum += r.GetAmount(level);
                if (!totals.ContainsKey(resName))
                {
                    totals[resName] = 0;
                    drops[resName] = r.m_resItem;
                    order.Add(resName);
                }
                totals[resName] += sum;
            }
            foreach (string resName in order)
            {
                result.Add(new KeyValuePair<ItemDrop, int>(drops[resName], totals[resName]));
            }

            CostCache[key] = result;
            return result;
        }

        // requirements for upgrading to qualityArg along the ladder: the cost
        // set's slot cost scaled by the step's fraction, rounded up, never below 1
        public static bool TryGetRequirements(Recipe recipe, int qualityArg, out Piece.Requirement[] requirements, out Step step)
        {
            requirements = null;
            step = null;
            // qualityArg is the target quality, and the step is looked up from the quality below
            // it, so 4 to 5 is the first ladder upgrade.
            if (recipe == null || recipe.m_item == null || qualityArg < 5) return false;

            string prefab = recipe.m_item.name;
            if (!TryGetStep(prefab, qualityArg - 1, out step)) return false;

            // The step is always recomputed; only the requirement array is cached.
            string key = prefab + "|" + qualityArg;
            if (RequirementCache.TryGetValue(key, out requirements)) return true;

            List<KeyValuePair<ItemDrop, int>> costs = PieceCost(step.CostSet, step.Slot);
            // With no materials the caller keeps the vanilla requirements.
            if (costs.Count == 0) return false;

            var result = new List<Piece.Requirement>();
            foreach (KeyValuePair<ItemDrop, int> cost in costs)
            {
                // The small epsilon keeps float error from rounding an exact product up, so 30 at
                // 1/3 gives 10, not 11. A product of 0.5 becomes 1.
                int amount = Math.Max(1, (int)Math.Ceiling(cost.Value * step.Fraction - 0.0001f));
                var requirement = new Piece.Requirement { m_resItem = cost.Key, m_amount = amount, m_amountPerLevel = 0 };
                // Pinned, so the GetAmount patch returns m_amount whatever level is asked.
                FixedAmounts.Add(requirement);
                result.Add(requirement);
            }
            requirements = result.ToArray();
            RequirementCache[key] = requirements;
            return true;
        }
    }
}

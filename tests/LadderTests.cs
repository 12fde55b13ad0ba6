/*
 * Checks the upgrade ladders that appear when the database wakes. Each test lays out armour sets,
 * weapons or shields through the Host helpers and calls Awake or CopyOtherDB. It then reads back
 * max qualities, step sizes from Upgrades.TryGetStepLevels, and the requirement list for reaching
 * a given quality. The expected numbers follow one arithmetic throughout. A stat at the game's max
 * quality (4, or 3 for shields) is compared with the next rung's stat there. The gap divided by
 * the per-level gain, rounded, gives the levels of a step. The step is paid with the rung item's
 * summed level costs, scaled down when the step is shorter than the rung.
 */
using UnityEngine;
using Xunit;
using static RelicGear.Tests.Host;

namespace RelicGear.Tests
{
    public class LadderTests
    {
        // Leather +4 total 3 * (2 + 6) = 24, Troll 3 * (6 + 6) = 36
        private static ObjectDB LeatherAndTroll(params (string, int, int)[] trollRecipe)
        {
            // Three pieces a set, each gaining 2 armour a level, so a set totals 3 * (base + 6) at
            // quality 4 and gains 6 per level. An empty trollRecipe leaves Troll without
            // resources.
            ObjectDB db = NewGame();
            ArmorSet(db, "Leather", 2, ("LeatherScraps", 4, 2));
            ArmorSet(db, "Troll", 6, trollRecipe);
            return db;
        }

        [Fact]
        public void ArmourLaddersRaiseMaxQualityAndCostTheNextSetsMaterials()
        {
            ObjectDB db = LeatherAndTroll(("TrollHide", 5, 2));
            db.Awake();

            // 36 - 24 = 12 armour is 2 levels: 4 + 2 = 6; Troll has no rung above
            Assert.Equal(6, MaxQuality(db, "HelmetLeather"));
            Assert.Equal(6, MaxQuality(db, "ArmorLeatherLegs"));
            Assert.Equal(4, MaxQuality(db, "HelmetTrollLeather"));
            // the whole rung: Troll hide over levels 1-4 is 5 + 2 + 4 + 6 = 17
            Assert.Equal(new[] { "TrollHide 17" }, Requirements(db, "HelmetLeather", 5));
        }

        [Fact]
        public void WeaponLaddersRaiseMaxQualityAndCostTheNextWeaponsMaterials()
        {
            ObjectDB db = NewGame();
            // Bronze's recipe has no Wood; the wood in the expected cost comes from the iron
            // sword's (4, 0) over levels 1-4, which is 4 + 0 + 0 + 0.
            Weapon(db, "SwordBronze", 10, 5, ("Bronze", 8, 4));
            Weapon(db, "SwordIron", 30, 5, ("Iron", 20, 10), ("Wood", 4, 0));
            db.Awake();

            // +4 damage 25 and 45; the pure bronze sword aims at 45 + 6: 26 / 5 is 5 levels
            Assert.Equal(9, MaxQuality(db, "SwordBronze"));
            // Iron has no stronger sword above it, so it keeps the game's 4.
            Assert.Equal(4, MaxQuality(db, "SwordIron"));
            // 5 levels against the rung's 20 / 5 = 4 is the whole cost: iron 20 + 10 + 20 + 30
            Assert.Equal(new[] { "Iron 80", "Wood 4" }, Requirements(db, "SwordBronze", 5));
        }

        [Fact]
        public void ShieldLaddersClimbFromTheGamesMaxOfThree()
        {
            ObjectDB db = NewGame();
            Shield(db, "ShieldWood", 10, 5, ("Wood", 10, 5));
            Shield(db, "ShieldBanded", 30, 5, ("Iron", 8, 4));
            // Only the buckler's recipe appears in the wood shield's expected cost.
            Shield(db, "ShieldBronzeBuckler", 20, 4, ("Bronze", 8, 4), ("Wood", 4, 2));
            db.Awake();

            // block power at 3: 20; the synthetic rung 36 is 16 / 5 = 3 levels (35), banded 40 one more
            Assert.Equal(7, MaxQuality(db, "ShieldWood"));
            Assert.Equal(3, MaxQuality(db, "ShieldBanded"));
            Assert.Equal(3, ShieldLadders.VanillaMax);
            // paid with the bronze buckler's levels 1-3: bronze 8 + 4 + 8, wood 4 + 2 + 4
            Assert.Equal(new[] { "Bronze 20", "Wood 10" }, Requirements(db, "ShieldWood", 4));
        }

        [Fact]
        public void ResyncRebuildsFromTheCopiedItemsAndAnEmptyDatabaseKeepsThem()
        {
            ObjectDB server = NewGame();
            ArmorSet(server, "Leather", 2);
            ArmorSet(server, "Troll", 9, ("TrollHide", 5, 2));
            Weapon(server, "SwordBronze", 10, 5);
            Weapon(server, "SwordIron", 30, 5);
            Shield(server, "ShieldWood", 10, 5);
            Shield(server, "ShieldBanded", 30, 5);
            var client = new ObjectDB();
            client.Awake();
            // The server's database is never woken, so its helmet keeps the game's 4. The client
            // was woken empty and gets its ladders when CopyOtherDB hands it the items.
            Assert.Equal(4, MaxQuality(server, "HelmetLeather"));

            client.CopyOtherDB(server);

            // Troll 3 * (9 + 6) = 45: 21 / 6 rounds to 4 levels
            Assert.Equal(8, MaxQuality(client, "HelmetLeather"));
            // Copying one empty database into another: the checks below expect the ladders from
            // the client's copy to be kept, with a step of 4 for the helmet and steps present for
            // the sword and shield.
            new ObjectDB().CopyOtherDB(new ObjectDB());
            Assert.True(Upgrades.TryGetStepLevels("HelmetLeather", 4, out int levels));
            Assert.Equal(4, levels);
            Assert.True(Upgrades.TryGetStepLevels("SwordBronze", 4, out int _));
            Assert.True(Upgrades.TryGetStepLevels("ShieldWood", 3, out int _));
            Assert.Equal(new[] { "TrollHide 17" }, Requirements(client, "HelmetLeather", 5));
        }

        [Fact]
        public void AnIncompleteSetOrAMissingRungPrefabIsSkipped()
        {
            ObjectDB db = NewGame();
            ArmorSet(db, "Leather", 2);
            // without its legs, Troll's helmet and chest alone would make a rung at 2 * 15 = 30
            ArmorSet(db, "Troll", 9);
            // Only the legs prefab is removed; the troll recipes remain.
            db.m_items.Remove(db.GetItemPrefab("ArmorTrollLeatherLegs"));
            Weapon(db, "SwordBronze", 10, 5, ("Bronze", 8, 4));
            Weapon(db, "SwordSilver", 50, 5, ("Silver", 20, 10));
            db.Awake();

            // no Troll rung, so leather stays at the game's max
            Assert.False(Upgrades.TryGetStepLevels("HelmetLeather", 4, out int _));
            Assert.Equal(4, MaxQuality(db, "HelmetLeather"));
            // no iron sword: bronze (25) aims at silver's 65 + 6, 46 / 5 is 9 levels
            Assert.Equal(13, MaxQuality(db, "SwordBronze"));
        }

        [Fact]
        public void ARungLessThanMinGainAboveIsPassedOver()
        {
            ObjectDB db = LeatherAndTroll(("TrollHide", 5, 2));
            // Troll 3 * 8 + 2 = 26, only 2 above leather; Root 3 * (5 + 6) = 33
            foreach (string piece in Sets["Troll"]) Drop(db, piece).m_itemData.m_shared.m_armor = 2;
            Drop(db, "HelmetTrollLeather").m_itemData.m_shared.m_armor = 4;
            ArmorSet(db, "Root", 5, ("RootRes", 2, 1));
            db.Awake();

            // 33 - 24 = 9 rounds to 2 levels
            Assert.True(Upgrades.TryGetStepLevels("HelmetLeather", 4, out int levels));
            Assert.Equal(2, levels);
            // 8 is root's levels 1-4: 2 + 1 + 2 + 3.
            Assert.Equal(new[] { "RootRes 8" }, Requirements(db, "HelmetLeather", 5));
        }

        [Theory]
        [InlineData(8, 1)]
        [InlineData(9, 2)]
        [InlineData(15, 3)]
        public void ArmourStepsRoundToTheNearestLevel(float gap, int levels)
        {
            ObjectDB db = LeatherAndTroll(("TrollHide", 5, 2));
            // Leather totals 24 and Troll 24 + gap, so gap / 6 rounded gives the levels. 8 gives
            // 1.33, so 1; 9 gives 1.5, so 2; 15 gives 2.5, so 3. Halves round up.
            foreach (string piece in Sets["Troll"]) Drop(db, piece).m_itemData.m_shared.m_armor = 2;
            Drop(db, "HelmetTrollLeather").m_itemData.m_shared.m_armor = 2 + gap;
            db.Awake();

            Assert.True(Upgrades.TryGetStepLevels("HelmetLeather", 4, out int k));
            Assert.Equal(levels, k);
        }

        [Theory]
        [InlineData(8, 6, 1)]
        [InlineData(9, 6, 2)]
        [InlineData(15, 6, 3)]
        [InlineData(4, 10, 1)]
        public void WeaponStepsRoundToTheNearestLevelAndAtLeastOne(float gap, float perLevel, int levels)
        {
            ObjectDB db = NewGame();
            // not pure, so it aims at the iron sword's +4 damage itself
            Weapon(db, "SwordBronze", 10, perLevel).m_itemData.m_shared.m_attackStatusEffect = new StatusEffect();
            // Iron's base is chosen so that its damage at quality 4 is bronze's plus gap. With
            // perLevel 10, 4 / 10 = 0.4 rounds to 0 and is raised to 1.
            float bronze4 = 10 + 3 * perLevel;
            Weapon(db, "SwordIron", bronze4 + gap - 3 * perLevel, perLevel);
            db.Awake();

            Assert.True(Upgrades.TryGetStepLevels("SwordBronze", 4, out int k));
            Assert.Equal(levels, k);
        }

        [Fact]
        public void TheAverageRungIsReachedAndPaidWithItsCostSet()
        {
            ObjectDB db = NewGame();
            ArmorSet(db, "Leather", 2);
            // Vilebone 3 * 14 = 42 and Ashlands 3 * 16 = 48 average 45, paid with Eitr-weave
            ArmorSet(db, "Vilebone", 8, ("Bone", 2, 2));
            ArmorSet(db, "AshlandsMedium", 10, ("AshRes", 2, 2));
            ArmorSet(db, "EitrWeave", 4, ("Eitr", 2, 2));
            db.Awake();

            // 45 - 24 = 21 is 4 levels, the whole rung: eitr 2 + 2 + 4 + 6
            Assert.True(Upgrades.TryGetStepLevels("HelmetLeather", 4, out int levels));
            Assert.Equal(4, levels);
            Assert.Equal(new[] { "Eitr 14" }, Requirements(db, "HelmetLeather", 5));
        }

        [Fact]
        public void CostsLeaveOutUpgraderAndExcludedResourcesAndMergeRepeats()
        {
            ObjectDB db = LeatherAndTroll(("TrollHide", 5, 2), ("TrophyFrostTroll", 1, 0), ("Chain", 1, 1), ("MorgenHeart", 1, 1), ("Wood", 3, 1), ("TrollHide", 1, 1));
            // Index 4 is the Wood entry (3, 1); flagged as an upgrader resource, it is expected to
            // drop out of the cost.
            db.GetRecipe(Drop(db, "HelmetTrollLeather").m_itemData).m_resources[4].m_upgraderResource = true;
            Weapon(db, "SwordBronze", 10, 5);
            // Iron's second entry (1, 0) adds 1 at level 1 and nothing after, giving 80 + 1. The
            // other added resources here are expected to be left out.
            Weapon(db, "SwordIron", 30, 5, ("Iron", 20, 10), ("MoldSword", 1, 0), ("Needle", 1, 1), ("ScaleHide", 1, 1), ("Iron", 1, 0));
            Shield(db, "ShieldWood", 10, 5);
            Shield(db, "ShieldBronzeBuckler", 20, 4, ("Bronze", 8, 4), ("SerpentScale", 2, 1), ("MoldShield", 1, 0), ("Bronze", 1, 0));
            db.Awake();

            // troll hide 17 + (1 + 1 + 2 + 3)
            Assert.Equal(new[] { "TrollHide 24" }, Requirements(db, "HelmetLeather", 5));
            // iron 80 + 1; bronze 20 + 1
            Assert.Equal(new[] { "Iron 81" }, Requirements(db, "SwordBronze", 5));
            Assert.Equal(new[] { "Bronze 21" }, Requirements(db, "ShieldWood", 4));
        }

        [Fact]
        public void AmountsAreScaledByTheStepsFractionAndRoundedUp()
        {
            ObjectDB db = NewGame();
            ArmorSet(db, "Leather", 2);
            // Troll 3 * 13 = 39, Root 3 * 18 = 54
            ArmorSet(db, "Troll", 7, ("TrollHide", 5, 2));
            // Resin (1, 0) sums to 1 over the rung's levels.
            ArmorSet(db, "Root", 12, ("RootRes", 10, 5), ("Resin", 1, 0));
            db.Awake();

            // 24 climbs 15 / 6 = 3 levels to 42 at quality 7; then 12 / 6 = 2 of the rung's
            // (54 - 39) / 6 = 3 levels: root 40 * 2 / 3 = 26.7 and resin 1 * 2 / 3 round up
            Assert.Equal(9, MaxQuality(db, "HelmetLeather"));
            // Quality 8 falls in the second step, from 7 to 9.
            Assert.Equal(new[] { "RootRes 27", "Resin 1" }, Requirements(db, "HelmetLeather", 8));
        }

        [Theory]
        [InlineData("pure", 9)]
        [InlineData("two types", 8)]
        [InlineData("poison", 8)]
        [InlineData("status effect", 8)]
        public void OnlyAPureWeaponAimsSixAboveEachRung(string kind, int maxQuality)
        {
            ObjectDB db = NewGame();
            ItemDrop.ItemData.SharedData bronze = Weapon(db, "SwordBronze", 10, 5).m_itemData.m_shared;
            Weapon(db, "SwordIron", 30, 5);
            // The two-type sword has the same totals as the pure one, 10 plus 5 a level, so only
            // purity changes the aim. Poison 1 gives 26 at quality 4, and (45 - 26) / 5 = 3.8
            // rounds to 4.
            if (kind == "two types")
            {
                bronze.m_damages.m_slash = bronze.m_damages.m_blunt = 5;
                bronze.m_damagesPerLevel.m_slash = bronze.m_damagesPerLevel.m_blunt = 2.5f;
            }
            if (kind == "poison") bronze.m_damages.m_poison = 1;
            if (kind == "status effect") bronze.m_attackStatusEffect = new StatusEffect();
            db.Awake();

            // from 25 toward 45 (+6 when pure) at 5 a level: 4 levels, or 26 / 5 = 5
            Assert.Equal(maxQuality, MaxQuality(db, "SwordBronze"));
        }

        [Fact]
        public void WeaponExtrasTakeTheirOffsetStartBiomeAndLevelFourCostMultiplier()
        {
            ObjectDB db = NewGame();
            // damage at +4: iron axe 35 + 15 = 50, early axe 15 + 15 = 30, Jotun bane 82 + 18 = 100
            NotPure(Weapon(db, "AxeIron", 20, 3), 15, 2);
            NotPure(Weapon(db, "AxeEarly", 10, 3), 5, 2);
            NotPure(Weapon(db, "AxeJotunBane", 70, 4, ("Iron", 10, 8), ("YggdrasilWood", 5, 4)), 12, 2);
            db.Awake();

            // early axe aims 10 below each rung: 40 (+2), 85 (+9), 126 (+8)
            Assert.Equal(23, MaxQuality(db, "AxeEarly"));
            // Jotun bane starts at its own biome's rung 136: 36 / 6 = 6 levels
            Assert.Equal(10, MaxQuality(db, "AxeJotunBane"));
            // level 4 cost (iron 24, wood 12) * 1.5 * 6 of the rung's (136 - 95) / 5 = 8 levels
            Assert.Equal(new[] { "Iron 27", "YggdrasilWood 14" }, Requirements(db, "AxeJotunBane", 5));
            // the early axe's last step is the whole rung, without the multiplier
            Assert.Equal(new[] { "Iron 24", "YggdrasilWood 12" }, Requirements(db, "AxeEarly", 16));
        }

        private static void NotPure(ItemDrop weapon, float blunt, float bluntPerLevel)
        {
            weapon.m_itemData.m_shared.m_damages.m_blunt = blunt;
            weapon.m_itemData.m_shared.m_damagesPerLevel.m_blunt = bluntPerLevel;
        }

        [Fact]
        public void TheSkollAndHatiStepAsksForYggdrasilWoodInPlaceOfFineWood()
        {
            ObjectDB db = NewGame();
            // YggdrasilWood is registered as a prefab so that it can appear in the cost; the
            // expected list names it where the knife's recipe names FineWood.
            Item(db, "YggdrasilWood", 1);
            Weapon(db, "KnifeBlackMetal", 30, 5);
            Weapon(db, "KnifeSkollAndHati", 50, 5, ("FineWood", 4, 2), ("Silver", 2, 1));
            db.Awake();

            // 45 aims at 65 + 6: 5 levels, the whole rung: wood 4 + 2 + 4 + 6, silver 2 + 1 + 2 + 3
            Assert.Equal(new[] { "YggdrasilWood 16", "Silver 8" }, Requirements(db, "KnifeBlackMetal", 5));
        }

        [Fact]
        public void VariantsClimbWithTheirBase()
        {
            ObjectDB db = NewGame();
            Weapon(db, "SwordNiedhogg", 60, 5);
            Weapon(db, "SwordGold", 80, 5, ("Gold", 5, 5));
            // The Blood sword shares the base sword's numbers and is expected to climb the same
            // ladder to 9.
            Weapon(db, "SwordNiedhoggBlood", 60, 5);
            Shield(db, "ShieldBlackmetalTower", 100, 10);
            Shield(db, "FW_ShieldBlackmetalTower", 100, 10);
            db.Awake();

            // 75 aims at 95 + 6: 5 levels, paid with the gold sword's 5 + 5 + 10 + 15
            Assert.Equal(9, MaxQuality(db, "SwordNiedhoggBlood"));
            Assert.Equal(new[] { "Gold 35" }, Requirements(db, "SwordNiedhoggBlood", 5));
            // 120 at 3 toward the synthetic 134: 14 / 10 is 1 level, then 4 / 10 at least 1
            Assert.Equal(5, MaxQuality(db, "FW_ShieldBlackmetalTower"));
        }

        [Fact]
        public void AMaxQualityIsOnlyRaised()
        {
            ObjectDB db = LeatherAndTroll();
            // Set above what the ladders reach, so these values are expected to stay. The chest,
            // left at 4, still rises.
            Drop(db, "HelmetLeather").m_itemData.m_shared.m_maxQuality = 10;
            Weapon(db, "SwordBronze", 10, 5).m_itemData.m_shared.m_maxQuality = 12;
            Weapon(db, "SwordIron", 30, 5);
            Shield(db, "ShieldWood", 10, 5).m_itemData.m_shared.m_maxQuality = 9;
            Shield(db, "ShieldBanded", 30, 5);
            db.Awake();

            // the ladders reach 6, 9 and 7
            Assert.Equal(10, MaxQuality(db, "HelmetLeather"));
            Assert.Equal(6, MaxQuality(db, "ArmorLeatherChest"));
            Assert.Equal(12, MaxQuality(db, "SwordBronze"));
            Assert.Equal(9, MaxQuality(db, "ShieldWood"));
        }

        [Fact]
        public void ALadderWhoseSetupThrowsIsLoggedAndTheOthersStillBuild()
        {
            ObjectDB db = LeatherAndTroll();
            // With the helmet's item data gone, the armour setup throws. Capture returns what was
            // logged during Awake, and weapons and shields are still expected to build.
            Drop(db, "HelmetLeather").m_itemData = null;
            Weapon(db, "SwordBronze", 10, 5);
            Weapon(db, "SwordIron", 30, 5);
            Shield(db, "ShieldWood", 10, 5);
            Shield(db, "ShieldBanded", 30, 5);

            string log = Capture(db.Awake);

            Assert.Contains("Ladders.Setup (armor) failed", log);
            Assert.Equal(9, MaxQuality(db, "SwordBronze"));
            Assert.Equal(7, MaxQuality(db, "ShieldWood"));
        }
    }
}

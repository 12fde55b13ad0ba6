/*
 * Runs the plug-in's upgrade ladder through the crafting panel and the player's requirement check.
 * Each test first calls Play, which rebuilds every field. Play creates a fresh database with
 * leather and troll sets and wakes it so the ladders exist. It also gives the player the helmet at
 * the chosen quality, plus troll hides and leather scraps, at a workbench. The test then drives
 * SetupRequirementList, UpdateRecipe, DoCrafting, HaveRequirements or GetRequiredStationLevel and
 * checks the texts, stock and quality. Several tests also check, by reference, that the recipe
 * still holds its own requirement array afterwards.
 */
using System;
using System.Collections.Generic;
using Xunit;
using static RelicGear.Tests.Host;

namespace RelicGear.Tests
{
    // A player at a workbench upgrades a leather helmet. Leather (+4 total 24) climbs to Troll
    // (36) in one step of 2 levels, paid with the troll helmet's 5 + 2 + 4 + 6 = 17 hides; the
    // helmet's own recipe asks 2 leather scraps a level.
    public class CraftingTests
    {
        private ObjectDB m_db;
        private Player m_player;
        private Recipe m_recipe;
        private ItemDrop.ItemData m_helmet;
        private InventoryGui m_gui;

        /// <summary>
        /// upgrader replaces the level 4 workbench with an upgrader station at level 10. scraps
        /// defaults to 0, which still adds an empty stack that counts as nothing.
        /// </summary>
        private void Play(int quality, int hides, int scraps = 0, bool upgrader = false)
        {
            m_db = NewGame();
            ArmorSet(m_db, "Leather", 2, ("LeatherScraps", 4, 2));
            ArmorSet(m_db, "Troll", 6, ("TrollHide", 5, 2));
            m_db.Awake();
            ItemDrop helmet = Drop(m_db, "HelmetLeather");
            // durability 200 + 50 a level
            helmet.m_itemData.m_shared.m_maxDurability = 200;
            helmet.m_itemData.m_shared.m_durabilityPerLevel = 50;
            m_recipe = m_db.GetRecipe(helmet.m_itemData);
            // Its grid position stays at 0,0, which the slot test relies on. Hold places hides at
            // x 1 and scraps at x 2.
            m_helmet = new ItemDrop.ItemData { m_shared = helmet.m_itemData.m_shared, m_quality = quality };
            m_player = new Player { m_currentStation = new CraftingStation { m_level = upgrader ? 10 : 4, m_upgrader = upgrader } };
            Player.m_localPlayer = m_player;
            m_player.m_inventory.m_inventory.Add(m_helmet);
            Hold("TrollHide", hides, 1);
            Hold("LeatherScraps", scraps, 2);
            m_gui = new InventoryGui
            {
                m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = m_recipe, ItemData = m_helmet },
                m_craftRecipe = m_recipe,
                m_craftUpgradeItem = m_helmet
            };
        }

        private void Hold(string prefab, int count, int x)
        {
            m_player.m_inventory.m_inventory.Add(new ItemDrop.ItemData { m_shared = Drop(m_db, prefab).m_itemData.m_shared, m_stack = count, m_gridPos = new Vector2i(x, 0) });
        }

        private int Count(string prefab) => m_player.m_inventory.CountItems(prefab);

        [Fact]
        public void TheRequirementListShowsTheLaddersAmountsThenTheRecipesOwnAreBack()
        {
            Play(4, 0);
            Piece.Requirement[] own = m_recipe.m_resources;

            // As written, SetupRequirementList reads the recipe's own list, which would give
            // LeatherScraps 2 * (5 - 1) = 8. The test expects the troll rung's 17 hides instead,
            // and the same array as before once the call returns.
            m_gui.SetupRequirementList(5, m_player, true, 1);

            Assert.Equal(new[] { "TrollHide 17" }, m_gui.m_requirementList);
            Assert.Same(own, m_recipe.m_resources);
        }

        [Fact]
        public void TheCraftGateCountsTheLadderAmounts()
        {
            // no leather scraps: the recipe's own 8 for quality 5 would fail
            Play(4, 17);
            // 17 hides are exactly the step's cost; with one fewer, the check fails.
            Assert.True(m_player.HaveRequirements(m_recipe, false, 5, 1));

            m_player.m_inventory.RemoveItem("TrollHide", 1);
            Assert.False(m_player.HaveRequirements(m_recipe, false, 5, 1));
        }

        [Fact]
        public void TheUpgradePreviewShowsTheQualityAfterTheWholeJump()
        {
            Play(4, 17);

            // UpdateRecipe as written shows item quality + 1 = 5; the expected 6 is 4 plus the
            // two-level step.
            m_gui.UpdateRecipe(m_player, 0f);

            Assert.Equal("Upgrade HelmetLeather to quality 6", m_gui.m_itemCraftType.text);
            // armour 2 + 5 * 2, durability 200 + 5 * 50
            Assert.Equal("Quality: 6\nArmor: 12\nBlock power: 0\nDamage: 0\nDurability: 450", m_gui.m_recipeDecription.text);
            Assert.True(m_gui.m_craftEnabled);
        }

        [Fact]
        public void AnUpgradeCraftPaysTheLadderAmountsAndRisesByTheWholeStep()
        {
            Play(4, 20);
            Piece.Requirement[] own = m_recipe.m_resources;
            var announced = new List<int>();
            // Records the helmet's quality at each inventory change. DoCrafting as written fires
            // one change; the test expects two, first at 5 and then at 6.
            m_player.m_inventory.m_onChanged = () => announced.Add(m_helmet.m_quality);

            m_gui.DoCrafting(m_player);

            Assert.Equal(6, m_helmet.m_quality);
            // 200 + (6 - 1) * 50, taken from GetMaxDurability after the rise; 20 - 17 leaves 3
            // hides.
            Assert.Equal(450, m_helmet.m_durability);
            Assert.Equal(3, Count("TrollHide"));
            Assert.Equal(new[] { 5, 6 }, announced);
            // the panel was refreshed: at 6 the ladder has ended, so the game's next level shows
            Assert.Equal("Upgrade HelmetLeather to quality 7", m_gui.m_itemCraftType.text);
            Assert.Same(own, m_recipe.m_resources);
        }

        [Fact]
        public void PastTheGamesMaxTheStationLevelStaysTheOneTheMaxNeeds()
        {
            // The rule as written gives max(1, 1) + (6 - 1) = 6.
            Play(4, 0);

            // the game's max 4 needs level 1 + 3
            Assert.Equal(4, m_recipe.GetRequiredStationLevel(6));
        }

        [Fact]
        public void AtAnUpgraderStationTheGamesOwnCraftStands()
        {
            // scraps, but none of the ladder's hides
            Play(4, 0, 20, upgrader: true);

            // Only the recipe's own scraps are paid here: 20 - 8 leaves the 12 checked below.
            m_gui.UpdateRecipe(m_player, 0f);
            m_gui.DoCrafting(m_player);

            // the recipe's own 2 * (5 - 1) scraps, one level, the game's station level 1 + 5
            Assert.Equal(new[] { "LeatherScraps 8" }, m_gui.m_requirementList);
            Assert.Equal("Upgrade HelmetLeather to quality 5", m_gui.m_itemCraftType.text);
            Assert.Equal(5, m_helmet.m_quality);
            Assert.Equal(12, Count("LeatherScraps"));
            Assert.Equal(6, m_recipe.GetRequiredStationLevel(6));
        }

        [Fact]
        public void BelowTheLaddersStartTheGamesRecipeStands()
        {
            // Going from quality 2 to 3 costs 2 * (3 - 1) = 4 scraps, leaving 16, and needs
            // station level 3 of the workbench's 4.
            Play(2, 20, 20);

            m_gui.UpdateRecipe(m_player, 0f);
            m_gui.DoCrafting(m_player);

            Assert.Equal(new[] { "LeatherScraps 4" }, m_gui.m_requirementList);
            Assert.Equal("Upgrade HelmetLeather to quality 3", m_gui.m_itemCraftType.text);
            Assert.Equal(3, m_helmet.m_quality);
            Assert.Equal(16, Count("LeatherScraps"));
        }

        [Fact]
        public void TheItemIsLeftAloneUnlessItsSlotHoldsItOneLevelUp()
        {
            // one hide short: the game crafts nothing
            Play(4, 16);
            m_gui.DoCrafting(m_player);
            Assert.Equal(4, m_helmet.m_quality);
            Assert.Equal(16, Count("TrollHide"));

            // another item at 5 holds the helmet's slot: the game's one level stands
            Play(4, 17);
            // The helmet leaves the inventory and a troll helmet at quality 5 takes slot 0,0.
            // DoCrafting still reaches m_helmet through m_craftUpgradeItem, raising it by one
            // level only, and the slot's item stays at 5.
            m_player.m_inventory.m_inventory.Remove(m_helmet);
            Hold("HelmetTrollLeather", 1, 0);
            m_player.m_inventory.GetItemAt(0, 0).m_quality = 5;
            m_gui.DoCrafting(m_player);
            Assert.Equal(5, m_helmet.m_quality);
            Assert.Equal(5, m_player.m_inventory.GetItemAt(0, 0).m_quality);
        }

        [Fact]
        public void TheRecipesOwnRequirementsAreBackWhenCraftingThrows()
        {
            Play(4, 20);
            Piece.Requirement[] own = m_recipe.m_resources;

            // A null player throws inside CanUpgrade, and a null inventory throws in
            // HaveRequirements. Both checks expect the recipe's own array to be back afterwards.
            Assert.Throws<NullReferenceException>(() => m_gui.DoCrafting(null));
            Assert.Same(own, m_recipe.m_resources);
            m_player.m_inventory = null;
            Assert.Throws<NullReferenceException>(() => m_player.HaveRequirements(m_recipe, false, 5, 1));
            Assert.Same(own, m_recipe.m_resources);
        }

        [Theory]
        [InlineData(3, 2, 4)]
        [InlineData(7, 1, 4)]
        [InlineData(7, 2, 5)]
        [InlineData(7, 0, 4)]
        public void TheStationLevelAtAndPastTheGamesMax(int quality, int minStationLevel, int level)
        {
            Play(4, 0);
            // For quality 7 and minimum 2: max(1, 2) + (4 - 1) = 5. A minimum of 0 counts as 1,
            // giving 4.
            m_recipe.m_minStationLevel = minStationLevel;

            // the game's rule max(1, min) + quality - 1, with quality held at 4 past the max
            Assert.Equal(level, m_recipe.GetRequiredStationLevel(quality));
        }
    }
}

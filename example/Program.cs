/*
 * Builds the game's item database by hand, loads the RelicGear plug-in into it and prints the
 * results. Every helper works on the one static Db. Item registers a prefab whose object name and
 * shared m_name both equal the prefab string, Drop finds it again by that name, and AddRecipe
 * creates any resource it has not seen yet. The plug-in is loaded before Db.Awake, so whatever it
 * does on waking is in place before the max qualities are printed and the helmet is upgraded.
 */
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace RelicGear.Example
{
    // Does the host's part: builds a small item database, loads the plug-in, wakes the database,
    // then upgrades a helmet at a workbench and types setquality into the console.
    internal static class Program
    {
        private static readonly ObjectDB Db = new ObjectDB();

        private static void Main()
        {
            // Order matters: the loop below treats entries 0-2 as leather and 3-5 as troll armour.
            // The last four get their stats from Weapon and Shield and are listed here only for
            // the printout.
            string[] gear =
            {
                "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs",
                "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs",
                "SwordBronze", "SwordIron", "ShieldWoodTower", "ShieldBoneTower"
            };
            for (int i = 0; i < 6; i++)
            {
                bool leather = i < 3;
                ItemDrop piece = Item(gear[i], 4);
                // At 2 armour a level, a leather piece reaches 2 + 3 * 2 = 8 at quality 4 and a
                // troll piece reaches 6 + 6 = 12.
                piece.m_itemData.m_shared.m_armor = leather ? 2 : 6;
                piece.m_itemData.m_shared.m_armorPerLevel = 2;
                piece.m_itemData.m_shared.m_maxDurability = 200;
                piece.m_itemData.m_shared.m_durabilityPerLevel = 50;
                // Each tuple is (prefab, amount, amount per level). The first time a resource name
                // appears, it is created as a quality-1 item so that it can be held and counted.
                if (leather) AddRecipe(piece, ("LeatherScraps", 6, 2), ("DeerHide", 2, 1));
                else AddRecipe(piece, ("TrollHide", 5, 2), ("BoneFragments", 3, 1));
            }
            AddRecipe(Weapon("SwordBronze", 10), ("Bronze", 8, 4), ("Wood", 2, 0));
            AddRecipe(Weapon("SwordIron", 30), ("Iron", 20, 10), ("Wood", 4, 0));
            AddRecipe(Shield("ShieldWoodTower", 10), ("Wood", 10, 5));
            AddRecipe(Shield("ShieldBoneTower", 20), ("BoneFragments", 10, 5));

            // Loaded before Db.Awake so that the plug-in's work on waking sees the complete
            // database.
            Chainloader.LoadPlugins(Assembly.Load("RelicGear"));
            Db.Awake();
            System.Console.WriteLine();
            foreach (string prefab in gear)
            {
                System.Console.WriteLine($"{prefab}: max quality {Drop(prefab).m_itemData.m_shared.m_maxQuality}");
            }

            ItemDrop helmetDrop = Drop("HelmetLeather");
            // Shares the prefab's SharedData, so a max quality raised on the prefab applies to
            // this helmet too. It starts at 4, the maximum Item gave it.
            var helmet = new ItemDrop.ItemData { m_shared = helmetDrop.m_itemData.m_shared, m_quality = 4 };
            // By GetRequiredStationLevel's rule 1 + (quality - 1), quality 5 would need level 5.
            // CraftingTests expects the level past the game's max to stay at 4, which this
            // workbench meets.
            var player = new Player { m_currentStation = new CraftingStation { m_level = 4 } };
            Player.m_localPlayer = player;
            player.m_inventory.m_inventory.Add(helmet);
            player.m_inventory.m_inventory.Add(Stack("TrollHide", 20, 1));
            player.m_inventory.m_inventory.Add(Stack("BoneFragments", 10, 2));
            Recipe recipe = Db.GetRecipe(helmetDrop.m_itemData);
            // UpdateRecipe reads the selected pair, while DoCrafting reads m_craftRecipe and
            // m_craftUpgradeItem, so both are set to the same recipe and helmet.
            var gui = new InventoryGui
            {
                m_selectedRecipe = new InventoryGui.RecipeDataPair { Recipe = recipe, ItemData = helmet },
                m_craftRecipe = recipe,
                m_craftUpgradeItem = helmet
            };
            gui.UpdateRecipe(player, 0f);
            System.Console.WriteLine();
            System.Console.WriteLine("Workbench, +4 leather helmet selected:");
            System.Console.WriteLine(gui.m_recipeDecription.text);
            System.Console.WriteLine(gui.m_itemCraftType.text);
            System.Console.WriteLine("Requirements: " + string.Join(", ", gui.m_requirementList));
            System.Console.WriteLine("Can craft: " + gui.m_craftEnabled);
            // DoCrafting checks CanUpgrade again and returns unchanged if it fails, so the next
            // line shows whether stock was actually spent.
            gui.DoCrafting(player);
            System.Console.WriteLine($"Crafted: helmet quality {helmet.m_quality}, troll hide left {player.m_inventory.CountItems("TrollHide")}, bone fragments left {player.m_inventory.CountItems("BoneFragments")}");

            // The constructor makes this Console.instance, and m_cheat lets commands registered as
            // cheats run.
            var console = new Console { m_cheat = true };
            System.Console.WriteLine();
            System.Console.WriteLine("> setquality 3");
            console.TryRunCommand("setquality 3");
        }

        /// <summary>
        /// GetItemPrefab searches by GameObject name, while recipes and inventory counts compare
        /// m_name, so both are set to the prefab string.
        /// </summary>
        private static ItemDrop Item(string prefab, int maxQuality)
        {
            ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = prefab;
            drop.m_itemData.m_shared.m_maxQuality = maxQuality;
            Db.m_items.Add(drop.gameObject);
            return drop;
        }

        private static ItemDrop Drop(string prefab)
        {
            GameObject prefabObject = Db.GetItemPrefab(prefab);
            return prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
        }

        private static ItemDrop Weapon(string prefab, float slash)
        {
            ItemDrop weapon = Item(prefab, 4);
            weapon.m_itemData.m_shared.m_damages.m_slash = slash;
            weapon.m_itemData.m_shared.m_damagesPerLevel.m_slash = 5;
            return weapon;
        }

        private static ItemDrop Shield(string prefab, float blockPower)
        {
            ItemDrop shield = Item(prefab, 3);
            shield.m_itemData.m_shared.m_blockPower = blockPower;
            shield.m_itemData.m_shared.m_blockPowerPerLevel = 5;
            return shield;
        }

        // each resource as (prefab, amount, amount per level)
        private static void AddRecipe(ItemDrop item, params (string Prefab, int Amount, int PerLevel)[] resources)
        {
            // ToArray runs the Select at once, so resource prefabs exist as soon as the recipe is
            // added. Drop's ?? reuses an existing prefab, so a repeated resource name gives one
            // item.
            Db.m_recipes.Add(new Recipe
            {
                m_item = item,
                m_resources = resources.Select(r => new Piece.Requirement
                {
                    m_resItem = Drop(r.Prefab) ?? Item(r.Prefab, 1),
                    m_amount = r.Amount,
                    m_amountPerLevel = r.PerLevel
                }).ToArray()
            });
        }

        /// <summary>
        /// Throws if the prefab is unknown; the prefabs used here were created by AddRecipe first.
        /// </summary>
        private static ItemDrop.ItemData Stack(string prefab, int count, int x)
        {
            return new ItemDrop.ItemData { m_shared = Drop(prefab).m_itemData.m_shared, m_stack = count, m_gridPos = new Vector2i(x, 0) };
        }
    }
}

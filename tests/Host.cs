using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

// The plug-in's patches last for the process and the ladders keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelicGear.Tests
{
    // Does the host's part for the tests: loads the plug-in once per run, and builds items.
    internal static class Host
    {
        // what loading the plug-in wrote
        public static readonly string LoadLog = Capture(() => Chainloader.LoadPlugins(Assembly.Load("RelicGear")));

        public static readonly Dictionary<string, string[]> Sets = new Dictionary<string, string[]>
        {
            { "Leather", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs" } },
            { "Troll", new[] { "HelmetTrollLeather", "ArmorTrollLeatherChest", "ArmorTrollLeatherLegs" } },
            { "Bear", new[] { "HelmetBerserkerHood", "ArmorBerserkerChest", "ArmorBerserkerLegs" } },
            { "Root", new[] { "HelmetRoot", "ArmorRootChest", "ArmorRootLegs" } },
            { "Vilebone", new[] { "HelmetBerserkerUndead", "ArmorBerserkerUndeadChest", "ArmorBerserkerUndeadLegs" } },
            { "AshlandsMedium", new[] { "HelmetAshlandsMediumHood", "ArmorAshlandsMediumChest", "ArmorAshlandsMediumlegs" } },
            { "EitrWeave", new[] { "HelmetMage", "ArmorMageChest", "ArmorMageLegs" } }
        };

        public static string Capture(Action action)
        {
            TextWriter console = System.Console.Out;
            var writer = new StringWriter();
            System.Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                System.Console.SetOut(console);
            }
            return writer.ToString();
        }

        // a new, loaded game: no player, console or world level left from another test
        public static ObjectDB NewGame()
        {
            _ = LoadLog;
            Player.m_localPlayer = null;
            Console.instance = null;
            Game.m_worldLevel = 0;
            return new ObjectDB();
        }

        // an item prefab whose shared name is its prefab name
        public static ItemDrop Item(ObjectDB db, string prefab, int maxQuality = 4)
        {
            ItemDrop drop = new GameObject(prefab).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = prefab;
            drop.m_itemData.m_shared.m_maxQuality = maxQuality;
            db.m_items.Add(drop.gameObject);
            return drop;
        }

        public static ItemDrop Drop(ObjectDB db, string prefab)
        {
            GameObject prefabObject = db.GetItemPrefab(prefab);
            return prefabObject != null ? prefabObject.GetComponent<ItemDrop>() : null;
        }

        // a recipe for the item, each resource as (prefab, amount, amount per level)
        public static Recipe Recipe(ObjectDB db, ItemDrop item, params (string Prefab, int Amount, int PerLevel)[] resources)
        {
            var recipe = new Recipe { m_item = item };
            recipe.m_resources = resources.Select(r => new Piece.Requirement
            {
                m_resItem = Drop(db, r.Prefab) ?? Item(db, r.Prefab, 1),
                m_amount = r.Amount,
                m_amountPerLevel = r.PerLevel
            }).ToArray();
            db.m_recipes.Add(recipe);
            return recipe;
        }

        // the three pieces of an armour set, each of the given armour at 2 per level and with the
        // recipe; the set's +4 total is 3 * (armor + 6)
        public static void ArmorSet(ObjectDB db, string set, float armor, params (string, int, int)[] recipe)
        {
            foreach (string prefab in Sets[set])
            {
                ItemDrop piece = Item(db, prefab);
                piece.m_itemData.m_shared.m_armor = armor;
                piece.m_itemData.m_shared.m_armorPerLevel = 2f;
                Recipe(db, piece, recipe);
            }
        }

        // a weapon of slash damage alone, which makes it pure
        public static ItemDrop Weapon(ObjectDB db, string prefab, float slash, float slashPerLevel, params (string, int, int)[] recipe)
        {
            ItemDrop weapon = Item(db, prefab);
            weapon.m_itemData.m_shared.m_damages.m_slash = slash;
            weapon.m_itemData.m_shared.m_damagesPerLevel.m_slash = slashPerLevel;
            Recipe(db, weapon, recipe);
            return weapon;
        }

        public static ItemDrop Shield(ObjectDB db, string prefab, float blockPower, float perLevel, params (string, int, int)[] recipe)
        {
            ItemDrop shield = Item(db, prefab, 3);
            shield.m_itemData.m_shared.m_blockPower = blockPower;
            shield.m_itemData.m_shared.m_blockPowerPerLevel = perLevel;
            Recipe(db, shield, recipe);
            return shield;
        }

        public static int MaxQuality(ObjectDB db, string prefab) => Drop(db, prefab).m_itemData.m_shared.m_maxQuality;

        // the ladder's requirements for upgrading the item to the quality, each as "name amount"
        // with the amount read through the game's GetAmount
        public static string[] Requirements(ObjectDB db, string prefab, int quality)
        {
            Assert.True(Upgrades.TryGetRequirements(new Recipe { m_item = Drop(db, prefab) }, quality, out Piece.Requirement[] requirements, out int _));
            return requirements.Select(r => r.m_resItem.name + " " + r.GetAmount(quality)).ToArray();
        }
    }
}

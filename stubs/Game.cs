// Stand-in for the game: its item database, items, recipes, the player's inventory, the crafting
// panel and the console, plain, with only what the plug-in calls and its jobs need. It is not the
// game. Methods the plug-in patches are kept from inlining, so the JIT cannot bypass a patch.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB
{
    public static ObjectDB instance;

    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    // woken once the items are in
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        // In the game, Awake also builds the lookup of items by name; this one only sets instance,
        // and GetItemPrefab scans m_items instead.
        instance = this;
    }

    // a client takes the server's items and recipes
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
    }

    public GameObject GetItemPrefab(string name)
    {
        return m_items.Find(item => item.name == name);
    }

    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        return m_recipes.Find(recipe => recipe.m_item != null && recipe.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability;
        public Vector2i m_gridPos;

        public float GetMaxDurability()
        {
            return GetMaxDurability(m_quality);
        }

        public float GetMaxDurability(int quality)
        {
            return m_shared.m_maxDurability + Math.Max(0, quality - 1) * m_shared.m_durabilityPerLevel;
        }

        // the item's stats at a quality
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, int worldLevel, int stackOverride, bool showAll)
        {
            SharedData shared = item.m_shared;
            int levels = Math.Max(0, qualityLevel - 1);
            return $"$item_quality: {qualityLevel}\n"
                + $"$item_armor: {shared.m_armor + levels * shared.m_armorPerLevel}\n"
                + $"$item_blockpower: {shared.m_blockPower + levels * shared.m_blockPowerPerLevel}\n"
                + $"$inventory_damage: {shared.m_damages.GetTotalDamage() + levels * shared.m_damagesPerLevel.GetTotalDamage()}\n"
                + $"$item_durability: {item.GetMaxDurability(qualityLevel)}";
        }

        public class SharedData
        {
            public string m_name = "";
            public int m_maxQuality = 1;
            public float m_maxDurability;
            public float m_durabilityPerLevel;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public StatusEffect m_attackStatusEffect;
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }
}

public class StatusEffect
{
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        // the amount charged to reach a quality: the craft at 1, then each level's share
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : m_amountPerLevel * (qualityLevel - 1);
        }
    }
}

public class Recipe
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetRequiredStationLevel(int quality)
    {
        return Math.Max(1, m_minStationLevel) + (quality - 1);
    }
}

public class CraftingStation
{
    public bool m_upgrader;
    public int m_level = 1;
}

public class Player
{
    public static Player m_localPlayer;

    public Inventory m_inventory = new Inventory();
    public CraftingStation m_currentStation;

    public Inventory GetInventory()
    {
        return m_inventory;
    }

    public CraftingStation GetCurrentCraftingStation()
    {
        return m_currentStation;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount)
    {
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem == null) continue;
            if (m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) < requirement.GetAmount(qualityLevel) * amount) return false;
        }
        return true;
    }
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    // called on every change
    public Action m_onChanged;

    public ItemDrop.ItemData GetItemAt(int x, int y)
    {
        return m_inventory.Find(item => item.m_gridPos.x == x && item.m_gridPos.y == y);
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (ItemDrop.ItemData item in m_inventory)
        {
            if (item.m_shared.m_name == name) count += item.m_stack;
        }
        return count;
    }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.ToArray())
        {
            if (amount <= 0) break;
            if (item.m_shared.m_name != name) continue;
            int taken = Math.Min(item.m_stack, amount);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }

    public void Changed()
    {
        m_onChanged?.Invoke();
    }
}

public class InventoryGui
{
    public struct RecipeDataPair
    {
        public Recipe Recipe;
        public ItemDrop.ItemData ItemData;
    }

    public RecipeDataPair m_selectedRecipe;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public Text m_recipeDecription = new Text();
    public Text m_itemCraftType = new Text();
    // each requirement's name and amount, as the panel lists them
    public List<string> m_requirementList = new List<string>();
    public bool m_craftEnabled;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupRequirementList(int quality, Player player, bool allowedQuality, int amount)
    {
        m_requirementList.Clear();
        foreach (Piece.Requirement requirement in m_selectedRecipe.Recipe.m_resources)
        {
            int needed = requirement.GetAmount(quality) * amount;
            if (requirement.m_resItem == null || needed <= 0) continue;
            m_requirementList.Add($"{requirement.m_resItem.m_itemData.m_shared.m_name} {needed}");
        }
    }

    // the panel for upgrading the selected item one level
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (recipe == null || item == null) return;
        int quality = item.m_quality + 1;
        m_recipeDecription.text = Localization.instance.Localize(ItemDrop.ItemData.GetTooltip(item, quality, true, Game.m_worldLevel, recipe.m_amount, false));
        m_itemCraftType.text = Localization.instance.Localize("$inventory_upgrade", Localization.instance.Localize(item.m_shared.m_name), quality.ToString());
        SetupRequirementList(quality, player, true, 1);
        m_craftEnabled = CanUpgrade(player, recipe, item);
    }

    private static bool CanUpgrade(Player player, Recipe recipe, ItemDrop.ItemData item)
    {
        int quality = item.m_quality + 1;
        CraftingStation station = player.GetCurrentCraftingStation();
        return quality <= item.m_shared.m_maxQuality
            && station != null && station.m_level >= recipe.GetRequiredStationLevel(quality)
            && player.HaveRequirements(recipe, false, quality, 1);
    }

    // upgrades the item one level, paying the recipe's requirements for that level
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        // Unlike the game, whose DoCrafting also crafts new items, this one only raises
        // m_craftUpgradeItem by one level.
        Recipe recipe = m_craftRecipe;
        ItemDrop.ItemData item = m_craftUpgradeItem;
        if (recipe == null || item == null || !CanUpgrade(player, recipe, item)) return;
        int quality = item.m_quality + 1;
        Inventory inventory = player.GetInventory();
        foreach (Piece.Requirement requirement in recipe.m_resources)
        {
            if (requirement.m_resItem != null) inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, requirement.GetAmount(quality));
        }
        item.m_quality = quality;
        item.m_durability = item.GetMaxDurability();
        inventory.Changed();
    }

    public void UpdateCraftingPanel(bool focusView = false)
    {
        UpdateRecipe(Player.m_localPlayer, 0f);
    }
}

public static class Game
{
    public static int m_worldLevel;
}

public class Localization
{
    public static Localization instance = new Localization();

    /// <summary>
    /// The game loads translations for the chosen language; this table holds only six words, and
    /// any other $ token is left as written.
    /// </summary>
    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "$inventory_upgrade", "Upgrade $1 to quality $2" },
        { "$inventory_damage", "Damage" },
        { "$item_quality", "Quality" },
        { "$item_armor", "Armor" },
        { "$item_blockpower", "Block power" },
        { "$item_durability", "Durability" }
    };

    public string Localize(string text)
    {
        foreach (KeyValuePair<string, string> word in m_words)
        {
            text = text.Replace(word.Key, word.Value);
        }
        return text;
    }

    // puts the words in for $1, $2 and so on
    public string Localize(string text, params string[] words)
    {
        text = Localize(text);
        for (int i = 0; i < words.Length; i++)
        {
            text = text.Replace("$" + (i + 1), words[i]);
        }
        return text;
    }
}

public class Console
{
    public static Console instance;
    // commands every console knows, by name
    public static readonly Dictionary<string, Command> m_commands = new Dictionary<string, Command>();

    public bool m_cheat;
    public List<string> m_lines = new List<string>();

    public class Command
    {
        public bool m_isCheat;
        public Action<string[]> m_run;
    }

    public Console()
    {
        instance = this;
    }

    public static void AddCommand(string name, bool isCheat, Action<string[]> run)
    {
        m_commands[name] = new Command { m_isCheat = isCheat, m_run = run };
    }

    public void Print(string text)
    {
        m_lines.Add(text);
        System.Console.WriteLine(text);
    }

    // runs a typed line: its first word names the command, the rest are its args
    public void TryRunCommand(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        if (!m_commands.TryGetValue(words[0], out Command command))
        {
            Print("Unknown command " + words[0]);
        }
        else if (command.m_isCheat && !m_cheat)
        {
            Print("Cheats are not allowed: " + words[0]);
        }
        else
        {
            command.m_run(words[1..]);
        }
    }
}

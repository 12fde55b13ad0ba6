/*
 * Cheat-only console command that overwrites the quality of the item at inventory grid position
 * (0,0) with a parsed positive integer, refills its durability to the maximum, then calls the
 * inventory's non-public Changed method through reflection so the inventory registers the edit.
 */
using HarmonyLib;
using Jotunn.Entities;
using System;
using System.Reflection;

namespace RelicGear
{
    // testing only: sets the item in the player's inventory at grid position (0,0)
    // (the top-left slot) to a given quality
    internal class SetQualityCommand : ConsoleCommand
    {
        public override string Name => "setquality";
        public override string Help => "setquality <n>: set the quality of the item in the top-left inventory slot (testing only)";
        public override bool IsCheat => true;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("setquality: no player");
                return;
            }
            // Missing, non-numeric, zero or negative arguments are rejected; for example
            // "setquality 0" prints the usage and leaves the item untouched.
            if (args.Length < 1 || !int.TryParse(args[0], out int quality) || quality < 1)
            {
                Console.instance.Print("usage: setquality <n>");
                return;
            }

            Inventory inventory = player.GetInventory();
            ItemDrop.ItemData item = inventory.GetItemAt(0, 0);
            if (item == null)
            {
                Console.instance.Print("setquality: top-left slot is empty");
                return;
            }

            item.m_quality = quality;
            // Read after m_quality is assigned, so a quality-dependent maximum reflects the new
            // level.
            item.m_durability = item.GetMaxDurability();
            MethodInfo changed = AccessTools.Method(typeof(Inventory), "Changed");
            if (changed != null)
            {
                changed.Invoke(inventory, null);
            }
            Console.instance.Print($"setquality: {item.m_shared.m_name} is now quality {quality}");
        }
    }
}

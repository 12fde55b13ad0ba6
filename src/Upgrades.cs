using System;
using HarmonyLib;
using UnityEngine;

namespace RelicGear;

/// <summary>
/// Armor, weapon and shield ladders behind one entry point.
/// </summary>
internal static class Upgrades
{
    // Dispatcher for the armor, weapon and shield ladders.
    public static void Setup(ObjectDB db)
    {
        // Each Setup resets its own state, then rebuilds its tables for the given ObjectDB.
        try { Ladders.Setup(db); }
        catch (Exception ex) { Jotunn.Logger.LogError("Ladders.Setup (armor) failed: " + ex); }
        // A failure in one ladder is logged and does not stop the others from building.
        try { WeaponLadders.Setup(db); }
        catch (Exception ex) { Jotunn.Logger.LogError("WeaponLadders.Setup failed: " + ex); }
        try { ShieldLadders.Setup(db); }
        catch (Exception ex) { Jotunn.Logger.LogError("ShieldLadders.Setup failed: " + ex); }
    }

    // Requirements built with a fixed amount.
    public static bool IsFixedAmount(Piece.Requirement requirement)
    {
        // True when any ladder built this requirement instance.
        return Ladders.IsFixedAmount(requirement) || WeaponLadders.IsFixedAmount(requirement) || ShieldLadders.IsFixedAmount(requirement);
    }

    // Item in any of the ladder catalogs.
    public static bool IsLadderItem(string prefab)
    {
        return Ladders.IsLadderItem(prefab) || WeaponLadders.IsLadderItem(prefab) || ShieldLadders.IsLadderItem(prefab);
    }

    // Vanilla max quality for an item.
    public static int VanillaMax(string prefab)
    {
        // Shields cap at 3; every other prefab, ladder item or not, is treated as capping at 4.
        if (ShieldLadders.IsLadderItem(prefab)) return ShieldLadders.VanillaMax;
        return 4;
    }

    // Levels gained by the next upgrade from the given quality.
    public static bool TryGetStepLevels(string prefab, int quality, out int levels)
    {
        levels = 0;
        // Armor is checked first, then weapons, then shields; the first ladder that knows the
        // prefab decides.
        if (Ladders.TryGetStep(prefab, quality, out var step))
        {
            levels = step.K;
            return true;
        }
        if (WeaponLadders.TryGetStep(prefab, quality, out var wlStep))
        {
            levels = wlStep.K;
            return true;
        }
        if (ShieldLadders.TryGetStep(prefab, quality, out var shStep))
        {
            levels = shStep.K;
            return true;
        }
        return false;
    }

    // Requirements and levels for upgrading a recipe's item to the given quality.
    public static bool TryGetRequirements(Recipe recipe, int qualityArg, out Piece.Requirement[] requirements, out int levels)
    {
        levels = 0;
        if (Ladders.TryGetRequirements(recipe, qualityArg, out requirements, out var step))
        {
            levels = step.K;
            return true;
        }
        if (WeaponLadders.TryGetRequirements(recipe, qualityArg, out requirements, out var wlStep))
        {
            levels = wlStep.K;
            return true;
        }
        if (ShieldLadders.TryGetRequirements(recipe, qualityArg, out requirements, out var shStep))
        {
            levels = shStep.K;
            return true;
        }
        // Cleared so a failed lookup never hands back what an earlier ladder's out parameter held.
        requirements = null;
        return false;
    }
}

/*
 * Small helpers: one checks whether a player is at an upgrader crafting station, the other calls a
 * method without supplied arguments.
 */
using HarmonyLib;
using System;
using System.Reflection;

namespace RelicGear
{
    internal static class Util
    {
        public static bool AtUpgraderStation(Player player)
        {
            // A null player or no current station both give false.
            CraftingStation station = player != null ? player.GetCurrentCraftingStation() : null;
            return station != null && station.m_upgrader;
        }

        // invokes a method, filling every parameter with its default value
        public static void InvokeWithDefaults(MethodInfo method, object target)
        {
            if (method == null) return;
            ParameterInfo[] parameters = method.GetParameters();
            object[] args = new object[parameters.Length];
            for (int i = 0; i < parameters.Length; i++)
            {
                ParameterInfo p = parameters[i];
                // Parameters without a declared default report DBNull, so they fall through to a
                // zeroed value-type instance or null; for example (int x, string s = "a") receives
                // {0, "a"}.
                if (p.HasDefaultValue && p.DefaultValue != DBNull.Value)
                {
                    args[i] = p.DefaultValue;
                }
                else if (p.ParameterType.IsValueType)
                {
                    args[i] = Activator.CreateInstance(p.ParameterType);
                }
                else
                {
                    args[i] = null;
                }
            }
            method.Invoke(target, args);
        }
    }
}

// Stand-in for BepInEx, the plug-in loader: the plug-in attributes and base class, and the
// loader's part of creating each plug-in and waking it. It is not BepInEx.
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid)
        {
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
    }

    public static class Chainloader
    {
        // Creates each [BepInPlugin] class of the assembly on a new GameObject and runs its Awake,
        // as the loader and the engine do.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            var plugins = new List<BaseUnityPlugin>();
            foreach (Type type in assembly.GetTypes())
            {
                if (!typeof(BaseUnityPlugin).IsAssignableFrom(type) || type.GetCustomAttribute<BepInPlugin>() == null) continue;
                var plugin = (BaseUnityPlugin)new GameObject(type.Name).AddComponent(type);
                MethodInfo awake = type.GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                awake?.Invoke(plugin, null);
                plugins.Add(plugin);
            }
            return plugins;
        }
    }
}

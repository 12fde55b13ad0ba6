/*
 * Plugin entry point that, on Awake, applies every Harmony patch in the assembly under the plugin
 * GUID and then registers the setquality console command.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;

namespace RelicGear
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
    internal class RelicGear : BaseUnityPlugin
    {
        public const string PluginGUID = "welvetra.relicgear";
        public const string PluginName = "Relic Gear";
        public const string PluginVersion = "1.0.1";

        private void Awake()
        {
            try
            {
                new Harmony(PluginGUID).PatchAll();
                Jotunn.Logger.LogInfo("Relic Gear patches applied");
                // Registered inside the same try after PatchAll, so a patching exception skips the
                // command too and only the error is logged.
                CommandManager.Instance.AddConsoleCommand(new SetQualityCommand());
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogError($"Patching failed: {e}");
            }
        }
    }
}

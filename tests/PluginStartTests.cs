/*
 * Starts a new game, then checks that the load log reports success, that every type carrying a
 * HarmonyPatch attribute has its target method patched, and that setquality is registered.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

namespace RelicGear.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public void LoadingThePluginAppliesEveryPatchAndRegistersSetQuality()
        {
            Host.NewGame();

            Assert.Contains("Relic Gear patches applied", Host.LoadLog);
            Assert.DoesNotContain("Patching failed", Host.LoadLog);
            var patched = Harmony.GetAllPatchedMethods().ToList();
            // Only type-level HarmonyPatch attributes are counted, and exactly eight are expected,
            // so adding or removing a patch class means updating this number.
            var patches = typeof(Upgrades).Assembly.GetTypes().Select(t => t.GetCustomAttribute<HarmonyPatch>()).Where(a => a != null).ToList();
            Assert.Equal(8, patches.Count);
            foreach (HarmonyPatch patch in patches)
            {
                Assert.Contains(patched, m => m.DeclaringType == patch.info.declaringType && m.Name == patch.info.methodName);
            }
            Assert.True(Console.m_commands.ContainsKey("setquality"));
        }
    }
}

/*
 * Checks what loading the plug-in leaves behind and how it behaves with no graphics device. The
 * first test reads the load message Harness captured, the config file written under the temporary
 * config path, and the Harmony patches registered under the plug-in's id. The second test fakes a
 * headless machine for one spawn and hotkey press, then puts the static state back.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BRATAVIK.Huskarl;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Huskarl.Tests
{
    public class LoadTests
    {
        [Fact]
        public void LoadBindsEverySettingAppliesEveryPatchAndSaysSo()
        {
            Harness.Start();
            Assert.Contains("Huskarl 0.2.0 loaded.", Harness.LoadLog);

            string path = Path.Combine(BepInEx.Paths.ConfigPath, HuskarlPlugin.PluginGuid + ".cfg");
            string file = File.ReadAllText(path);
            foreach (string section in new[] { "[General]", "[Games]", "[Panel]", "[Slots]", "[Marbles]", "[Window]" })
                Assert.Contains(section, file);
            // The leading newline makes each key match only at the start of a line, so X, Y, W and
            // H are not found at the end of longer keys.
            foreach (string key in new[] { "Enabled", "VerboseLog", "CarKeyOneIn", "PanelHotkey", "Sounds", "Volume", "MaxBetGold", "X", "Y", "W", "H" })
                Assert.Contains("\n" + key + " = ", file);

            // A changed value is written and read back by the next run.
            HuskarlPlugin.WindowX.Value = 333f;
            Assert.Contains("\nX = 333", File.ReadAllText(path));

            // Counts classes carrying HarmonyPatch attributes and methods whose patch owners
            // include the plug-in's id. The two counts can only match when each patch class
            // patches exactly one method.
            int patches = typeof(HuskarlPlugin).Assembly.GetTypes().Count(type => type.GetCustomAttributes<HarmonyPatch>().Any());
            int owned = Harmony.GetAllPatchedMethods().Count(method => Harmony.GetPatchInfo(method).Owners.Contains(HuskarlPlugin.PluginGuid));
            Assert.True(patches > 0);
            Assert.Equal(patches, owned);
        }

        [Fact]
        public void DedicatedServerOpensNoWindowAndSaysSoOnce()
        {
            Harness.Start();
            // The private flag behind the once-only no-graphics notice. It is cleared before the
            // test so the check runs again, and cleared in finally so later tests start the same
            // way.
            FieldInfo checkedField = typeof(HuskarlPlugin).Assembly.GetType("BRATAVIK.Huskarl.Client").GetField("_checked", BindingFlags.NonPublic | BindingFlags.Static);
            var was = SystemInfo.graphicsDeviceType;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            checkedField.SetValue(null, false);
            try
            {
                string log = Harness.Capture(() =>
                {
                    GameHost.Command("huskarl_spawn Draugr Grim");
                    GameHost.Key(KeyCode.F6);
                    GameHost.Wait(0.5f);
                });
                // Exactly one log line names the missing device, though a spawn, the hotkey and
                // half a second of frames all ran. No NPCs window was drawn, and the spawned NPC
                // has no BaseAI.
                Assert.Single(log.Split('\n'), line => line.Contains("no graphics device"));
                Assert.Null(StandIn.Find("NPCs"));
                HuskarlNpc npc = Object.FindObjectsByType<HuskarlNpc>(FindObjectsSortMode.None).Single();
                Assert.Null(npc.GetComponent<BaseAI>());
            }
            finally
            {
                SystemInfo.graphicsDeviceType = was;
                checkedField.SetValue(null, false);
            }
        }
    }
}

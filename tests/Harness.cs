using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using BRATAVIK.Huskarl;

namespace Huskarl.Tests
{
    // Loads the plug-in once per process through the BepInEx stand-in's chainloader, as the game
    // does, and starts a fresh small world for each test.
    internal static class Harness
    {
        internal static string LoadLog { get; private set; }

        internal static void Start(bool server = true)
        {
            // LoadLog doubles as the once-per-process flag. It is only set after the first load.
            if (LoadLog == null)
            {
                // A folder per process keeps test processes from sharing one config file.
                BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "huskarl-tests-" + Environment.ProcessId);
                Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
                LoadLog = Capture(() => Chainloader.LoadPlugins(typeof(HuskarlPlugin).Assembly));
            }
            GameHost.StartWorld(server);
        }

        // An NPC set down ahead and given the role (and, through the panel, the game), then used.
        internal static void OpenNpc(string role, string game = null, float settle = 0.1f)
        {
            GameHost.Command("huskarl_spawn Dverger Bjorn");
            // This click sets the placed NPC down, as a player would.
            GameHost.Click(5f, 5f);
            GameHost.Command("huskarl_role " + role);
            if (game != null)
            {
                // F6 opens the panel, where the NPC, its Role tab and the game are picked and the
                // panel is closed.
                GameHost.Key(UnityEngine.KeyCode.F6);
                foreach (string button in new[] { "Bjorn", "Role", game, "Close" }) GameHost.Click(button);
                GameHost.Wait(0.1f);
            }
            GameHost.Use();
            GameHost.Wait(settle);
        }

        // Clicks the first label drawn with exactly this text (a board's marble, chute or RACE plate).
        internal static void ClickLabel(string text)
        {
            var label = UnityEngine.StandIn.Screen.First(c => c.Kind == "Label" && c.Text == text);
            GameHost.Click(label.Rect.center.x, label.Rect.center.y);
        }

        // How much of a game's currency the local player's pack holds.
        internal static int Count(Symbol symbol) => Payout.CountOf(Player.m_localPlayer, symbol);

        // What the plug-in and the game wrote to the console while the action ran.
        internal static string Capture(Action action)
        {
            TextWriter was = Console.Out;
            var into = new StringWriter();
            Console.SetOut(into);
            try { action(); }
            finally { Console.SetOut(was); }
            return into.ToString();
        }
    }
}

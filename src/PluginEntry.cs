/*
 * Awake publishes the logger and binds every setting into static ConfigEntry fields that the rest
 * of the mod reads. It then patches the whole assembly with Harmony under the plugin's id. Update
 * and OnGUI forward each frame's work to Client, and OnDestroy removes the patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The plugin's entry point: binds the settings, applies the Harmony patches and hands the
    /// per-frame update and drawing to the client.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class HuskarlPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also the Harmony instance id, so OnDestroy removes only patches applied under it.
        /// </summary>
        public const string PluginGuid = "bratavik.valheim.huskarl";
        public const string PluginName = "Huskarl";

        /// <summary>
        /// These are constants because attribute arguments such as BepInPlugin's must be
        /// compile-time constants.
        /// </summary>
        public const string PluginVersion = "0.2.0";

        /// <summary>
        /// These are static so code without a plugin reference can log and read settings; they stay
        /// null until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> VerboseLog;
        internal static ConfigEntry<int> CarKeyOneIn;
        internal static ConfigEntry<KeyboardShortcut> PanelHotkey;
        internal static ConfigEntry<bool> SlotSounds;
        internal static ConfigEntry<float> SlotVolume;
        internal static ConfigEntry<int> MaxBetGold;
        internal static ConfigEntry<float> WindowX;
        internal static ConfigEntry<float> WindowY;
        internal static ConfigEntry<float> WindowW;
        internal static ConfigEntry<float> WindowH;

        private Harmony _harmony;

        private void Awake()
        {
            // Assigned first so anything that runs during the rest of Awake can already log.
            Log = Logger;

            Enabled = Config.Bind("General", "Enabled", true,
                "Master switch. Turning it off closes the panel and makes every NPC inert and silent. " +
                "It does NOT give them their AI back - an NPC that turned back into a live monster " +
                "because of a settings change would be worse than a broken one - so they stay " +
                "standing where they are.");
            VerboseLog = Config.Bind("General", "VerboseLog", false,
                "Log every NPC as it is created, loaded and neutralised. Worth turning on the first " +
                "time you place one on a new world, and off again afterwards.");

            // Unlike Volume and MaxBetGold, this entry has no AcceptableValueRange, so any integer
            // is accepted.
            CarKeyOneIn = Config.Bind("Games", "CarKeyOneIn", 20000,
                "How rare each of Skeid's keys is: one in this many wagers of the standard stake. The " +
                "car key and the lowrider key are rolled separately at these odds. A bigger wager is " +
                "proportionally likelier, so no size of bet is the clever one. Needs Skeid installed; " +
                "without it nothing is given. Set to 0 to turn it off.");

            // F5 is avoided: it is both the vanilla console key and Highseat's panel key.
            PanelHotkey = Config.Bind("Panel", "PanelHotkey", new KeyboardShortcut(KeyCode.F6),
                "Opens the Huskarl panel. Admins only. F5 is deliberately avoided: it is both the " +
                "vanilla console key and Highseat's panel key.");

            SlotSounds = Config.Bind("Slots", "Sounds", true,
                "Play the slot machine's ticks, clunks and win chimes. They are generated at runtime " +
                "rather than loaded from files, so turning this off saves nothing but your patience.");
            // The AcceptableValueRange keeps the value within 0..1.
            SlotVolume = Config.Bind("Slots", "Volume", 0.7f,
                new ConfigDescription("How loud the slot machine is, on top of the game's own interface " +
                    "volume.", new AcceptableValueRange<float>(0f, 1f)));

            MaxBetGold = Config.Bind("Marbles", "MaxBetGold", 200,
                new ConfigDescription("The biggest bet a player can put on a marble, in gold. Bets in " +
                    "Ochre or runes are capped at whatever is worth about the same, so backing a " +
                    "marble with one rune and with a pile of gold are the same size of bet.",
                    new AcceptableValueRange<int>(10, 5000)));

            // These have no range, so any saved position or size is kept as it stands.
            WindowX = Config.Bind("Window", "X", 120f, "Panel position, remembered between sessions.");
            WindowY = Config.Bind("Window", "Y", 90f, "Panel position, remembered between sessions.");
            WindowW = Config.Bind("Window", "W", 1180f, "Panel size, remembered between sessions.");
            WindowH = Config.Bind("Window", "H", 760f, "Panel size, remembered between sessions.");

            // Patching comes after every Bind, so patched methods that read these entries find
            // them bound.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll(typeof(HuskarlPlugin).Assembly);

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        private void Update()
        {
            Client.Tick();
        }

        private void OnGUI()
        {
            // Unity calls OnGUI once per IMGUI event, possibly several times a frame, and
            // Client.Draw runs for each.
            Client.Draw();
        }

        private void OnDestroy()
        {
            // The null check covers an Awake that failed before Harmony was created, and passing
            // this id leaves other mods' patches in place.
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}

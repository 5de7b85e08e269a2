/*
 * Client keeps every window, HUD and keypress-driven panel behind one cached graphics-device
 * check, so a headless machine skips all of it while the NPC code keeps running. Each frame, Tick
 * first closes panels and drops per-world caches if the world has just unloaded, then ticks each
 * panel. Draw paints them, and Interact opens the window that matches an NPC's role. Every panel
 * call is wrapped on its own, so one failure is logged through Safety.Failed and the others carry
 * on. Commands registers the huskarl_* console commands once, and most of them find their NPC
 * through Target and gate changes through RequireAdmin.
 */
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The client-only half of the mod. Everything that draws a window, listens for
    /// the keypress or peeks at the player lives here and nowhere else.
    ///
    /// It is its own class on purpose. A dedicated server loads this assembly and
    /// never touches a graphics API, and keeping every reference to one of these
    /// classes inside Client means a server never has to load them. <b>If a
    /// LoadException ever shows up in a headless server's log</b>, something is
    /// reaching for a UI type from outside this file.
    /// </summary>
    internal static class Client
    {
        // The first Unity call has to wait: a method body that names
        // UnityEngine.Bounds is what makes .NET try to load that type, so doing this
        // where the plugin can reach it risks a TypeLoadException before Awake ever
        // runs. By the time Tick does it, Unity is long loaded.
        private static bool _checked;
        /// <summary>
        /// Only meaningful once _checked is true; until then it holds its default false.
        /// </summary>
        private static bool _hasUi;

        /// <summary>
        /// Worked out on the first read and cached for the rest of the process, so a result from an
        /// early frame, or a failure, is never re-checked later.
        /// </summary>
        internal static bool HasUi
        {
            get
            {
                if (_checked) return _hasUi;
                // Set before the attempt, so even a throwing check and its log line happen only
                // once.
                _checked = true;
                try
                {
                    // Unity reports GraphicsDeviceType.Null when it runs without a graphics
                    // device, which is the case on a headless server.
                    _hasUi = SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Null;
                }
                catch (System.Exception e)
                {
                    // Be conservative: if we cannot tell, assume there is no screen
                    // to draw on.
                    _hasUi = false;
                    Safety.Failed("Client.HasUi", e);
                }
                // Logged only for the no-UI outcome; a machine with a screen writes nothing here.
                if (!_hasUi)
                {
                    // Say it once, because a server admin reading their own log is
                    // entitled to know why there is nowhere to open the window from.
                    HuskarlPlugin.Log?.LogInfo("Huskarl: no graphics device, so this is a dedicated server. The panel and both role windows are disabled here; the NPC engine still runs.");
                }
                return _hasUi;
            }
        }

        internal static void Tick()
        {
            // On a machine with no UI, Tick, Draw and Interact all return here, so none of the
            // panel code runs there.
            if (!HasUi) return;

            // The world-change check runs before any panel ticks, so on the frame the world
            // unloads the panels are already closed when their own Tick runs.
            try { WatchForWorldChange(); } catch (System.Exception e) { Safety.Failed("Client.WatchForWorldChange", e); }
            try { PlaceMode.Tick(); } catch (System.Exception e) { Safety.Failed("PlaceMode.Tick", e); }
            try { HuskarlPanel.Tick(); } catch (System.Exception e) { Safety.Failed("HuskarlPanel.Tick", e); }
            try { SlotsPanel.Tick(); } catch (System.Exception e) { Safety.Failed("SlotsPanel.Tick", e); }
            try { MarblesPanel.Tick(); } catch (System.Exception e) { Safety.Failed("MarblesPanel.Tick", e); }
            try { PlinkoPanel.Tick(); } catch (System.Exception e) { Safety.Failed("PlinkoPanel.Tick", e); }
            // TraderRole and GuiseGlowAttacher are ticked here but have no matching call in Draw.
            try { TraderRole.Tick(); } catch (System.Exception e) { Safety.Failed("TraderRole.Tick", e); }
            try { GuisePanel.Tick(); } catch (System.Exception e) { Safety.Failed("GuisePanel.Tick", e); }
            try { BankPanel.Tick(); } catch (System.Exception e) { Safety.Failed("BankPanel.Tick", e); }
            try { GuiseGlowAttacher.Tick(); } catch (System.Exception e) { Safety.Failed("GuiseGlowAttacher.Tick", e); }
        }

        /// <summary>
        /// Called once a frame. When the world goes away every panel is still holding
        /// a reference to a component that now belongs to nothing, so close them all.
        ///
        /// This is polled rather than hooked: Valheim has no single event that fires
        /// when a world finishes loading, and ZNetScene.instance is exactly the test
        /// the game uses itself.
        /// </summary>
        private static bool _sceneWasLoaded;

        /// <summary>
        /// Edge detection over two frames: only a loaded-to-unloaded change does anything. For
        /// example, frames with the scene present, present, then absent close everything once on
        /// the third frame; further absent frames and a later reload do nothing. On the very first
        /// frame _sceneWasLoaded is false, so a session that starts unloaded closes nothing.
        /// </summary>
        private static void WatchForWorldChange()
        {
            bool loaded = ZNetScene.instance != null;
            if (_sceneWasLoaded && !loaded)
            {
                HuskarlPanel.Close();
                SlotsPanel.Close();
                MarblesPanel.Close();
                PlinkoPanel.Close();
                GuisePanel.Close();
                BankPanel.Close();
                // The two previews are released together with the panels that show them.
                ItemPreview.Release();
                Preview.Release();
                // Everything cached for the last world is for the wrong one now, and
                // that includes anything a previous run of this code got wrong: an
                // empty Guise cache or a name list read before the game merged its own
                // prefabs in. None of it is worth keeping a whole session.
                Catalog.Invalidate();
                // Bank and Currency also drop their cached state, so the next world builds it
                // again from its own ObjectDB.
                Bank.Forget();
                Currency.Forget();
            }
            // Updated after the comparison, so the next frame compares against this one.
            _sceneWasLoaded = loaded;
        }

        internal static void Draw()
        {
            // Draw has the same gate as Tick, so a no-UI machine paints nothing.
            if (!HasUi) return;
            // IMGUI paints in call order, so each panel drawn below paints over the placement HUD
            // and over the panels drawn before it.
            try { PlaceMode.DrawHud(); } catch (System.Exception e) { Safety.Failed("PlaceMode.DrawHud", e); }
            try { HuskarlPanel.Draw(); } catch (System.Exception e) { Safety.Failed("HuskarlPanel.Draw", e); }
            try { SlotsPanel.Draw(); } catch (System.Exception e) { Safety.Failed("SlotsPanel.Draw", e); }
            try { MarblesPanel.Draw(); } catch (System.Exception e) { Safety.Failed("MarblesPanel.Draw", e); }
            try { PlinkoPanel.Draw(); } catch (System.Exception e) { Safety.Failed("PlinkoPanel.Draw", e); }
            try { GuisePanel.Draw(); } catch (System.Exception e) { Safety.Failed("GuisePanel.Draw", e); }
            try { BankPanel.Draw(); } catch (System.Exception e) { Safety.Failed("BankPanel.Draw", e); }
        }

        /// <summary>Called from the interaction patch when a player walks up to an NPC.</summary>
        internal static void Interact(HuskarlNpc npc)
        {
            // A null NPC is ignored without a log line.
            if (!HasUi || npc == null) return;
            try
            {
                // The role is matched as an exact, case-sensitive string; any role not listed,
                // such as the "none" that huskarl_spawn gives, opens nothing.
                switch (npc.Role)
                {
                    case "trader": TraderRole.Open(npc); break;
                    case "gambler":
                        // Any gambler whose Game is neither "marbles" nor "plinko", including a
                        // null Game, gets the slot machine.
                        if (npc.Game == "marbles") MarblesPanel.Open(npc);
                        else if (npc.Game == "plinko") PlinkoPanel.Open(npc);
                        else SlotsPanel.Open(npc);
                        break;
                    case "guise": GuisePanel.Open(npc); break;
                    case "banker": BankPanel.Open(npc); break;
                }
            }
            catch (System.Exception e)
            {
                Safety.Failed("Client.Interact", e);
            }
        }
    }

    /// <summary>
    /// Console commands. These run on whichever machine typed them, so
    /// huskarl_spawn and friends create the NPC on the admin's own instance of the
    /// world.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
    public static class Commands
    {
        /// <summary>
        /// Set before Register runs, so a second InitTerminal postfix does nothing, and a
        /// registration that threw is not tried again.
        /// </summary>
        private static bool _registered;

        [HarmonyLib.HarmonyPostfix]
        public static void Postfix()
        {
            if (_registered) return;
            _registered = true;
            try
            {
                Register();
            }
            catch (System.Exception e)
            {
                Safety.Failed("Terminal.InitTerminal command registration", e);
            }
        }

        private static void Register()
        {
            // Each command is built and then dropped here; nothing in this class keeps the object.
            new Terminal.ConsoleCommand(
                "huskarl_spawn",
                "huskarl_spawn <prefab> [name] - put an NPC where you are standing. The prefab is any creature, e.g. Draugr or Dverger.",
                args =>
                {
                    // The admin check comes before the player lookup, so a non-admin gets only the
                    // admin message.
                    if (!RequireAdmin(args.Context)) return;
                    Player player = LocalPlayer(args.Context);
                    if (player == null) return;

                    // args[0] is the command word itself, so a Length under 2 means no prefab was
                    // given.
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: huskarl_spawn <prefab> [name]");
                        return;
                    }

                    // With three or more tokens, every token from index 2 onward is joined with
                    // spaces; otherwise the prefab name doubles as the NPC name. For example,
                    // "huskarl_spawn Dverger Old Ulf" has Length 4, so the name is "Old Ulf";
                    // "huskarl_spawn Draugr" is named "Draugr".
                    string name = args.Length >= 3 ? string.Join(" ", args.Args, 2, args.Length - 2) : args[1];
                    // The NPC is set two metres in front of the player and turned to face back
                    // toward them.
                    Vector3 position = player.transform.position + player.transform.forward * 2f;
                    Quaternion rotation = Quaternion.LookRotation(-player.transform.forward);

                    // A fresh NPC starts with role "none", which Interact ignores until
                    // huskarl_role sets a real one.
                    var npc = Npc.Spawn(args[1], name, "none", position, rotation);
                    if (npc == null)
                    {
                        args.Context.AddString($"Huskarl: could not place '{args[1]}'. Check the prefab name.");
                        return;
                    }

                    // PlaceMode takes over from here; the confirm or cancel happens in its own
                    // Tick, not in this command.
                    PlaceMode.Begin(npc);
                    args.Context.AddString($"Huskarl: placed {npc.Describe()}. Aim it and click to set it down, or Escape to put it back.");
                },
                onlyAdmin: false,
                // Creatures only.
                optionsFetcher: CreatureNames);

            new Terminal.ConsoleCommand(
                "huskarl_fx",
                "huskarl_fx [name] - dump what every borrowed Guise effect is actually made of.",
                args =>
                {
                    // An empty pick is passed when no name is given; GuiseProbe decides what that
                    // means. This command has no admin check.
                    string pick = args.Length > 1 ? args[1] : "";
                    GuiseProbe.Dump(args, pick);
                });

            // ---------------------------------------------------------------- admin

            new Terminal.ConsoleCommand(
                "huskarl_list",
                "huskarl_list - list every NPC in the zones loaded around you, nearest first.",
                args =>
                {
                    // Listing needs a local player but not admin rights.
                    Player player = LocalPlayer(args.Context);
                    if (player == null) return;

                    var npcs = Npc.All(player.transform.position);
                    if (npcs.Count == 0)
                    {
                        args.Context.AddString("Huskarl: no NPCs loaded near you.");
                        return;
                    }
                    args.Context.AddString($"Huskarl: {npcs.Count} NPC(s) loaded.");
                    foreach (var npc in npcs)
                    {
                        // The distance is worked out here from the player's current position and
                        // printed in whole metres.
                        float d = Vector3.Distance(player.transform.position, npc.transform.position);
                        args.Context.AddString("  " + npc.Describe() + $"  {d:0}m");
                    }
                });

            new Terminal.ConsoleCommand(
                "huskarl_delete",
                "huskarl_delete - remove the NPC you are looking at, or the nearest one within five metres.",
                args =>
                {
                    if (!RequireAdmin(args.Context)) return;
                    var npc = Target(args.Context);
                    if (npc == null) return;

                    // Captured before Delete, so the message can still name the NPC whatever
                    // Delete does to it.
                    string was = npc.Describe();
                    args.Context.AddString(Npc.Delete(npc) ? $"Huskarl: removed {was}." : $"Huskarl: could not remove {was}.");
                });

            new Terminal.ConsoleCommand(
                "huskarl_name",
                "huskarl_name <name> - rename the NPC you are looking at.",
                args =>
                {
                    if (!RequireAdmin(args.Context)) return;
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: huskarl_name <name>");
                        return;
                    }
                    var npc = Target(args.Context);
                    if (npc == null) return;

                    // Everything after the command word is joined, so names may contain spaces.
                    string name = string.Join(" ", args.Args, 1, args.Length - 1);
                    args.Context.AddString(npc.Write(Keys.Name, name)
                        ? $"Huskarl: renamed to {npc.Describe()}."
                        : "Huskarl: could not rename that one. Try again in a moment.");
                });

            new Terminal.ConsoleCommand(
                "huskarl_role",
                "huskarl_role <" + string.Join("|", Keys.Roles) + "> - set what the NPC you are looking at does.",
                args =>
                {
                    if (!RequireAdmin(args.Context)) return;
                    if (args.Length < 2)
                    {
                        args.Context.AddString("Usage: huskarl_role <" + string.Join("|", Keys.Roles) + ">");
                        return;
                    }

                    // Lowercased with the invariant culture before being checked against
                    // Keys.Roles, so typed case does not matter, and the role is validated before
                    // any NPC is looked up.
                    string role = args[1].ToLowerInvariant();
                    if (System.Array.IndexOf(Keys.Roles, role) < 0)
                    {
                        args.Context.AddString($"Huskarl: '{args[1]}' is not a role. Try one of: " + string.Join(", ", Keys.Roles));
                        return;
                    }

                    var npc = Target(args.Context);
                    if (npc == null) return;

                    args.Context.AddString(npc.Write(Keys.Role, role)
                        ? $"Huskarl: {npc.Describe()}."
                        : "Huskarl: could not change that one. Try again in a moment.");
                },
                optionsFetcher: () => new System.Collections.Generic.List<string>(Keys.Roles));

            // --------------------------------------------------------------- banking

            new Terminal.ConsoleCommand(
                "huskarl_bank",
                "huskarl_bank - show what you have banked here. huskarl_bank set <currency> <amount> - set a balance outright (admin).",
                args =>
                {
                    Player player = LocalPlayer(args.Context);
                    if (player == null) return;

                    // "set" is matched ignoring case and handed to SetBalance, which does its own
                    // admin check, so only viewing a balance works for everyone.
                    if (args.Length >= 2 && string.Equals(args[1], "set", System.StringComparison.OrdinalIgnoreCase))
                    {
                        SetBalance(args, player);
                        return;
                    }

                    var held = Bank.Holdings(player);
                    // An empty result prints how many currencies exist, so an empty bank can be
                    // told apart from a broken one.
                    if (held.Count == 0)
                    {
                        // Say what there CAN be banked, because an empty bank looks
                        // identical to one that is broken.
                        var all = Bank.Currencies();
                        args.Context.AddString("Huskarl: you have nothing banked in this world. There are " + all.Count +
                                               " things a bank here can hold.");
                        return;
                    }
                    args.Context.AddString($"Huskarl: banked in this world (uid {Bank.WorldUid()}):");
                    foreach (var kv in held)
                        args.Context.AddString($"  {kv.Key.Label} ({kv.Key.Prefab}): " + BRATAVIK.Shared.BankLedger.Pretty(kv.Value));
                },
                // set needs arguments and might as well be suggested
                optionsFetcher: () => new System.Collections.Generic.List<string>(new[] { "set" }));

            new Terminal.ConsoleCommand(
                "huskarl_dump",
                "huskarl_dump [prefab] - list the components on a prefab, or on the NPC you are looking at. Use it to find out what a body is actually made of.",
                args =>
                {
                    // With an argument, the prefab comes from ZNetScene; with none, it is the NPC
                    // found by Target. There is no admin check either way.
                    UnityEngine.GameObject root = null;
                    string label;

                    if (args.Length >= 2)
                    {
                        root = ZNetScene.instance == null ? null : ZNetScene.instance.GetPrefab(args[1]);
                        label = "prefab " + args[1];
                        if (root == null)
                        {
                            args.Context.AddString($"Huskarl: there is no prefab called '{args[1]}'.");
                            return;
                        }
                    }
                    else
                    {
                        var npc = Target(args.Context);
                        if (npc == null) return;
                        root = npc.gameObject;
                        label = npc.Describe();
                    }

                    args.Context.AddString($"Huskarl: components on {label}:");
                    // Passing true includes inactive children, so disabled parts of a body are
                    // listed too.
                    foreach (var c in root.GetComponentsInChildren<UnityEngine.Component>(true))
                    {
                        if (c == null) continue;
                        // Components on the root print bare; those on a child get that child's
                        // name appended.
                        string where = c.gameObject == root ? "" : "  (" + c.gameObject.name + ")";
                        args.Context.AddString("  " + c.GetType().Name + where);
                    }
                },
                optionsFetcher: CreatureNames);

            new Terminal.ConsoleCommand(
                "huskarl_slots",
                "huskarl_slots [reload] - show the slot machine's odds, or reload them from disk and push them to every client.",
                args =>
                {
                    // Reload needs admin and must run on the server. It does not return afterward,
                    // so the freshly loaded table is printed below.
                    if (args.Length >= 2 && string.Equals(args[1], "reload", System.StringComparison.OrdinalIgnoreCase))
                    {
                        if (!RequireAdmin(args.Context)) return;
                        if (ZNet.instance == null || !ZNet.instance.IsServer())
                        {
                            args.Context.AddString("Huskarl: only the server can reload the paytable. Yours is whatever it sent you.");
                            return;
                        }
                        ConfigSync.LoadFromDisk();
                        args.Context.AddString("Huskarl: paytable reloaded. It reaches each player as they connect.");
                    }

                    // Read after any reload, so what is printed is the table now in force.
                    var table = ConfigSync.Table;
                    int stake = ConfigSync.Stake;

                    args.Context.AddString($"Huskarl: {stake} gold a pull" +
                        (ConfigSync.FromServer ? " (the server's odds)" : " (this machine's own odds)") +
                        ", file at " + ConfigSync.Path);

                    foreach (var p in table)
                    {
                        // A row with Matches of zero is the catch-all outcome.
                        string row = p.Matches == 0 ? "anything else" : p.Matches + " x " + Slots.Name(p.Symbol);
                        // Rate is taken as a chance per pull and shown as one in its rounded
                        // inverse. For example, Rate 0.02 gives "1 in 50"; a rate of zero or less
                        // prints "never" rather than dividing by zero.
                        string odds = p.Rate <= 0 ? "never" : "1 in " + UnityEngine.Mathf.RoundToInt((float)(1 / p.Rate));
                        // The fixed pad widths of 18 and 22 keep the columns lined up in the
                        // console.
                        args.Context.AddString("  " + row.PadRight(18) + Slots.Describe(p, 1).PadRight(22) + odds);
                    }

                    double back = Slots.ReturnToPlayer(table, stake);
                    double breakEven = Slots.BreakEvenRate(table, stake);
                    double total = Slots.TotalRate(table);
                    // back is a fraction, so 0.95 prints 95.0%. The Math.Max floor keeps the
                    // inverse finite: a break-even rate of zero prints "1 in 10000.0".
                    args.Context.AddString($"  pays back {back * 100:0.0}%, breaks even 1 pull in {1 / System.Math.Max(0.0001, breakEven):0.0}");

                    // Same 0.005 tolerance that ConfigSync uses when it loads the file.
                    if (System.Math.Abs(total - 1d) > 0.005)
                        args.Context.AddString($"  WARNING: the rates add up to {total:0.####} rather than 1, so they are not the odds written in the file.");
                },
                optionsFetcher: () => new System.Collections.Generic.List<string>(new[] { "reload" }));
        }

        private static void SetBalance(Terminal.ConsoleEventArgs args, Player player)
        {
            if (!RequireAdmin(args.Context)) return;
            // The usage needs the word set, a currency and an amount, so args[1] to args[3] must
            // all be present.
            if (args.Length < 4)
            {
                args.Context.AddString("Usage: huskarl_bank set <currency> <amount>");
                return;
            }

            // On a miss, the reply lists every currency label, so the next try can copy one.
            if (!Bank.Find(args[2], out var currency))
            {
                args.Context.AddString($"Huskarl: '{args[2]}' is not something this bank holds. It holds: " +
                                       string.Join(", ", Names()));
                return;
            }

            // Parsed with the invariant culture, so the machine's locale has no effect;
            // NumberStyles.Integer allows a sign and surrounding spaces but no separators or
            // decimals.
            if (!long.TryParse(args[3], System.Globalization.NumberStyles.Integer,
                               System.Globalization.CultureInfo.InvariantCulture, out long amount))
            {
                args.Context.AddString($"Huskarl: '{args[3]}' is not a number.");
                return;
            }
            // Clamped rather than refused.
            if (amount > BRATAVIK.Shared.BankLedger.Ceiling) amount = BRATAVIK.Shared.BankLedger.Ceiling;

            Bank.Set(player, currency, amount);
            // The reply reads the balance back from Bank instead of echoing the amount, so it
            // shows what was actually stored.
            args.Context.AddString($"Huskarl: your {currency.Label} balance is now " +
                                   BRATAVIK.Shared.BankLedger.Pretty(Bank.Balance(player, currency.Prefab)) + ".");
        }

        /// <summary>
        /// Labels come out in the order Bank.Currencies returns them.
        /// </summary>
        private static string[] Names()
        {
            var list = Bank.Currencies();
            var names = new string[list.Count];
            for (int i = 0; i < list.Count; i++) names[i] = list[i].Label;
            return names;
        }

        private static bool RequireAdmin(Terminal context)
        {
            // Any exception from the check counts as not admin, and so does a missing ZNet.
            try
            {
                if (ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost()) return true;
            }
            catch
            {
            }
            // The context may be null, in which case the refusal is silent but still returns
            // false.
            context?.AddString("Huskarl: you need to be an admin or the host to do that.");
            return false;
        }

        private static Player LocalPlayer(Terminal context)
        {
            Player player = Player.m_localPlayer;
            // Callers need only test for null; the message has already been printed.
            if (player == null) context?.AddString("Huskarl: no local player. Load into a world first.");
            return player;
        }

        /// <summary>
        /// The NPC the admin is looking at, or failing that the nearest one close by.
        /// Hovering is the obvious answer but it needs their eyes on it at that moment.
        /// </summary>
        private static HuskarlNpc Target(Terminal context)
        {
            Player player = LocalPlayer(context);
            if (player == null) return null;

            var hover = player.GetHoverObject();
            // GetComponentInParent means hovering over any child part of an NPC's body still finds
            // the NPC.
            var npc = hover == null ? null : hover.GetComponentInParent<HuskarlNpc>();
            // The fallback uses a five-metre radius around the player, matching the help text and
            // the failure message below.
            if (npc == null) npc = Npc.Nearest(player.transform.position, 5f);

            if (npc == null)
                context?.AddString("Huskarl: no NPC here. Look at one, or stand within five metres of it.");
            return npc;
        }

        /// <summary>
        /// Any scene prefab carrying a Character component counts. This feeds the suggestions for
        /// huskarl_spawn and huskarl_dump.
        /// </summary>
        private static System.Collections.Generic.List<string> CreatureNames()
        {
            var names = new System.Collections.Generic.List<string>();
            try
            {
                // With no scene loaded, the list comes back empty rather than null.
                if (ZNetScene.instance == null || ZNetScene.instance.m_prefabs == null) return names;
                foreach (var prefab in ZNetScene.instance.m_prefabs)
                {
                    if (prefab == null || prefab.GetComponent<Character>() == null) continue;
                    names.Add(prefab.name);
                }
                // Sorted ignoring case, so suggestions are alphabetical however the prefabs are
                // capitalised.
                names.Sort(System.StringComparer.OrdinalIgnoreCase);
            }
            catch (System.Exception e)
            {
                // On an exception, whatever was gathered before it is returned, unsorted.
                Safety.Failed("Commands.CreatureNames", e);
            }
            return names;
        }
    }
}

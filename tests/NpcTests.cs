/*
 * Runs the NPC features as a player would, through console commands, key presses, clicks at screen
 * points and text typed into GameHost, then checks NPC components, ZDO values, config values and
 * on-screen text. Spawning puts an NPC into placement mode, where it follows the player's look two
 * units ahead until a click sets it down facing the player or Escape returns it. Most tests reuse
 * that through Spawn. Roles, names and wares are set by command or through the F6 panel and read
 * back from HuskarlNpc, and the store, hover prompt and input block are checked against the role
 * and panel state.
 */
using System.Linq;
using BRATAVIK.Huskarl;
using UnityEngine;
using Xunit;

namespace Huskarl.Tests
{
    // The NPC engine, its console commands, the admin panel, the hover prompt, the trader and the
    // input block, each driven as the game drives it.
    public class NpcTests
    {
        /// <summary>
        /// Single fails if no loaded NPC, or more than one, has the name, so names within a test
        /// must be unique.
        /// </summary>
        static HuskarlNpc Find(string name) =>
            Object.FindObjectsByType<HuskarlNpc>(FindObjectsSortMode.None).Single(npc => npc.NpcName == name);

        // Spawned where the player looks, and set down there with a click.
        static HuskarlNpc Spawn(string prefab, string name)
        {
            GameHost.Command("huskarl_spawn " + prefab + " " + name);
            // The click at a fixed screen point ends placement and sets the NPC down where the
            // look has put it; the short wait passes before the lookup.
            GameHost.Click(5f, 5f);
            GameHost.Wait(0.05f);
            return Find(name);
        }

        static void Near(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 0.05f, actual.ToString());
        /// <summary>
        /// Mathf.DeltaAngle wraps around, so yaws of 359 and 1 count as 2 degrees apart; the
        /// allowed error is under 1 degree.
        /// </summary>
        static void Facing(float yaw, HuskarlNpc npc) => Assert.True(Mathf.Abs(Mathf.DeltaAngle(yaw, npc.transform.rotation.eulerAngles.y)) < 1f, npc.transform.rotation.eulerAngles.ToString());

        [Fact]
        public void SpawnedNpcFollowsTheLookAndIsSetDownFacingThePlayerOrPutBack()
        {
            Harness.Start();
            Assert.Contains("Huskarl: placed Bjorn (None, Dverger). Aim it and click to set it down, or Escape to put it back.", GameHost.Command("huskarl_spawn Dverger Bjorn"));
            HuskarlNpc bjorn = Find("Bjorn");
            // Held two units along the look: facing +z it sits at (0,0,2), and after the 90-degree
            // turn below at (2,0,0).
            Near(new Vector3(0f, 0f, 2f), bjorn.transform.position);
            Assert.Null(bjorn.GetComponent<BaseAI>());
            // Read with a default of 1, so 0 shows the value was written rather than absent.
            Assert.Equal(0, bjorn.GetComponent<ZNetView>().GetZDO().GetInt(ZDOVars.s_despawnInDay, 1));
            Assert.NotNull(StandIn.Find("Placing Bjorn"));

            GameHost.Turn(90f);
            GameHost.Wait(0.1f);
            Near(new Vector3(2f, 0f, 0f), bjorn.transform.position);
            GameHost.Click(5f, 5f);
            GameHost.Wait(2f);
            Near(new Vector3(2f, 0f, 0f), bjorn.transform.position);
            // Set down at (2,0,0), facing the player at the origin means looking along -x, a yaw
            // of 270.
            Facing(270f, bjorn);
            Assert.False(PlaceMode.Active);
            Assert.Null(StandIn.Find("Placing"));

            // Grim is spawned while the look is along +x, so he starts at (2,0,0); Escape returns
            // him there, facing 270, not to where the turn back carried him.
            GameHost.Command("huskarl_spawn Draugr Grim");
            HuskarlNpc grim = Find("Grim");
            GameHost.Turn(-90f);
            GameHost.Wait(0.1f);
            Near(new Vector3(0f, 0f, 2f), grim.transform.position);
            GameHost.Key(KeyCode.Escape);
            GameHost.Wait(2f);
            Near(new Vector3(2f, 0f, 0f), grim.transform.position);
            Facing(270f, grim);
            Assert.False(PlaceMode.Active);
        }

        [Fact]
        public void SpawnExplainsItsUsageAndAnUnknownPrefab()
        {
            Harness.Start();
            Assert.Contains("Usage: huskarl_spawn <prefab> [name]", GameHost.Command("huskarl_spawn"));
            Assert.Contains("Huskarl: could not place 'Troll'. Check the prefab name.", GameHost.Command("huskarl_spawn Troll"));
            Assert.False(PlaceMode.Active);
        }

        [Fact]
        public void NonAdminIsRefusedTheAdminCommandsAndThePanel()
        {
            Harness.Start(server: false);
            foreach (string line in new[] { "huskarl_spawn Dverger Bjorn", "huskarl_delete", "huskarl_name Bjorn", "huskarl_role trader" })
                Assert.Contains("Huskarl: you need to be an admin or the host to do that.", GameHost.Command(line));
            Assert.Contains("Huskarl: only an admin can open this.", Harness.Capture(() => GameHost.Key(KeyCode.F6)));
            Assert.False(HuskarlPanel.IsOpen);
        }

        [Fact]
        public void ListNamesEachNpcNearestFirst()
        {
            Harness.Start();
            Assert.Contains("Huskarl: no NPCs loaded near you.", GameHost.Command("huskarl_list"));
            Spawn("Dverger", "Bjorn");
            GameHost.Turn(180f);
            Spawn("Draugr", "Grim");
            // Bjorn is at (0,0,2) and Grim, set down after the 180-degree turn, at (0,0,-2); from
            // (0,0,1) they are 1 and 3 away, the order and distances the list shows.
            Player.m_localPlayer.transform.position = new Vector3(0f, 0f, 1f);

            string list = GameHost.Command("huskarl_list");
            Assert.Contains("Huskarl: 2 NPC(s) loaded.\n  Bjorn (None, Dverger)  1m\n  Grim (None, Draugr)  3m", list);
        }

        [Fact]
        public void DeleteRemovesTheLookedAtThenTheNearestNpc()
        {
            Harness.Start();
            Spawn("Dverger", "Bjorn");
            GameHost.Turn(180f);
            Spawn("Draugr", "Grim");

            // After the 180-degree turn the look is on Grim, so he goes first; after the next turn
            // neither is looked at and the one left is removed.
            Assert.Contains("Huskarl: removed Grim (None, Draugr).", GameHost.Command("huskarl_delete"));
            GameHost.Turn(90f);
            Assert.Contains("Huskarl: removed Bjorn (None, Dverger).", GameHost.Command("huskarl_delete"));
            Assert.Contains("Huskarl: no NPC here.", GameHost.Command("huskarl_delete"));
            Assert.Empty(Object.FindObjectsByType<HuskarlNpc>(FindObjectsSortMode.None));
        }

        [Fact]
        public void RenameIsStoredAndShownAsTheHoverName()
        {
            Harness.Start();
            Spawn("Dverger", "Bjorn");
            Assert.Contains("Usage: huskarl_name <name>", GameHost.Command("huskarl_name"));
            Assert.Contains("Huskarl: renamed to Old Sigurd (None, Dverger).", GameHost.Command("huskarl_name Old Sigurd"));
            Assert.Contains("Old Sigurd", GameHost.ScreenText());
        }

        [Fact]
        public void RoleIsStoredAndAWrongOneListsTheRoles()
        {
            Harness.Start();
            HuskarlNpc npc = Spawn("Dverger", "Bjorn");
            Assert.Contains("Huskarl: 'cook' is not a role. Try one of: none, trader, gambler, guise, banker", GameHost.Command("huskarl_role cook"));
            // The role is given as Trader and kept as trader.
            Assert.Contains("Huskarl: Bjorn (Trader, Dverger).", GameHost.Command("huskarl_role Trader"));
            Assert.Equal("trader", npc.Role);
        }

        [Fact]
        public void DumpListsThePrefabsOrTheTargetsComponents()
        {
            Harness.Start();
            string prefab = GameHost.Command("huskarl_dump Dverger");
            Assert.Contains("Huskarl: components on prefab Dverger:", prefab);
            Assert.Contains("  BaseAI\n", prefab);
            // Entries can carry a suffix in parentheses, as the MeshRenderer does here.
            Assert.Contains("  MeshRenderer  (Visual)", prefab);
            Assert.Contains("Huskarl: there is no prefab called 'Troll'.", GameHost.Command("huskarl_dump Troll"));

            Spawn("Dverger", "Bjorn");
            string own = GameHost.Command("huskarl_dump");
            Assert.Contains("Huskarl: components on Bjorn (None, Dverger):", own);
            Assert.Contains("  HuskarlNpc", own);
            Assert.DoesNotContain("BaseAI", own);
        }

        [Fact]
        public void PanelMakesPlacesSelectsAndDeletesNpcsAndRemembersItsWindow()
        {
            Harness.Start();
            GameHost.Key(KeyCode.F6);
            Assert.True(GameHost.Click("New NPC"));
            Assert.NotNull(StandIn.Find("C H O O S E   A   B O D Y"));
            Assert.True(GameHost.Click("Draugr"));
            Assert.True(GameHost.Click("Place Draugr"));
            Assert.Null(StandIn.Find("HUSKARL"));
            Assert.NotNull(StandIn.Find("Placing Draugr"));
            GameHost.Click(5f, 5f);
            GameHost.Wait(0.1f);
            HuskarlNpc npc = Find("Draugr");
            Near(new Vector3(0f, 0f, 2f), npc.transform.position);

            // With the new NPC selected, Place puts it back into placement mode, so the turn
            // carries it to (2,0,0).
            Assert.True(GameHost.Click("Place"));
            Assert.True(PlaceMode.Active);
            GameHost.Turn(90f);
            GameHost.Click(5f, 5f);
            GameHost.Wait(0.1f);
            Near(new Vector3(2f, 0f, 0f), npc.transform.position);

            Assert.True(GameHost.Click("NPCs"));
            Assert.True(GameHost.Click("Draugr   None"));
            Assert.True(GameHost.Click("Delete"));
            GameHost.Wait(0.1f);
            Assert.Empty(Object.FindObjectsByType<HuskarlNpc>(FindObjectsSortMode.None));

            Rect window = StandIn.Screen.First(control => control.Kind == "Window").Rect;
            Assert.True(GameHost.Click("Close"));
            Assert.False(HuskarlPanel.IsOpen);
            // Closing writes the window's rect into the four config entries, which must match what
            // was on screen.
            Assert.Equal(window, new Rect(HuskarlPlugin.WindowX.Value, HuskarlPlugin.WindowY.Value, HuskarlPlugin.WindowW.Value, HuskarlPlugin.WindowH.Value));
        }

        [Fact]
        public void PanelRenamesSetsTheJobAndEditsTheWares()
        {
            Harness.Start();
            HuskarlNpc npc = Spawn("Dverger", "Bjorn");
            GameHost.Key(KeyCode.F6);
            Assert.True(GameHost.Click("Bjorn   None"));
            Assert.True(GameHost.Click("Role"));

            StandIn.Control field = StandIn.Screen.First(control => control.Kind == "TextField");
            GameHost.Click(field.Rect.center.x, field.Rect.center.y);
            // Five backspaces remove Bjorn, the box's current text, before the new name is typed.
            GameHost.Type("\b\b\b\b\bSigurd");
            Assert.True(GameHost.Click("Rename"));
            Assert.Equal("Sigurd", npc.NpcName);

            Assert.True(GameHost.Click("Trader"));
            Assert.Equal("trader", npc.Role);
            StandIn.Control box = StandIn.Screen.First(control => control.Kind == "TextArea");
            GameHost.Click(box.Rect.center.x, box.Rect.center.y);
            GameHost.Type("Wood 20 10\nnot a ware\nFlint 5 15");
            Assert.True(GameHost.Click("Save Wares"));
            // The line that is not a ware is dropped, and the kept lines are joined with
            // semicolons.
            Assert.Equal("Wood 20 10;Flint 5 15", npc.Wares);
            Assert.NotNull(StandIn.Find("Huskarl: 2 wares: Wood, Flint."));

            Assert.True(GameHost.Click("Use Defaults"));
            GameHost.Wait(0.05f);
            Assert.NotNull(StandIn.Find("7 wares: Wood, Stone, Flint, Coal, Resin, LeatherScraps, Feathers."));
            // Use Defaults only fills the editor; the stored wares still hold the last save.
            Assert.Equal("Wood 20 10;Flint 5 15", npc.Wares);
            Assert.True(GameHost.Click("Revert"));
            // Revert reloads the stored wares into the box, with each semicolon shown as a line
            // break.
            Assert.Equal("Wood 20 10\nFlint 5 15", StandIn.Screen.First(control => control.Kind == "TextArea").Text);
        }

        [Fact]
        public void NpcsComeBackAfterLeaveAndJoin()
        {
            Harness.Start();
            GameHost.Command("huskarl_spawn Dverger Bjorn");
            GameHost.Turn(45f);
            // After a 45-degree turn the NPC is set down two units out at about (1.41,0,1.41),
            // facing back along 225 degrees.
            GameHost.Click(5f, 5f);
            GameHost.Command("huskarl_role trader");
            Look look = Look.Default();
            look.Helmet = "HelmetBronze";
            // The helmet is written straight into the NPC's ZDO, so what returns after rejoining
            // comes from stored data.
            Appearance.Write(Find("Bjorn").GetComponent<ZNetView>().GetZDO(), look);

            GameHost.Leave();
            GameHost.Join();
            // The wait gives the rejoined world time to load the NPC before it is looked up.
            GameHost.Wait(1.5f);
            HuskarlNpc npc = Find("Bjorn");
            Assert.Equal("trader", npc.Role);
            // The helmet shown is matched by the stable hash of its prefab name.
            Assert.Equal("HelmetBronze".GetStableHashCode(), npc.GetComponent<VisEquipment>().m_currentHelmetItemHash);
            Assert.True(npc.Neutralised);
            Assert.Null(npc.GetComponent<BaseAI>());
            Near(new Vector3(1.41f, 0f, 1.41f), npc.transform.position);
            Facing(225f, npc);
        }

        [Fact]
        public void HoverShowsTheUsePromptAndUseOpensTheRolesWindowUnlessItDoesNothing()
        {
            Harness.Start();
            Spawn("Dverger", "Bjorn");
            Assert.Contains("Bjorn", GameHost.ScreenText());
            // With no role there is no key prompt, whose markup ends in this text, and using the
            // NPC opens nothing.
            Assert.DoesNotContain("</b></color>]", GameHost.ScreenText());
            GameHost.Use();
            Assert.False(StoreGui.IsVisible());

            GameHost.Command("huskarl_role trader");
            Assert.Contains("Bjorn\n[<color=yellow><b>E</b></color>] Trade", GameHost.ScreenText());
            GameHost.Use();
            Assert.True(StoreGui.IsVisible());
            GameHost.Key(KeyCode.Escape);

            // Turning the plug-in off hides the prompt and stops the store opening; finally turns
            // it back on even if an assert throws.
            HuskarlPlugin.Enabled.Value = false;
            try
            {
                GameHost.Wait(0.1f);
                Assert.DoesNotContain("Trade", GameHost.ScreenText());
                GameHost.Use();
                Assert.False(StoreGui.IsVisible());
            }
            finally
            {
                HuskarlPlugin.Enabled.Value = true;
            }
        }

        [Fact]
        public void TraderStoreListsTheWaresAndClosesWhenTheTraderStops()
        {
            Harness.Start();
            HuskarlNpc npc = Spawn("Dverger", "Bjorn");
            GameHost.Command("huskarl_role trader");
            // Wares are written straight to the NPC, with a Troll line that, like the unknown
            // prefab in the spawn and dump tests, must not reach the store.
            npc.Write(Keys.Wares, "Wood 20 10;Troll 1 5;Flint 10 15");

            GameHost.Use();
            string store = GameHost.ScreenText();
            // Each store line reads the ware name, x and the count, then the price in Coins.
            Assert.Contains("Wood x20  10 Coins", store);
            Assert.Contains("Flint x10  15 Coins", store);
            Assert.DoesNotContain("Troll", store);

            GameHost.Command("huskarl_role none");
            Assert.False(StoreGui.IsVisible());
        }

        [Fact]
        public void WaresKeepOnlyANameAndTwoNumbersALine()
        {
            Assert.Equal("", TraderRole.FromEditable(null));
            Assert.Equal("Wood 20 10;Stone 5 2;Feathers 10 18",
                TraderRole.FromEditable("Wood 20 10\r\n\n  Stone   5  2 \nnot a ware\nFlint x 3\nCoal 1 2 3\nResin -1 5\nFeathers 10 18"));
            Assert.Equal("Wood 20 10\nStone 5 2", TraderRole.ToEditable("Wood 20 10;Stone 5 2"));
            Assert.Equal("2 wares: Wood, Stone.", TraderRole.Describe("Wood 20 10;Stone 5 2"));
            // A count spelled in words leaves no valid line, so Describe reports an empty store.
            Assert.Equal("no wares, so the store will be empty.", TraderRole.Describe(TraderRole.FromEditable("Wood twenty 10")));
        }

        [Fact]
        public void GameInputIsBlockedWhileThePanelIsUpAndReleasedAfterItCloses()
        {
            Harness.Start();
            Spawn("Dverger", "Bjorn");
            GameHost.Command("huskarl_role trader");
            var controller = Player.m_localPlayer.GetComponent<PlayerController>();

            GameHost.Key(KeyCode.F6);
            // With the panel up, the player controller refuses input, the cursor is free and Use
            // opens no store.
            Assert.False(controller.TakeInput(true));
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            GameHost.Use();
            Assert.False(StoreGui.IsVisible());

            Assert.True(GameHost.Click("Close"));
            GameHost.Use();
            // Right after Close, Use still opens nothing; only after the wait are input and the
            // locked cursor back.
            Assert.False(StoreGui.IsVisible());
            GameHost.Wait(0.1f);
            Assert.True(controller.TakeInput(true));
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            GameHost.Use();
            Assert.True(StoreGui.IsVisible());
        }
    }
}

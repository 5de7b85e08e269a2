/*
 * Drives the guise table the way a player would: Harness.OpenNpc opens it, one click picks a piece
 * of gear, and later clicks pick a look row and an effect, with waits so the panel can redraw.
 * Each choice is then checked in the item's custom data under Guise's keys, in the player's
 * VisEquipment hashes and drawn instances, in the player's ZDO, and on the Preview mannequin.
 * Other tests call Guise and GuiseKind directly, run huskarl_fx with its log captured, or make a
 * blade mesh unreadable.
 */
using System.Linq;
using BRATAVIK.Huskarl;
using UnityEngine;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace Huskarl.Tests
{
    // The guise table through the plug-in (a look and an effect on a piece of gear, seen on the player,
    // its tooltip and the mannequin), the huskarl_fx dump, and the rules of what a piece may look like.
    public class GuiseTests
    {
        /// <summary>
        /// Key under which the right hand's effect is written to the player's ZDO; the tests read
        /// it back with GetString.
        /// </summary>
        static readonly int RightFx = "bratavik.hk.gfx.r".GetStableHashCode();

        /// <summary>
        /// World sets each item's drop prefab to its own prefab object, so the prefab name picks
        /// the piece. First throws when the pack holds none.
        /// </summary>
        static ItemDrop.ItemData Gear(string prefab) =>
            Player.m_localPlayer.GetInventory().GetAllItems().First(item => item.m_dropPrefab.name == prefab);

        static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// A hand counts as glowing when its drawn item has a child named HuskarlGuiseEffect. A
        /// null instance, as when nothing is drawn, counts as not glowing.
        /// </summary>
        static bool Glows(GameObject hand) => hand != null && hand.transform.Find("HuskarlGuiseEffect") != null;

        // A look's row: the last control with that text, as the gear list is drawn before the looks.
        static void ClickLast(string text)
        {
            var row = StandIn.Screen.Last(c => c.Text == text);
            GameHost.Click(row.Rect.center.x, row.Rect.center.y);
        }


        [Fact]
        public void FxDumpCountsTheDonorsOnTheConsoleAndLogsTheirSystemsAndTheNamesThatMatchedNothing()
        {
            Harness.Start();
            string console = null;
            // The command's reply holds the summary lines, while Capture collects the console
            // output where the per-donor detail goes. World defines two donors, the Dyrnwyn sword
            // and the torch.
            string log = Harness.Capture(() => console = GameHost.Command("huskarl_fx"));
            Assert.Contains("Huskarl: dumping 2 donors to the log.", console);
            Assert.Contains("Huskarl: 32 curated name(s) matched nothing. See the log.", console);
            Assert.Contains("Flamebrand  [SwordDyrnwyn]\n", log);
            Assert.Contains("    flames: ", log);
            Assert.Contains("Torchfire  [Torch]\n", log);
            Assert.Contains("    fire: ", log);
            Assert.Contains("    \"Blood Drinker\"\n", log);

            // With an argument only matching donors are dumped: "torch" keeps Torchfire and leaves
            // out Flamebrand.
            log = Harness.Capture(() => GameHost.Command("huskarl_fx torch"));
            Assert.Contains("Torchfire  [Torch]\n", log);
            Assert.DoesNotContain("Flamebrand", log);
        }

        [Fact]
        public void GuiseTableGivesGearALookAndAnEffectWornByThePlayerAndTheMannequinUntilReset()
        {
            Harness.Start();
            Harness.OpenNpc("guise", settle: 0.6f);
            Player player = Player.m_localPlayer;
            VisEquipment vis = player.GetVisEquipment();
            ItemDrop.ItemData sword = Gear("SwordIron"), helmet = Gear("HelmetLeather");

            // The gear list is clicked first; the wait lets that piece's look list be drawn before
            // a look is chosen from it.
            Assert.True(GameHost.Click("Iron sword"));
            GameHost.Wait(0.6f);
            ClickLast("Bronze sword");
            Assert.True(GameHost.Click("Ember"));
            GameHost.Wait(1f);
            // The built-in effect is stored by its lower-case id and the look by its prefab name.
            // The drawn right item, tooltip, ZDO and mannequin all follow after the wait.
            Assert.Equal("SwordBronze", sword.m_customData[Guise.LookKey]);
            Assert.Equal("ember", sword.m_customData[Guise.EffectKey]);
            Assert.Equal("SwordBronze".GetStableHashCode(), vis.m_currentRightItemHash);
            Assert.EndsWith("Guised</color></size></align>", sword.GetTooltip(1));
            Assert.True(Glows(vis.m_rightItemInstance));
            Assert.Equal("ember", player.GetComponent<ZNetView>().GetZDO().GetString(RightFx, ""));
            Assert.Equal("SwordBronze".GetStableHashCode(), Preview.Subject.m_currentRightItemHash);
            Assert.True(Glows(Preview.Subject.m_rightItemInstance));

            // A borrowed effect sits below the built-ins: page the list down and pick it.
            StandIn.Control bar = StandIn.Screen.First(c => c.Kind == "Scrollbar");
            GameHost.Click(bar.Rect.center.x, bar.Rect.yMax - 2f);
            Assert.True(GameHost.Click("Flamebrand"));
            GameHost.Wait(0.6f);
            // A borrowed effect is stored by its donor's prefab name, not by its display name.
            Assert.Equal("SwordDyrnwyn", sword.m_customData[Guise.EffectKey]);
            Assert.Equal("SwordDyrnwyn", player.GetComponent<ZNetView>().GetZDO().GetString(RightFx, ""));
            Assert.True(Glows(vis.m_rightItemInstance));

            Assert.True(GameHost.Click("Leather helmet"));
            GameHost.Wait(0.6f);
            ClickLast("Bronze helmet");
            GameHost.Wait(0.1f);
            Assert.Equal("HelmetBronze".GetStableHashCode(), vis.m_currentHelmetItemHash);
            Assert.Equal("HelmetBronze".GetStableHashCode(), Preview.Subject.m_currentHelmetItemHash);
            // Reset clears only the piece chosen last, the helmet, which shows its own look again;
            // the sword keeps its guise.
            Assert.True(GameHost.Click("Reset"));
            GameHost.Wait(0.1f);
            Assert.False(Guise.IsGuised(helmet.m_customData));
            Assert.Equal("HelmetLeather".GetStableHashCode(), vis.m_currentHelmetItemHash);
            Assert.True(Guise.IsGuised(sword.m_customData));

            // Reset All clears every piece. The sword shows iron again, loses its glow, and its
            // tooltip drops the Guised line.
            Assert.True(GameHost.Click("Reset All"));
            GameHost.Wait(1f);
            Assert.False(Guise.IsGuised(sword.m_customData));
            Assert.Equal("SwordIron".GetStableHashCode(), vis.m_currentRightItemHash);
            Assert.False(Glows(vis.m_rightItemInstance));
            Assert.DoesNotContain("Guised", sword.GetTooltip(1));

            Assert.True(GameHost.Click("Leave"));
            Assert.Null(Preview.Subject);
        }

        [Fact]
        public void ABladeWhoseMeshCannotBeReadEmitsFromABoxOverItsMiddle()
        {
            Harness.Start();
            // Marks the iron sword's blade mesh unreadable, so the plug-in cannot read its
            // vertices and must place its emitters another way.
            ObjectDB.instance.GetItemPrefab("SwordIron").transform.Find("attach").Find("model").GetComponent<MeshFilter>().sharedMesh.isReadable = false;
            Harness.OpenNpc("guise", settle: 0.6f);
            Assert.True(GameHost.Click("Iron sword"));
            GameHost.Wait(0.6f);

            // The built-in effect, then a borrowed one: each box sits over the middle of the blade.
            void Emits(string effect)
            {
                Transform model = Player.m_localPlayer.GetVisEquipment().m_rightItemInstance.transform.Find("model");
                // World builds the blade box from y 0 up to its length, so for the iron sword's
                // 1-unit blade this point lies half a unit up the model. Only box-shaped emitters
                // are checked, each within a thousandth of a unit of it.
                Vector3 middle = model.TransformPoint(model.GetComponent<MeshFilter>().sharedMesh.bounds.center);
                var boxes = model.GetComponentsInChildren<ParticleSystem>().Where(system => system.shape.shapeType == ParticleSystemShapeType.Box).ToList();
                Assert.NotEmpty(boxes);
                Assert.All(boxes, system => Assert.True(Vector3.Distance(middle, system.transform.position) < 0.001f, effect));
            }
            StandIn.Control bar = StandIn.Screen.First(c => c.Kind == "Scrollbar");
            // A click near the top of the scrollbar pages back up to the built-in effects. The
            // later click near the bottom pages down to Flamebrand.
            GameHost.Click(bar.Rect.center.x, bar.Rect.y + 2f);
            Assert.True(GameHost.Click("Ember"));
            GameHost.Wait(1f);
            Emits("ember");
            GameHost.Click(bar.Rect.center.x, bar.Rect.yMax - 2f);
            Assert.True(GameHost.Click("Flamebrand"));
            GameHost.Wait(0.6f);
            Emits("Flamebrand");
        }

        [Fact]
        public void ALookOfAnotherKindIsRefusedAndTheGearKeepsItsOwn()
        {
            Harness.Start();
            // A sword may take the Dyrnwyn's look but not the torch's, whose type, skill and
            // animation all differ. A helmet may not take a chest piece.
            Assert.True(Guise.CanWear(GuiseKind.Of(Shared("SwordIron")), GuiseKind.Of(Shared("SwordDyrnwyn"))));
            Assert.False(Guise.CanWear(GuiseKind.Of(Shared("SwordIron")), GuiseKind.Of(Shared("Torch"))));
            Assert.False(Guise.CanWear(GuiseKind.Of(Shared("HelmetLeather")), GuiseKind.Of(Shared("ArmorBronzeChest"))));

            // GuiseKind.Of reads the skill and the attach as well as the type and the animation.
            var sword = Shared("SwordIron");
            // club and slung copy the sword's type and animation and change one field each, so
            // each refusal comes from that field alone.
            var club = new ItemDrop.ItemData.SharedData { m_itemType = sword.m_itemType, m_animationState = sword.m_animationState, m_skillType = Skills.SkillType.Clubs };
            var slung = new ItemDrop.ItemData.SharedData { m_itemType = sword.m_itemType, m_animationState = sword.m_animationState, m_attachOverride = ItemType.Tool };
            Assert.False(Guise.CanWear(GuiseKind.Of(sword), GuiseKind.Of(club)));
            Assert.False(Guise.CanWear(GuiseKind.Of(sword), GuiseKind.Of(slung)));

            // SetLook stores the refused look without the panel. After SetupEquipment redraws, the
            // right hand still holds the iron sword, so the kind rule also holds when drawing.
            Guise.SetLook(Gear("SwordIron").m_customData, "Torch");
            Player.m_localPlayer.SetupEquipment();
            Assert.Equal("SwordIron".GetStableHashCode(), Player.m_localPlayer.GetVisEquipment().m_currentRightItemHash);
        }

        [Fact]
        public void OnlyWornPiecesCanBeHiddenAndAHiddenOneLeavesItsSlotEmpty()
        {
            Harness.Start();
            Harness.OpenNpc("guise", settle: 0.6f);
            Assert.True(GameHost.Click("Iron sword"));
            GameHost.Wait(0.6f);
            // While the sword is chosen no Hidden row is drawn; it is offered once the helmet is
            // chosen.
            Assert.Null(StandIn.Find("Hidden"));

            Assert.True(GameHost.Click("Leather helmet"));
            GameHost.Wait(0.6f);
            ClickLast("Hidden");
            GameHost.Wait(0.1f);
            ItemDrop.ItemData helmet = Gear("HelmetLeather");
            Assert.True(Guise.IsHidden(helmet.m_customData));
            // A hidden piece leaves a hash of 0, an empty slot, on both the player and the
            // mannequin.
            Assert.Equal(0, Player.m_localPlayer.GetVisEquipment().m_currentHelmetItemHash);
            Assert.Equal(0, Preview.Subject.m_currentHelmetItemHash);
            Assert.EndsWith("Hidden</color></size></align>", helmet.GetTooltip(1));
        }
    }
}

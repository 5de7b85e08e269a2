/*
 * Checks the bank and the currency rules by playing in a freshly built world, with Harness.Start
 * at the head of each test. Actions go through console commands, clicks on the banker's window, or
 * direct calls to Payout and Keys. Results are read back through Payout.Gold, Bank.Balance,
 * console replies and the screen text. The window steps rely on the amount chosen with one button
 * staying selected for each Deposit or Withdraw pressed after it.
 */
using System.Linq;
using BRATAVIK.Huskarl;
using UnityEngine;
using Xunit;

namespace Huskarl.Tests
{
    // The bank (jobs 7 and 19) and the shared rules it rests on: Payout and Keys.
    public class BankTests
    {
        [Fact]
        public void BankCommandShowsAndSetsBalances()
        {
            Harness.Start();
            // A new world starts with nothing banked; after set, the listing shows the balance
            // next to the prefab name in brackets.
            Assert.Contains("nothing banked", GameHost.Command("huskarl_bank"));
            Assert.Contains("balance is now 500", GameHost.Command("huskarl_bank set Coins 500"));
            Assert.Contains("(Coins): 500", GameHost.Command("huskarl_bank"));
        }

        [Fact]
        public void BankSetSaysWhatItCannotRead()
        {
            Harness.Start();
            // Each call breaks one thing. A missing amount gives the usage line, an unknown prefab
            // names the item, and a non-number names the text that could not be read.
            Assert.Contains("Usage: huskarl_bank set", GameHost.Command("huskarl_bank set Coins"));
            Assert.Contains("'Pebbles' is not something this bank holds", GameHost.Command("huskarl_bank set Pebbles 5"));
            Assert.Contains("'lots' is not a number", GameHost.Command("huskarl_bank set Coins lots"));
        }

        [Fact]
        public void BankerWindowMovesCoinsByClicks()
        {
            Harness.Start();
            Player player = Player.m_localPlayer;
            int coins = Payout.Gold(player);
            Harness.OpenNpc("banker");

            // With 10 chosen, Deposit moves exactly 10 coins. A pack of 90 drops to 80, and the
            // Coins balance reads 10.
            Press("10");
            Press("Deposit");
            Assert.Equal(coins - 10, Payout.Gold(player));
            Assert.Equal(10, Bank.Balance(player, "Coins"));

            // The first Deposit All banks every coin left in the pack; the second finds none and
            // says so on screen.
            Press("Deposit All");
            Press("Deposit All");
            Assert.Contains("There was nothing to bank.", GameHost.ScreenText());

            // The chosen amount is still 10, so Withdraw hands 10 back to a pack that Deposit All
            // left empty.
            Press("Withdraw");
            Assert.Equal(10, Payout.Gold(player));
            Press("Leave");
            Assert.False(BankPanel.IsOpen);
        }

        [Fact]
        public void TakeOfTakesAllOrNothingAndNeverALockedRunemark()
        {
            Harness.Start();
            Player player = Player.m_localPlayer;
            int coins = Payout.Gold(player);
            // Asking for one coin more than is held fails and leaves the pack as it was, so TakeOf
            // never takes part of an amount. Asking for exactly the held amount empties the pack.
            Assert.False(Payout.TakeOf(player, Symbol.Coin, coins + 1));
            Assert.Equal(coins, Payout.Gold(player));
            Assert.True(Payout.TakeOf(player, Symbol.Coin, coins));
            Assert.Equal(0, Payout.Gold(player));

            Payout.GiveOf(player, Symbol.Ochre, 2);
            // Setting the lock key to "1" on the runemark stack in the pack makes CountOf see none
            // of it and TakeOf refuse even one.
            player.GetInventory().GetAllItems().First(i => i.m_shared.m_name == Name("RM_Ochre")).m_customData["bratavik.rm.lock"] = "1";
            Assert.Equal(0, Payout.CountOf(player, Symbol.Ochre));
            Assert.False(Payout.TakeOf(player, Symbol.Ochre, 1));
        }

        [Fact]
        public void GiveDropsWhatThePackCannotHoldAtThePlayer()
        {
            Harness.Start();
            Player player = Player.m_localPlayer;
            GameObject wood = ObjectDB.instance.GetItemPrefab("Wood");
            int before = Held(player, "Wood");
            // Wood stacks to 50 in this world, so 5000 needs 100 stacks; whatever the pack cannot
            // take must land as drops within 2 units of the player.
            Payout.Give(player, wood, 5000);

            // The wood prefab is left out so only spawned drops are summed. Held plus dropped must
            // equal what was held before plus 5000.
            int dropped = Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Where(d => d.gameObject != wood && Vector3.Distance(d.transform.position, player.transform.position) < 2f)
                .Sum(d => d.m_itemData.m_stack);
            Assert.True(dropped > 0);
            Assert.Equal(before + 5000, Held(player, "Wood") + dropped);
        }

        [Fact]
        public void OnlyARoleThatDoesSomethingHasAVerb()
        {
            Assert.Null(Keys.RoleVerb("none"));
            Assert.Null(Keys.RoleVerb("wizard"));
            Assert.Equal("Bank", Keys.RoleVerb("banker"));
        }

        /// <summary>
        /// Fails with the button's text as the message when no control with that text was hit, then
        /// waits a tenth of a second so the window can react before the next step.
        /// </summary>
        private static void Press(string text)
        {
            Assert.True(GameHost.Click(text), text);
            GameHost.Wait(0.1f);
        }

        private static int Held(Player player, string prefab)
        {
            // Sums every stack in the pack whose shared name matches the prefab's, so several
            // partial stacks count together.
            return player.GetInventory().GetAllItems().Where(i => i.m_shared.m_name == Name(prefab)).Sum(i => i.m_stack);
        }

        private static string Name(string prefab)
        {
            // Items in the pack are matched by this "$" token name from ObjectDB, not by the
            // English word.
            return ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
        }
    }
}

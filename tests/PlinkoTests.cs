using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BRATAVIK.Huskarl;
using UnityEngine;
using Xunit;

namespace Huskarl.Tests
{
    // The Plinko bench through the plug-in, and the round's rules that what is seen is what is paid.
    public class PlinkoTests
    {
        [Fact]
        public void BuyDropAndThePackIsPaidTheHaulListed()
        {
            Harness.Start();
            Harness.OpenNpc("gambler", "Plinko");
            Assert.NotNull(StandIn.Find("P L I N K O"));

            // Index 0 is gold, so only it carries the price below.
            int[] before = Enumerable.Range(0, 7).Select(s => Harness.Count((Symbol)s)).ToArray();
            Assert.True(GameHost.Click("Buy 5 Balls   20 Gold"));
            GameHost.Wait(0.1f);
            Assert.Equal(before[0] - 20, Harness.Count(Symbol.Coin));
            Assert.NotNull(StandIn.Find("5 of 5"));

            // Aimed at the third chute, three dropped there; a double click aims the seventh and drops.
            Harness.ClickLabel("3");
            for (int i = 0; i < 3; i++) GameHost.Click("DROP");
            Harness.ClickLabel("7");
            Harness.ClickLabel("7");
            GameHost.Wait(0.1f);
            // Five bought, three dropped at the third chute and one by the double click: one is
            // left.
            Assert.NotNull(StandIn.Find("1 of 5"));
            GameHost.Click("DROP");
            // Long enough for every ball to land before the haul is read.
            GameHost.Wait(20f);

            // Every row of the haul is in the pack, and nothing else came.
            var rows = StandIn.Screen.Select(c => Regex.Match(c.Text ?? "", @"^(\d+) (\w+), (Common|Fine|Rare|Fabled)$")).Where(m => m.Success).ToList();
            Assert.NotEmpty(rows);
            for (int s = 0; s < 7; s++)
            {
                // Index 0 is gold, listed as "gold", not by its symbol name.
                string name = s == 0 ? "gold" : Slots.Name((Symbol)s);
                int won = rows.Where(m => m.Groups[2].Value == name).Sum(m => int.Parse(m.Groups[1].Value));
                // Each count is its count before, less the price for gold only, plus the sum of
                // its listed rows. With 100 gold before and rows of 4 and 3 gold, 87 is expected.
                Assert.Equal(before[s] - (s == 0 ? 20 : 0) + won, Harness.Count((Symbol)s));
            }
            Assert.NotNull(StandIn.Find("0 of 5"));

            // The coins go in the frame between the click and the buy: the bench says so and takes nothing.
            StandIn.Click(StandIn.Find("Buy 5 Balls").Rect.center);
            // One frame on, the click is in but the buy is not yet made, so the coins taken next
            // go between the two.
            StandIn.Step();
            // Leaves exactly ten gold, short of the twenty the bench asked for.
            Payout.TakeOf(Player.m_localPlayer, Symbol.Coin, Harness.Count(Symbol.Coin) - 10);
            GameHost.Wait(0.1f);
            Assert.NotNull(StandIn.Find("Could not take the stake. Nothing was spent."));
            // Still ten: the failed buy spent nothing.
            Assert.Equal(10, Harness.Count(Symbol.Coin));
            Assert.NotNull(StandIn.Find("0 of 5"));
            // Short of the price, the buy is not offered.
            Assert.DoesNotContain(StandIn.Screen, c => c.Kind == "Button" && c.Text.StartsWith("Buy"));
        }

        [Fact]
        public void EveryBallPaidForAndEveryRainItStartsIsPlayedOutWatchedOrLeft()
        {
            Harness.Start();
            Harness.OpenNpc("gambler", "Plinko");
            int price = ConfigSync.Stake, gold = Harness.Count(Symbol.Coin);

            // Every bucket of the stake's round held on one gold, or on the rain over one gold.
            void Buy(bool rain)
            {
                GameHost.Click("Buy 5 Balls");
                GameHost.Wait(0.1f);
                // Reads private fields by name, so renaming _round or _frozen breaks this test.
                object round = typeof(PlinkoPanel).GetField("_round", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                var held = (Dictionary<int, Face>)typeof(PlinkoRound).GetField("_frozen", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(round);
                // Every bucket holds a one-gold face, so each ball pays the same wherever it
                // lands.
                for (int bucket = 0; bucket < PlinkoSim.Buckets; bucket++) held[bucket] = new Face { Symbol = Symbol.Coin, Gold = 1, Cascade = rain };
            }

            // Two dropped and the bench left: the three still in hand fall as well.
            Buy(rain: false);
            GameHost.Click("DROP");
            GameHost.Click("DROP");
            GameHost.Key(KeyCode.Escape);
            // Five balls at one gold each: two dropped and the three falling on leaving.
            Assert.Equal(gold - price + 5, Harness.Count(Symbol.Coin));

            // Balls that find the rain as the bench closes bring its waves, a gold a rain ball.
            GameHost.Use();
            GameHost.Wait(0.1f);
            Buy(rain: true);
            GameHost.Click("DROP");
            GameHost.Key(KeyCode.Escape);
            // A lower bound: the five balls' gold plus the waves, Columns gold a rain ball.
            Assert.True(Harness.Count(Symbol.Coin) >= gold - 2 * price + 5 + 5 * PlinkoSim.Columns);

            // Watched, a second ball on the rain while the first one's waves still fall adds its own.
            GameHost.Use();
            GameHost.Wait(0.1f);
            // Read afresh so this round's sum is exact.
            gold = Harness.Count(Symbol.Coin);
            Buy(rain: true);
            GameHost.Click("DROP");
            // Short enough that the second ball drops while the first one's waves still fall.
            GameHost.Wait(0.3f);
            GameHost.Click("DROP");
            GameHost.Wait(30f);
            // Exact: each of the two dropped balls brings 5 × Columns. The three in hand add
            // nothing while the bench stays open.
            Assert.Equal(gold - price + 2 * 5 * PlinkoSim.Columns, Harness.Count(Symbol.Coin));
        }

        [Fact]
        public void APreviewFallIsRecordedUntilTheBallIsAtRestInItsPad()
        {
            // Not cut off where it enters a pad: the ball is played back down to the floor.
            Fall fall = PlinkoSim.Drop(4, 7);
            Assert.True(fall.Path[fall.Frames - 1].Y > 134f);
        }

        [Fact]
        public void ShowingIsFixedBySeedBucketAndTurnAndTurnsOver()
        {
            var round = new PlinkoRound(12345);
            var again = new PlinkoRound(12345);
            for (int bucket = 0; bucket < PlinkoSim.Buckets; bucket++)
            {
                Assert.Equal(round.Showing(bucket, 7), round.Showing(bucket, 7));
                Assert.Equal(round.Showing(bucket, 7), again.Showing(bucket, 7));
                // Within the next twenty turns at least one face differs, so a bucket's face does
                // change with the turn.
                Assert.Contains(Enumerable.Range(8, 20), turn => !round.Showing(bucket, turn).Equals(round.Showing(bucket, 7)));
            }
        }

        [Fact]
        public void LandPaysWhatIsShownAndOnlyACountedBallHoldsTheBucket()
        {
            var round = new PlinkoRound(99);
            Face shown = round.Showing(2, 40);
            // Paid what is shown, but an uncounted ball leaves the bucket free.
            Assert.Equal(shown, round.Land(2, 40, counts: false));
            Assert.False(round.IsFrozen(2));
            Assert.Equal(shown, round.Land(2, 40, counts: true));
            Assert.True(round.IsFrozen(2));
            // A held bucket shows its face on later turns, even far later.
            Assert.Equal(shown, round.Showing(2, 41));
            Assert.Equal(shown, round.Land(2, 900, counts: true));
            // Holding is per bucket.
            Assert.False(round.IsFrozen(3));

            // A rain ball on the rain is paid what lies under it, and holds nothing; a counted one
            // holds the bucket on the rain.
            int turn = Enumerable.Range(0, 5000).First(t => round.Showing(5, t).Cascade);
            Face rain = round.Showing(5, turn);
            Face under = round.Land(5, turn, counts: false);
            Assert.False(under.Cascade);
            Assert.Equal((rain.Symbol, rain.Gold, rain.Items, rain.Rarity), (under.Symbol, under.Gold, under.Items, under.Rarity));
            Assert.False(round.IsFrozen(5));
            Assert.True(round.Land(5, turn, counts: true).Cascade);
            // Bucket 5 is now held on the rain, yet a rain ball still gets what lies under it.
            Assert.False(round.Land(5, turn + 1, counts: false).Cascade);
            Assert.True(round.Showing(5, turn + 1).Cascade);
        }
    }
}

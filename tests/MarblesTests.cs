/*
 * Plays the marble race through the gambler NPC's board, by clicking labels and reading on-screen
 * text, and also directly through Marbles.Run, MarbleSim.Run and Marbles.StandingAt. The board
 * test keeps gold and Ochre baselines, so each race can be checked as the stake taken plus what
 * its place pays. The direct tests pin down what that arithmetic rests on: a seed fixes the whole
 * replay, payout is the stake times Multipliers at the standing, and standings and frame lookups
 * hold at their edges.
 */
using System;
using System.Linq;
using BRATAVIK.Huskarl;
using UnityEngine;
using Random = System.Random;
using Xunit;

namespace Huskarl.Tests
{
    // The marble race through the plug-in, and the rules it rests on: a seed is a race, the place
    // is the running order's, and the place is what is paid.
    public class MarblesTests
    {
        [Fact]
        public void BackedMarbleIsPaidByThePlaceItCame()
        {
            Harness.Start();
            Harness.OpenNpc("gambler", "Marbles");
            Assert.NotNull(StandIn.Find("M A R B L E S"));
            Payout.GiveOf(Player.m_localPlayer, Symbol.Coin, 150);
            int gold = Harness.Count(Symbol.Coin), ochre = Harness.Count(Symbol.Ochre);

            // No marble, then more Ochre than the pack holds: the board says so and takes nothing.
            Harness.ClickLabel("RACE");
            GameHost.Wait(0.1f);
            Assert.NotNull(StandIn.Find("Pick a marble first."));
            Harness.ClickLabel("Teal");
            Harness.ClickLabel("O");
            Assert.True(GameHost.Click("Max"));
            Harness.ClickLabel("RACE");
            GameHost.Wait(0.1f);
            Assert.NotNull(StandIn.Find("You do not have 50 Ochre."));
            // Gold and Ochre are compared together: both back at their baselines means the refused
            // race took no stake of either.
            Assert.Equal((gold, ochre), (Harness.Count(Symbol.Coin), Harness.Count(Symbol.Ochre)));

            // Gold, and a stake of 5 typed: each race takes it and pays its place, until one pays.
            Harness.ClickLabel("G");
            var field = StandIn.Screen.First(c => c.Kind == "TextField");
            GameHost.Click(field.Rect.center.x, field.Rect.center.y);
            // Two backspaces clear the stake left in the box before 5 is typed, making the stake 5
            // that the payout sums below use.
            GameHost.Type("\b\b5");
            for (int race = 0; ; race++)
            {
                Harness.ClickLabel("RACE");
                GameHost.Wait(0.1f);
                Assert.NotNull(StandIn.Find("Running"));
                // Polls once a second, at most TimeLimit + 1 times, until the banner naming Teal's
                // place is on screen.
                for (int s = 0; s <= Marbles.TimeLimit && StandIn.Find("Teal came ") == null; s++) GameHost.Wait(1f);
                string said = StandIn.Find("Teal came ").Text;
                // FindIndex with said.Contains gives 0, 1 or 2 for first, second or third, and -1
                // for any later place; "Teal came second" gives 1.
                int place = Array.FindIndex(new[] { "first", "second", "third" }, said.Contains);
                // Only the first three places pay; since Multipliers[2] is 1, a third place pays
                // 5, leaves gold where it was before the stake, and still ends the loop.
                int paid = place >= 0 ? 5 * Marbles.Multipliers[place] : 0;
                Assert.Equal(gold - 5 + paid, Harness.Count(Symbol.Coin));
                gold = Harness.Count(Symbol.Coin);
                if (paid > 0) break;
                // Fails when the race with index 30 still has not paid, so at most 31 races are
                // run.
                Assert.True(race < 30, "no race paid");
            }
            Assert.Equal(ochre, Harness.Count(Symbol.Ochre));

            // Another marble and currency picked since: the banner still tells the race that was run.
            string result = StandIn.Find("Teal came ").Text;
            var sky = StandIn.Screen.Last(c => c.Kind == "Label" && c.Text == "Sky");
            GameHost.Click(sky.Rect.center.x, sky.Rect.center.y);
            Harness.ClickLabel("O");
            // Searched by " came " so it finds the banner whatever marble it names; equal text
            // means the banner keeps the race that was run.
            Assert.Equal(result, StandIn.Find(" came ").Text);
        }

        [Fact]
        public void SameSeedGivesTheSameRace()
        {
            RaceResult a = Marbles.Run(3, 10, new Random(7), 0f, MarbleSim.MaxCharms);
            RaceResult b = Marbles.Run(3, 10, new Random(7), 0f, MarbleSim.MaxCharms);
            Assert.Equal(MarbleSim.MaxCharms, a.Replay.Course.Charms.Length);
            Assert.Equal(a.Replay.Positions, b.Replay.Positions);
            Assert.Equal(a.Replay.Finishers, b.Replay.Finishers);
            Assert.Equal(a.Replay.CharmTakenAt, b.Replay.CharmTakenAt);
            Assert.Equal((a.Place, a.Payout), (b.Place, b.Payout));
        }

        [Fact]
        public void PayoutFollowsPlaceAndMultipliers()
        {
            bool paid = false, lost = false;
            for (int seed = 0; seed < 12 && !(paid && lost); seed++)
            {
                RaceResult race = Marbles.Run(seed % 10, 7, new Random(seed), 0f, 0);
                Assert.Equal(race.Place, Array.IndexOf(Marbles.StandingAt(race, race.Replay.Frames - 1), seed % 10));
                Assert.Equal(race.Place < Marbles.Multipliers.Length ? 7 * Marbles.Multipliers[race.Place] : 0, race.Payout);
                paid |= race.Payout > 0;
                lost |= race.Payout == 0;
                if (race.Payout == 0)
                {
                    // A sure rescue runs the lost race again, on the rng's next seed.
                    RaceResult rescued = Marbles.Run(seed % 10, 7, new Random(seed), 1f, 0);
                    // Same seed and marble with rescue 1: differing positions show the lost race
                    // was run again rather than returned unchanged.
                    Assert.NotEqual(race.Replay.Positions, rescued.Replay.Positions);
                }
            }
            Assert.True(paid && lost);
            Assert.Equal(1, Marbles.Multipliers[2]);
        }

        [Fact]
        public void StandingPutsFinishersFirstInFinishingOrder()
        {
            RaceResult race = Marbles.Run(0, 1, new Random(5), 0f, 0);
            Replay replay = race.Replay;
            // FinishedAt is a time, so dividing by Dt and rounding gives the frame; a finish at
            // 2.5 with Dt 0.05 is frame 50.
            int third = (int)Math.Round(replay.FinishedAt[replay.Finishers[2]] / replay.Dt);
            int[] standing = Marbles.StandingAt(race, third);
            // Finishers holds slots, so IndexOf over SlotOf turns each one back into the marble
            // index the standing uses.
            Assert.Equal(replay.Finishers.Take(3).Select(s => Array.IndexOf(race.SlotOf, s)), standing.Take(3));
            int[] nodes = standing.Skip(3).Select(c => replay.Node[replay.At(race.SlotOf[c], third)]).ToArray();
            // Marbles still running are ranked by the node reached at that frame, furthest first.
            Assert.Equal(nodes.OrderByDescending(n => n), nodes);
            Assert.Equal(10, standing.Distinct().Count());
        }

        [Fact]
        public void PositionOfClampsItsFrame()
        {
            Replay replay = MarbleSim.Run(11);
            // Frames before 0 clamp to frame 0, and frames past the end clamp to Frames - 1.
            Assert.Equal(replay.PositionOf(4, 0), replay.PositionOf(4, -9));
            Assert.Equal(replay.PositionOf(4, replay.Frames - 1), replay.PositionOf(4, replay.Frames + 50));
            Assert.NotEqual(replay.PositionOf(4, 0), replay.PositionOf(4, replay.Frames - 1));
        }
    }
}

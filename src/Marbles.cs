using System.Collections.Generic;
using System.Linq;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The rules of the marble race, as <see cref="Slots"/> is for the slot
    /// machine: a bet on one marble colour, the race it runs, where it came and
    /// what that pays. No Unity, no Valheim.
    /// </summary>
    internal static class Marbles
    {
        /// <summary>What each finishing place pays, in stakes: 1st, 2nd, and
        /// the stake back for 3rd.</summary>
        internal static readonly int[] Multipliers = { 4, 2, 1 };

        /// <summary>One per marble colour, in the board's colour order.</summary>
        internal static readonly string[] Names =
            { "Red", "Orange", "Yellow", "Green", "Teal", "Sky", "Blue", "Violet", "Pearl", "Slate" };

        /// <summary>
        /// The countdown beside the course counts down from this.
        /// </summary>
        internal const float TimeLimit = MarbleSim.MaxSeconds;

        // The gold that buys each charmstone.
        private const int GoldPerCharm = 50;

        internal static int CharmsFor(int gold)
        {
            // Whole charms only, floored and capped at MarbleSim.MaxCharms: 149 gold buys 2, and
            // zero or negative gold buys none.
            return System.Math.Min(MarbleSim.MaxCharms, System.Math.Max(0, gold / GoldPerCharm));
        }

        internal static string CharmBlurb(int gold)
        {
            int charms = CharmsFor(gold);
            if (charms == 0)
            {
                // Under 50 gold no charm is laid, so the line names the price of the first one.
                return "Every " + GoldPerCharm + " gold bet lays a charmstone for your marble";
            }
            // The "one more" hint is dropped at the cap, because more gold buys nothing further.
            return charms + (charms == 1 ? " charmstone" : " charmstones") + " laid for your marble"
                + (charms < MarbleSim.MaxCharms ? ", one more every " + GoldPerCharm + " gold" : "");
        }

        /// <summary>
        /// Runs a race with <paramref name="backed"/> taking the charms. As a
        /// slot spin is rescued, a losing race is run again with a chance of
        /// <paramref name="rescue"/>.
        /// </summary>
        internal static RaceResult Run(int backed, int stake, System.Random rng, float rescue, int charms)
        {
            RaceResult race = Race(backed, stake, rng, charms);
            // Only a race that paid nothing is rerun, and only once: the rerun stands whatever it
            // pays. NextDouble is drawn only when the first two tests pass.
            if (race.Payout <= 0 && rescue > 0f && rng.NextDouble() < rescue)
            {
                race = Race(backed, stake, rng, charms);
            }
            return race;
        }

        private static RaceResult Race(int backed, int stake, System.Random rng, int charms)
        {
            // Each colour runs in its own slot.
            int[] slotOf = new int[MarbleSim.Runners];
            for (int i = 0; i < slotOf.Length; i++)
            {
                slotOf[i] = i;
            }

            RaceResult race = new RaceResult { SlotOf = slotOf };
            // The sim seed is drawn from rng, so a seeded rng replays the same race, rerun
            // included.
            race.Replay = MarbleSim.Run(rng.Next(), slotOf[backed], charms);
            race.Place = System.Array.IndexOf(StandingAt(race, race.Replay.Frames - 1), backed);
            // A stake of 10 pays 40 for first, 20 for second, the 10 back for third and nothing
            // below that.
            race.Payout = race.Place < Multipliers.Length ? stake * Multipliers[race.Place] : 0;
            return race;
        }

        /// <summary>
        /// The running order at a frame, as colours: those that have finished
        /// by then in the order they finished, then the rest, furthest along
        /// the line first.
        /// </summary>
        internal static int[] StandingAt(RaceResult race, int frame)
        {
            Replay replay = race.Replay;
            int[] colourOf = new int[race.SlotOf.Length];
            for (int c = 0; c < race.SlotOf.Length; c++)
            {
                // SlotOf maps colour to slot, and this array reverses it.
                colourOf[race.SlotOf[c]] = c;
            }

            List<int> order = new List<int>();
            foreach (int slot in replay.Finishers)
            {
                // A finisher counts only once its finish time is reached at this frame, so the
                // order holds partway through a race.
                if (replay.FinishedAt[slot] <= frame * replay.Dt)
                {
                    order.Add(colourOf[slot]);
                }
            }
            // ToArray runs the whole query before AddRange grows the list, because the filter
            // reads the list as it goes.
            order.AddRange(Enumerable.Range(0, colourOf.Length)
                .Where(c => !order.Contains(c))
                .OrderByDescending(c => replay.Node[replay.At(race.SlotOf[c], frame)])
                .ToArray());
            return order.ToArray();
        }
    }
}

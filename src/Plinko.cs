using System;
using System.Collections.Generic;

namespace BRATAVIK.Huskarl
{
    // How far up the scale a bucket's face is. The order is the index of RarityInk and RarityBoost.
    internal enum Rarity
    {
        Common,
        Fine,
        Rare,
        Fabled,
    }

    // What one bucket shows, and so what a ball landing in it pays. A struct, so the haul's tally can
    // add to a copy without touching the face it came from.
    internal struct Face
    {
        internal Symbol Symbol;

        // A coin face pays Gold; any other pays Items of its symbol.
        internal int Gold;
        internal int Items;

        internal Rarity Rarity;

        // Pays nothing itself and starts the rain. The amounts underneath are what a rain ball is paid.
        internal bool Cascade;
    }

    /// <summary>
    /// The numbers of the Plinko bench. No Unity, no I/O.
    /// </summary>
    internal static class Plinko
    {
        // Each rarity's worth, in balls: a common face pays back the price of the ball that found it.
        internal static readonly int[] RarityBoost = { 1, 2, 4, 10 };

        /// <summary>
        /// Any value outside the enum reads as Common.
        /// </summary>
        internal static string Name(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Fine: return "Fine";
                case Rarity.Rare: return "Rare";
                case Rarity.Fabled: return "Fabled";
                default: return "Common";
            }
        }

        // In gold, the way Slots.Worth counts a prize.
        internal static int Worth(Face face)
        {
            // Example: 3 items of a symbol worth 5 gold each, with no gold, is 15.
            return face.Gold + face.Items * Slots.GoldValue[(int)face.Symbol];
        }

        internal static string Describe(Face face)
        {
            string paid = face.Symbol == Symbol.Coin ? face.Gold + " gold" : face.Items + " " + Slots.Name(face.Symbol);
            return paid + ", " + Name(face.Rarity);
        }
    }

    /// <summary>
    /// One stake's worth of buckets. Every bucket turns over to a new face each turn; what it shows for
    /// a turn follows from the seed alone, so the face drawn on every GUI pass is the face a ball
    /// landing in that turn is paid. A bucket a bought ball has paid from stays on that face for the
    /// rest of the round.
    /// </summary>
    internal sealed class PlinkoRound
    {
        // A bucket shows the rain about one turn in this many.
        private const int CascadeOdds = 400;

        // Rarity weights by distance from the centre bucket. The middle shows Common and Fine almost
        // always; the rarer faces are out towards the walls. With the boosts and the rain, a stake
        // comes back about 1.8 times over in worth, with two thirds of the stake in coins: about three
        // gold of runes for each gold lost, as at the slot machine.
        private static readonly int[][] RarityWeight =
        {
            new[] { 90, 10, 0, 0 },
            new[] { 80, 18, 2, 0 },
            new[] { 68, 24, 7, 1 },
            new[] { 60, 27, 10, 3 },
            new[] { 52, 30, 13, 5 },
        };

        private readonly int _seed;
        private readonly double _ballPrice;
        /// <summary>
        /// Maps a bucket to the face a counting ball was paid from. Showing returns it for every
        /// later turn.
        /// </summary>
        private readonly Dictionary<int, Face> _frozen = new Dictionary<int, Face>();

        /// <summary>
        /// A stake below 1 counts as 1. Example: a stake of 10 over 5 balls is 2 gold a ball, so a
        /// Fabled face is worth 20 gold.
        /// </summary>
        internal PlinkoRound(int seed)
        {
            _seed = seed;
            // One ball's share of the stake, in gold.
            _ballPrice = Math.Max(1, ConfigSync.Stake) / (double)PlinkoPanel.BallsPerStake;
        }

        internal bool IsFrozen(int bucket)
        {
            return _frozen.ContainsKey(bucket);
        }

        internal Face Showing(int bucket, int turn)
        {
            Face face;
            return _frozen.TryGetValue(bucket, out face) ? face : Draw(bucket, turn);
        }

        // What is seen is what is paid. A ball that counts holds its bucket on the face; a rain ball
        // holds nothing and is paid what lies under the rain, or the rain would never end.
        internal Face Land(int bucket, int turn, bool counts)
        {
            var face = Showing(bucket, turn);
            // face is a copy, so clearing Cascade for a rain ball leaves any frozen face
            // untouched, and a rain ball freezes no bucket.
            if (counts) _frozen[bucket] = face;
            else face.Cascade = false;
            return face;
        }

        private Face Draw(int bucket, int turn)
        {
            // The same seed, bucket and turn always give the same face, and unchecked lets the
            // products wrap. The draws below (rarity, symbol, rain) must stay in this order, or
            // every face for a seed changes.
            var rng = new Random(unchecked(_seed ^ (bucket * 73856093) ^ (turn * 19349663)));

            // Distance from the centre bucket, 4 of 9, capped at the last row. Example: bucket 0
            // is 4 away and uses {52, 30, 13, 5}.
            int[] weights = RarityWeight[Math.Min(Math.Abs(bucket - (PlinkoSim.Buckets - 1) / 2), RarityWeight.Length - 1)];
            // Each row sums to 100. Example: a roll of 95 on {68, 24, 7, 1} leaves 27, then 3,
            // which is under 7, so the face is Rare.
            int roll = rng.Next(100);
            var rarity = Rarity.Common;
            while ((int)rarity < weights.Length - 1 && roll >= weights[(int)rarity]) roll -= weights[(int)rarity++];

            // Any currency the face's worth buys at least one of, as often as the reels show it.
            double worth = _ballPrice * Plinko.RarityBoost[(int)rarity];
            int total = 0;
            // When no symbol is affordable, total is 0 and the face stays Coin.
            for (int s = (int)Symbol.Coin; s <= (int)Symbol.Sowilo; s++)
                if (Slots.GoldValue[s] <= worth) total += Slots.DisplayWeight[s];
            int pick = rng.Next(total);
            var symbol = Symbol.Coin;
            for (int s = (int)Symbol.Coin; s <= (int)Symbol.Sowilo; s++)
            {
                if (Slots.GoldValue[s] > worth) continue;
                pick -= Slots.DisplayWeight[s];
                if (pick < 0) { symbol = (Symbol)s; break; }
            }

            // Rounded half away from zero, and at least 1. Example: worth 5 at 2 gold each pays 3;
            // worth 4 at 3 gold each pays 1.
            int amount = Math.Max(1, (int)Math.Round(worth / Slots.GoldValue[(int)symbol], MidpointRounding.AwayFromZero));
            return new Face
            {
                Symbol = symbol,
                Gold = symbol == Symbol.Coin ? amount : 0,
                Items = symbol == Symbol.Coin ? 0 : amount,
                Rarity = rarity,
                Cascade = rng.Next(CascadeOdds) == 0,
            };
        }
    }
}

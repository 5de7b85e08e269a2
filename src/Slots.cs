/*
 * Runs the slot machine's odds and payouts without any game engine code, and also measures and
 * stores its paytable. A paytable is an array of SlotPrize rows, each holding a symbol, a match
 * count, a per-spin rate, and gold and item amounts at 1x stake. Spin may first roll for a bonus.
 * Otherwise it draws a row weighted by rate, can turn a loss into a win through the rescue chance,
 * scales the payout by the multiplier and builds reels that show that outcome. The analysis
 * methods give expected gold, item and rune flow per staked gold, including the boosted table that
 * bonus spins play. ToText and FromText write and read one line-based file format, falling back to
 * the default table.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace BRATAVIK.Huskarl
{
    // Pure slot-machine mechanics for Huskarl. No Unity, no Valheim.
    //
    // Players stake gold to spin three reels. The paytable rewards three of a
    // kind and, on a smaller scale, a pair.
    internal static class Slots
    {
        /// <summary>
        /// Display fills reels 0, 1 and 2 by hand in its no-match path, so that path expects
        /// exactly three reels.
        /// </summary>
        internal const int Reels = 3;

        // 256 fehu make one sowilo up the rune ladder.
        internal const int FehuPerSowilo = 256;

        // The stake used when the config does not set one.
        internal const int DefaultStake = 20;

        // Which shipped paytable the written file came from.
        internal const int PaytableVersion = 1;

        /// <summary>
        /// How many boosted spins one bonus trigger is worth. BonusShare uses it in the return
        /// maths, and Describe shows it as the bonus prize text.
        /// </summary>
        internal const int BonusSpins = 3;

        // The share of the losing rate that a bonus spin moves onto the winners.
        private const double BonusBoost = 0.6;

        /// <summary>
        /// Finds the multiplier's position in Multipliers and returns the PrizeScale entry at that
        /// position. With the shipped arrays, 1 gives 1/3 and 5 gives 0.25. A multiplier that is
        /// not listed, such as 7, or a position past the end of PrizeScale, gives 1, so the prize
        /// is left unscaled.
        /// </summary>
        internal static double PrizeScaleFor(int multiplier)
        {
            for (int idx = 0; idx < Multipliers.Length; idx++)
            {
                if (Multipliers[idx] == multiplier)
                {
                    if (idx >= PrizeScale.Length) return 1d;
                    return PrizeScale[idx];
                }
            }
            return 1d;
        }

        // Gold paid out at the given multiplier. Paid prizes keep a floor of 1
        // so a nonzero prize can never be handed over as nothing.
        internal static int Scaled(int amount, int multiplier)
        {
            // A zero or negative amount pays nothing, and the floor of 1 below does not apply to
            // it.
            if (amount <= 0) return 0;
            if (multiplier < 1) multiplier = 1;
            // Worked example at 5x, where the scale is 0.25: 10 gold becomes 10*5*0.25 = 12.5,
            // which is paid as 13. At 1x the loss row's 2 gold becomes 0.67 and rounds to 1.
            double value = amount * (double)multiplier * PrizeScaleFor(multiplier);
            // 0.5 rounds up, not to even.
            int paid = (int)Math.Round(value, MidpointRounding.AwayFromZero);
            return paid < 1 ? 1 : paid;
        }

        /// <summary>
        /// Same positional lookup as PrizeScaleFor, but an unlisted multiplier falls back to the
        /// first chance, not to a neutral value. For example, 3 gets BonusChance[0] = 0.05. A
        /// listed multiplier whose position is past the end of BonusChance gets 0.
        /// </summary>
        internal static double BonusChanceFor(int multiplier)
        {
            for (int idx = 0; idx < Multipliers.Length; idx++)
            {
                if (Multipliers[idx] == multiplier)
                {
                    if (idx >= BonusChance.Length) return 0d;
                    return BonusChance[idx];
                }
            }
            if (BonusChance.Length == 0) return 0d;
            return BonusChance[0];
        }

        /// <summary>
        /// Builds a fresh array on each call, so callers may change the result. The rates add up to
        /// 1: the triples sum to 0.09195, the pairs to 0.321 and the loss row is 0.58705. The Bonus
        /// triple has rate 0, so it is never drawn by Pick and is reached only through the bonus
        /// roll in Spin.
        /// </summary>
        internal static SlotPrize[] DefaultTable()
        {
            return new[]
            {
                // Triples.
                new SlotPrize { Symbol = Symbol.Sowilo, Matches = 3, Rate = 5e-05, Gold = 3000, Items = 90 },
                new SlotPrize { Symbol = Symbol.Tiwaz, Matches = 3, Rate = 0.0004, Gold = 0, Items = 115 },
                new SlotPrize { Symbol = Symbol.Ansuz, Matches = 3, Rate = 0.0025, Gold = 0, Items = 160 },
                new SlotPrize { Symbol = Symbol.Uruz, Matches = 3, Rate = 0.008, Gold = 0, Items = 230 },
                new SlotPrize { Symbol = Symbol.Fehu, Matches = 3, Rate = 0.016, Gold = 0, Items = 360 },
                new SlotPrize { Symbol = Symbol.Ochre, Matches = 3, Rate = 0.025, Gold = 0, Items = 200 },
                new SlotPrize { Symbol = Symbol.Coin, Matches = 3, Rate = 0.04, Gold = 100, Items = 0 },
                new SlotPrize { Symbol = Symbol.Bonus, Matches = 3, Rate = 0d, Gold = 0, Items = 0 },

                // Pairs.
                new SlotPrize { Symbol = Symbol.Sowilo, Matches = 2, Rate = 0.002, Gold = 0, Items = 11 },
                new SlotPrize { Symbol = Symbol.Tiwaz, Matches = 2, Rate = 0.006, Gold = 0, Items = 16 },
                new SlotPrize { Symbol = Symbol.Ansuz, Matches = 2, Rate = 0.018, Gold = 0, Items = 23 },
                new SlotPrize { Symbol = Symbol.Uruz, Matches = 2, Rate = 0.035, Gold = 0, Items = 36 },
                new SlotPrize { Symbol = Symbol.Fehu, Matches = 2, Rate = 0.055, Gold = 0, Items = 72 },
                new SlotPrize { Symbol = Symbol.Ochre, Matches = 2, Rate = 0.075, Gold = 0, Items = 45 },
                new SlotPrize { Symbol = Symbol.Coin, Matches = 2, Rate = 0.11, Gold = 10, Items = 0 },
                new SlotPrize { Symbol = Symbol.Bonus, Matches = 2, Rate = 0.02, Gold = 5, Items = 0 },

                // Losses.
                new SlotPrize { Symbol = Symbol.Coin, Matches = 0, Rate = 0.58705, Gold = 2, Items = 0 },
            };
        }

        /// <summary>
        /// Returns a copy so that FromText can overwrite entries without changing PreferredPrefab.
        /// </summary>
        internal static string[] DefaultPrefabs()
        {
            return (string[])PreferredPrefab.Clone();
        }

        /// <summary>
        /// Plain paid spin with no rescue chance.
        /// </summary>
        internal static SpinResult Spin(SlotPrize[] table, int multiplier, Random rng)
        {
            return Spin(table, multiplier, rng, 0f);
        }

        internal static SpinResult Spin(SlotPrize[] table, int multiplier, Random rng, float rescue)
        {
            return Spin(table, multiplier, rng, rescue, true);
        }

        /// <summary>
        /// A null or empty table falls back to the default table, a null rng to a new Random, and a
        /// multiplier below 1 to 1.
        /// </summary>
        internal static SpinResult Spin(SlotPrize[] table, int multiplier, Random rng, float rescue, bool paid)
        {
            if (table == null || table.Length == 0) table = DefaultTable();
            if (rng == null) rng = new Random();
            if (multiplier < 1) multiplier = 1;

            SlotPrize prize;
            // The bonus roll happens only for paid spins, so a free spin (paid false) can never
            // trigger another bonus. Because && stops early, a free spin also skips this
            // NextDouble call, which shifts the rest of the random sequence.
            if (paid && rng.NextDouble() < BonusChanceFor(multiplier) && Trigger(table, out prize))
            {
                // The trigger row carries no gold or items, so the result pays 0 and shows three
                // Bonus symbols.
                return Result(prize, multiplier, rng);
            }

            prize = Pick(table, rng);
            // Rescue applies only to no-match rows. With rescue 0.25, about a quarter of losses
            // are redrawn from the winning rows alone, using their relative rates.
            if (prize.Matches == 0 && rescue > 0f && rng.NextDouble() < rescue)
            {
                prize = PickWinner(table, rng);
            }
            return Result(prize, multiplier, rng);
        }

        /// <summary>
        /// Gold and items are scaled separately, so each nonzero amount gets its own floor of 1.
        /// Only a Sowilo triple counts as the jackpot.
        /// </summary>
        private static SpinResult Result(SlotPrize prize, int multiplier, Random rng)
        {
            return new SpinResult
            {
                Reels = Display(prize, rng),
                Prize = prize,
                Gold = Scaled(prize.Gold, multiplier),
                Items = Scaled(prize.Items, multiplier),
                IsJackpot = prize.Matches == 3 && prize.Symbol == Symbol.Sowilo,
            };
        }

        /// <summary>
        /// If the table has no Bonus triple, the Bonus row from the default table is used instead.
        /// Because DefaultTable always contains one, this returns true for any table, unlike
        /// HasTrigger, which checks only the given table.
        /// </summary>
        private static bool Trigger(SlotPrize[] table, out SlotPrize prize)
        {
            if (Find(table, out prize)) return true;
            return Find(DefaultTable(), out prize);
        }

        internal static bool HasTrigger(SlotPrize[] table)
        {
            SlotPrize prize;
            return Find(table, out prize);
        }

        /// <summary>
        /// Returns the first Bonus row with three or more matches. A null table, or no such row,
        /// gives false and a default prize.
        /// </summary>
        private static bool Find(SlotPrize[] table, out SlotPrize prize)
        {
            if (table != null)
            {
                foreach (SlotPrize candidate in table)
                {
                    if (candidate.Symbol == Symbol.Bonus && candidate.Matches >= 3)
                    {
                        prize = candidate;
                        return true;
                    }
                }
            }
            prize = default(SlotPrize);
            return false;
        }

        /// <summary>
        /// Same weighted walk as Pick, but over rows with at least one match only. Negative rates
        /// count as 0.
        /// </summary>
        private static SlotPrize PickWinner(SlotPrize[] table, Random rng)
        {
            double total = 0d;
            foreach (SlotPrize prize in table)
            {
                if (prize.Matches > 0) total += Math.Max(0d, prize.Rate);
            }
            // With no winning weight at all, the last row is returned, and that row may itself be
            // a loss, as it is in the default table.
            if (total <= 0d) return table[table.Length - 1];

            double roll = rng.NextDouble() * total;
            foreach (SlotPrize prize in table)
            {
                if (prize.Matches > 0)
                {
                    roll -= Math.Max(0d, prize.Rate);
                    if (roll <= 0d) return prize;
                }
            }
            // Reached only when floating-point leftovers keep the roll just above zero after the
            // last winner.
            return table[table.Length - 1];
        }

        /// <summary>
        /// Weighted draw over every row: NextDouble lies in [0,1), so the roll lies in [0,total),
        /// and the first row that brings the running roll to zero or below wins. For example, with
        /// rates 0.2 and 0.8, a roll of 0.5 passes the first row (0.3 left) and lands on the
        /// second. A zero rate never wins unless it is the fallback.
        /// </summary>
        private static SlotPrize Pick(SlotPrize[] table, Random rng)
        {
            double total = 0d;
            foreach (SlotPrize prize in table)
            {
                total += Math.Max(0d, prize.Rate);
            }
            // If every rate is zero or negative, the last row stands in as the result.
            if (total <= 0d) return table[table.Length - 1];

            double roll = rng.NextDouble() * total;
            foreach (SlotPrize prize in table)
            {
                roll -= Math.Max(0d, prize.Rate);
                if (roll <= 0d) return prize;
            }
            return table[table.Length - 1];
        }

        /// <summary>
        /// Builds reels that agree with the chosen row. A triple shows the symbol three times. A
        /// pair puts a different symbol on one random reel. Anything else, including the loss row
        /// whatever its symbol, shows three different symbols, so a loss never looks like a match.
        /// </summary>
        private static Symbol[] Display(SlotPrize prize, Random rng)
        {
            Symbol[] reels = new Symbol[Reels];
            if (prize.Matches >= 3)
            {
                for (int idx = 0; idx < Reels; idx++) reels[idx] = prize.Symbol;
                return reels;
            }
            if (prize.Matches == 2)
            {
                int odd = rng.Next(Reels);
                for (int idx = 0; idx < Reels; idx++) reels[idx] = prize.Symbol;
                // The odd reel must differ from the pair symbol, or the display would read as a
                // triple.
                reels[odd] = DrawExcluding(prize.Symbol, rng);
                return reels;
            }
            reels[0] = Draw(rng);
            reels[1] = DrawExcluding(reels[0], rng);
            // The third reel excludes both earlier symbols, so no two reels match.
            reels[2] = DrawExcluding(reels[0], reels[1], rng);
            return reels;
        }

        /// <summary>
        /// Weighted draw over DisplayWeight by symbol index. The weights total 1030. A roll of 299
        /// stops at index 0, while 300 leaves 0, which is not below zero, so it moves on and stops
        /// at index 1.
        /// </summary>
        private static Symbol Draw(Random rng)
        {
            int total = 0;
            foreach (int weight in DisplayWeight) total += weight;

            int roll = rng.Next(total);
            for (int idx = 0; idx < DisplayWeight.Length; idx++)
            {
                roll -= DisplayWeight[idx];
                if (roll < 0) return (Symbol)idx;
            }
            return Symbol.Coin;
        }

        private static Symbol DrawExcluding(Symbol banned, Random rng)
        {
            return DrawExcluding(banned, banned, rng);
        }

        private static Symbol DrawExcluding(Symbol bannedA, Symbol bannedB, Random rng)
        {
            // Up to 32 weighted redraws keep the odd-reel symbols following DisplayWeight. After
            // that, the lowest-index symbol that is not banned is taken, so the call always
            // returns.
            for (int attempt = 0; attempt < 32; attempt++)
            {
                Symbol drawn = Draw(rng);
                if (drawn != bannedA && drawn != bannedB) return drawn;
            }
            for (int idx = 0; idx < DisplayWeight.Length; idx++)
            {
                Symbol symbol = (Symbol)idx;
                if (symbol != bannedA && symbol != bannedB) return symbol;
            }
            return Symbol.Coin;
        }

        /// <summary>
        /// Values a row in gold: its gold plus its items times that symbol's GoldValue entry. For
        /// example, 36 items of a symbol valued at 8 add 288. Bonus has value 0 in GoldValue at
        /// index 7.
        /// </summary>
        internal static double Worth(SlotPrize prize)
        {
            return prize.Gold + (double)prize.Items * GoldValue[(int)prize.Symbol];
        }

        // The table a bonus spin plays: most of the losing rate is moved onto
        // the winners, in proportion to their own rates.
        internal static SlotPrize[] Boosted(SlotPrize[] table)
        {
            // Each winning row gains a share of the moved rate in proportion to its own rate, and
            // the loss rows keep 40 percent, so the total rate is unchanged. In the default table,
            // losing is 0.58705, so 0.35223 moves onto winners summing to 0.41295. The 0.11 Coin
            // pair rises to about 0.2038.
            if (table == null) return null;

            double losing = 0d;
            double winning = 0d;
            foreach (SlotPrize prize in table)
            {
                if (prize.Matches == 0) losing += prize.Rate;
                else winning += prize.Rate;
            }
            // Without both a losing and a winning share there is nothing to move, so a copy of the
            // table is returned unchanged.
            if (losing <= 0d || winning <= 0d) return (SlotPrize[])table.Clone();

            double moved = losing * BonusBoost;
            SlotPrize[] boosted = new SlotPrize[table.Length];
            for (int idx = 0; idx < table.Length; idx++)
            {
                SlotPrize prize = table[idx];
                prize.Rate = prize.Matches == 0 ? prize.Rate * (1d - BonusBoost) : prize.Rate + moved * (prize.Rate / winning);
                boosted[idx] = prize;
            }
            return boosted;
        }

        /// <summary>
        /// Zero only for a null table. Because Trigger falls back to the default table's Bonus row,
        /// any other table gets the multiplier's bonus chance, even if it lists no Bonus row.
        /// </summary>
        internal static double BonusRate(SlotPrize[] table, int multiplier)
        {
            if (table == null) return 0d;
            SlotPrize trigger;
            if (!Trigger(table, out trigger)) return 0d;
            return BonusChanceFor(multiplier);
        }

        internal static double BonusRate(SlotPrize[] table)
        {
            return BonusRate(table, BaseMultiplier());
        }

        /// <summary>
        /// Expected number of boosted spins per spin: the trigger chance times BonusSpins, for
        /// example 0.05*3 = 0.15 at 1x.
        /// </summary>
        private static double BonusShare(SlotPrize[] table, int multiplier)
        {
            return BonusRate(table, multiplier) * BonusSpins;
        }

        /// <summary>
        /// Expected gold returned per gold staked. A normal spin pays the table's mean gold, a
        /// bonus-triggering spin pays the trigger row's gold, and each triggered bonus adds
        /// BonusSpins draws from the boosted table. The multiplier enters only through
        /// PrizeScaleFor and BonusChanceFor, and the rounding and floor of Scaled are not modelled.
        /// </summary>
        internal static double GoldReturn(SlotPrize[] table, int stake, int multiplier)
        {
            if (table == null || stake <= 0) return 0d;

            double bonusRate = BonusRate(table, multiplier);
            double baseGold = 0d;
            foreach (SlotPrize prize in table)
            {
                baseGold += prize.Rate * prize.Gold;
            }

            SlotPrize trigger;
            double triggerGold = Trigger(table, out trigger) ? trigger.Gold : 0;

            SlotPrize[] boosted = Boosted(table);
            double boostedGold = 0d;
            if (boosted != null)
            {
                foreach (SlotPrize prize in boosted)
                {
                    boostedGold += prize.Rate * prize.Gold;
                }
            }

            double perSpin = (1d - bonusRate) * baseGold + bonusRate * triggerGold;
            return PrizeScaleFor(multiplier) * (perSpin + boostedGold * BonusShare(table, multiplier)) / stake;
        }

        internal static double GoldReturn(SlotPrize[] table, int stake)
        {
            return GoldReturn(table, stake, BaseMultiplier());
        }

        internal static double FlowOf(SlotPrize[] table, int stake, Symbol symbol)
        {
            return FlowOf(table, stake, symbol, BaseMultiplier());
        }

        /// <summary>
        /// Expected count of one symbol's items per gold staked, summed over every row of that
        /// symbol and scaled by PrizeScaleFor. Bonus spins are not counted here.
        /// </summary>
        internal static double FlowOf(SlotPrize[] table, int stake, Symbol symbol, int multiplier)
        {
            if (table == null || stake <= 0) return 0d;

            double items = 0d;
            foreach (SlotPrize prize in table)
            {
                if (prize.Symbol == symbol) items += prize.Rate * prize.Items;
            }
            return items * PrizeScaleFor(multiplier) / stake;
        }

        /// <summary>
        /// Expected sowilo-equivalents per gold staked. Normal spins are weighted by one minus the
        /// bonus chance, and boosted spins by BonusShare. The total fehu-equivalent flow is then
        /// divided by 256.
        /// </summary>
        internal static double SowiloPer(SlotPrize[] table, int stake, int multiplier)
        {
            double bonusRate = BonusRate(table, multiplier);
            double fehu = FehuFlow(table, stake, multiplier) * (1d - bonusRate);
            SlotPrize[] boosted = Boosted(table);
            if (boosted != null)
            {
                fehu += FehuFlow(boosted, stake, multiplier) * BonusShare(table, multiplier);
            }
            return fehu / FehuPerSowilo;
        }

        internal static double SowiloPer(SlotPrize[] table, int stake)
        {
            return SowiloPer(table, stake, BaseMultiplier());
        }

        private static double FehuFlow(SlotPrize[] table, int stake)
        {
            return FehuFlow(table, stake, BaseMultiplier());
        }

        // Every rune from fehu to sowilo, counted in fehu.
        private static double FehuFlow(SlotPrize[] table, int stake, int multiplier)
        {
            double fehu = 0d;
            for (int idx = (int)Symbol.Fehu; idx <= (int)Symbol.Sowilo; idx++)
            {
                fehu += FlowOf(table, stake, (Symbol)idx, multiplier) * RuneLadder[idx];
            }
            return fehu;
        }

        /// <summary>
        /// Expected total worth per gold staked, with items priced through Worth, at the base
        /// multiplier's scale and without bonus spins.
        /// </summary>
        internal static double ReturnToPlayer(SlotPrize[] table, int stake)
        {
            if (table == null || stake <= 0) return 0d;

            double worth = 0d;
            foreach (SlotPrize prize in table)
            {
                worth += prize.Rate * Worth(prize);
            }
            return worth * PrizeScaleFor(BaseMultiplier()) / stake;
        }

        /// <summary>
        /// Sum of the rates of rows whose scaled worth covers the stake. With stake 20 and the 1x
        /// scale of 1/3, a row needs a worth of at least 60.
        /// </summary>
        internal static double BreakEvenRate(SlotPrize[] table, int stake)
        {
            if (table == null) return 0d;

            double rate = 0d;
            double scale = PrizeScaleFor(BaseMultiplier());
            foreach (SlotPrize prize in table)
            {
                if (Worth(prize) * scale >= stake) rate += prize.Rate;
            }
            return rate;
        }

        /// <summary>
        /// The file header asks for this to be 1. The default table sums to exactly 1, and a null
        /// table gives 0.
        /// </summary>
        internal static double TotalRate(SlotPrize[] table)
        {
            double rate = 0d;
            if (table != null)
            {
                foreach (SlotPrize prize in table)
                {
                    rate += prize.Rate;
                }
            }
            return rate;
        }

        /// <summary>
        /// The lowest offered multiplier, which is used by the overloads that take no multiplier.
        /// It is 1 if the list is empty.
        /// </summary>
        private static int BaseMultiplier()
        {
            return Multipliers.Length != 0 ? Multipliers[0] : 1;
        }

        /// <summary>
        /// These display names are also the names TryName accepts and ToText writes, so changing
        /// one changes the file format. Any value without a case is named Sowilo.
        /// </summary>
        internal static string Name(Symbol symbol)
        {
            switch (symbol)
            {
                case Symbol.Coin: return "Gold";
                case Symbol.Ochre: return "Ochre";
                case Symbol.Fehu: return "Fehu";
                case Symbol.Uruz: return "Uruz";
                case Symbol.Ansuz: return "Ansuz";
                case Symbol.Tiwaz: return "Tiwaz";
                case Symbol.Bonus: return "Bonus";
                default: return "Sowilo";
            }
        }

        /// <summary>
        /// Shows the scaled items first, then the gold, joined by "and". At 5x a Coin pair reads
        /// "13 gold". The loss row reads "1 gold" at 1x because of the payout floor. Only a Bonus
        /// triple with nothing to pay is shown as free spins, and any other empty prize is
        /// "nothing".
        /// </summary>
        internal static string Describe(SlotPrize prize, int multiplier)
        {
            if (multiplier < 1) multiplier = 1;

            int gold = Scaled(prize.Gold, multiplier);
            int items = Scaled(prize.Items, multiplier);
            StringBuilder text = new StringBuilder();
            if (items > 0)
            {
                text.Append(items).Append(" ").Append(Name(prize.Symbol));
            }
            if (gold > 0)
            {
                if (text.Length > 0) text.Append(" and ");
                text.Append(gold).Append(" gold");
            }
            if (text.Length == 0 && prize.Symbol == Symbol.Bonus && prize.Matches >= 3)
            {
                return BonusSpins.ToString() + " Free Spins";
            }
            return text.Length != 0 ? text.ToString() : "nothing";
        }

        internal static string ToText(SlotPrize[] table, int stake)
        {
            return ToText(table, stake, null);
        }

        /// <summary>
        /// Writes the paytable in the format FromText reads: comment lines starting with #, then
        /// version, stake, one item line per symbol index, then one row per prize. Numbers use the
        /// invariant culture so the file reads the same in any locale. The rate format allows up to
        /// seven decimals without exponent notation, so 5e-05 is written as 0.00005.
        /// </summary>
        internal static string ToText(SlotPrize[] table, int stake, string[] prefabs)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("# Huskarl slot machine.");
            text.AppendLine("# stake <gold>");
            text.AppendLine("# <symbol> <matches> <rate> <gold> <items>");
            text.AppendLine("#   matches: 3 three of a kind, 2 a pair, 0 no match");
            text.AppendLine("#   rate:    chance per spin. All rates should add up to 1.");
            text.AppendLine("#   gold:    gold paid at 1x stake");
            text.AppendLine("#   items:   how many of that symbol's own currency, at 1x stake");
            text.AppendLine("# item <symbol> <prefab>  - what that symbol actually pays out");
            text.AppendLine("#");
            text.AppendLine("# version <n>  - which shipped paytable this came from. A newer mod");
            text.AppendLine("#                REPLACES this file and keeps the old one as a .bak,");
            text.AppendLine("#                so balance changes actually reach existing servers.");
            text.AppendLine("#                Add 'pin' after the number to keep your own edits:");
            text.AppendLine("#                  version " + PaytableVersion.ToString() + " pin");
            text.AppendLine();
            text.Append("version ").Append(PaytableVersion.ToString(CultureInfo.InvariantCulture)).AppendLine();
            text.AppendLine();
            text.Append("stake ").Append(stake.ToString(CultureInfo.InvariantCulture)).AppendLine();
            text.AppendLine();

            // Prefabs are used only when there is exactly one per symbol (eight). Otherwise the
            // preferred defaults are written.
            string[] items = prefabs != null && prefabs.Length == PreferredPrefab.Length ? prefabs : DefaultPrefabs();
            for (int idx = 0; idx < items.Length; idx++)
            {
                text.Append("item ").Append(Name((Symbol)idx)).Append(' ').AppendLine(items[idx]);
            }
            text.AppendLine();

            foreach (SlotPrize prize in table)
            {
                text.Append(Name(prize.Symbol))
                    .Append(' ').Append(prize.Matches.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(prize.Rate.ToString("0.#######", CultureInfo.InvariantCulture))
                    .Append(' ').Append(prize.Gold.ToString(CultureInfo.InvariantCulture))
                    .Append(' ').Append(prize.Items.ToString(CultureInfo.InvariantCulture))
                    .AppendLine();
            }
            return text.ToString();
        }

        internal static SlotPrize[] FromText(string text, out int stake)
        {
            string[] prefabs;
            return FromText(text, out stake, out prefabs);
        }

        internal static SlotPrize[] FromText(string text, out int stake, out string[] prefabs)
        {
            int version;
            bool pinned;
            return FromText(text, out stake, out prefabs, out version, out pinned);
        }

        /// <summary>
        /// Every output is first set to its default. A null or empty text returns the default table
        /// with those defaults.
        /// </summary>
        internal static SlotPrize[] FromText(string text, out int stake, out string[] prefabs, out int version, out bool pinned)
        {
            stake = DefaultStake;
            prefabs = DefaultPrefabs();
            version = 0;
            pinned = false;
            List<SlotPrize> prizes = new List<SlotPrize>();
            if (string.IsNullOrEmpty(text)) return DefaultTable();

            foreach (string rawLine in text.Split('\n', StringSplitOptions.None))
            {
                // Trim also removes the carriage return that Windows line endings leave after
                // splitting on newlines.
                string line = rawLine.Trim();
                if (line.Length == 0 || line[0] == '#') continue;

                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) continue;

                // Keywords match without regard to case. A missing, negative or unreadable version
                // leaves 0, and "pin" anywhere after the keyword marks the file as pinned.
                if (string.Equals(parts[0], "version", StringComparison.OrdinalIgnoreCase))
                {
                    int parsedVersion;
                    if (parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedVersion) && parsedVersion >= 0)
                    {
                        version = parsedVersion;
                    }
                    for (int idx = 1; idx < parts.Length; idx++)
                    {
                        if (string.Equals(parts[idx], "pin", StringComparison.OrdinalIgnoreCase)) pinned = true;
                    }
                }
                else if (string.Equals(parts[0], "stake", StringComparison.OrdinalIgnoreCase))
                {
                    int parsedStake;
                    // Only a positive whole number replaces the default stake.
                    if (parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedStake) && parsedStake > 0)
                    {
                        stake = parsedStake;
                    }
                }
                else if (string.Equals(parts[0], "item", StringComparison.OrdinalIgnoreCase))
                {
                    Symbol itemSymbol;
                    // Unknown symbol names are ignored. A later item line for the same symbol
                    // overwrites an earlier one.
                    if (parts.Length >= 3 && TryName(parts[1], out itemSymbol))
                    {
                        prefabs[(int)itemSymbol] = parts[2];
                    }
                }
                else
                {
                    Symbol symbol;
                    int matches;
                    double rate;
                    int gold;
                    int items;
                    // A prize row needs a known symbol and four numbers. Fields after the fifth
                    // are ignored, and a malformed row is skipped without an error. Negative
                    // values are raised to 0. Duplicate rows are all kept, and each adds its own
                    // rate to the draws.
                    if (parts.Length >= 5
                        && TryName(parts[0], out symbol)
                        && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out matches)
                        && double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out rate)
                        && int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out gold)
                        && int.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out items))
                    {
                        prizes.Add(new SlotPrize
                        {
                            Symbol = symbol,
                            Matches = Math.Max(0, matches),
                            Rate = Math.Max(0d, rate),
                            Gold = Math.Max(0, gold),
                            Items = Math.Max(0, items),
                        });
                    }
                }
            }
            // A file with no valid prize rows plays the default table, but its stake, item and
            // version lines still apply.
            return prizes.Count != 0 ? prizes.ToArray() : DefaultTable();
        }

        /// <summary>
        /// Tries each symbol index that GoldValue covers and compares its display name without
        /// regard to case. On failure it reports false and sets Coin.
        /// </summary>
        private static bool TryName(string name, out Symbol symbol)
        {
            for (int idx = 0; idx < GoldValue.Length; idx++)
            {
                if (string.Equals(Name((Symbol)idx), name, StringComparison.OrdinalIgnoreCase))
                {
                    symbol = (Symbol)idx;
                    return true;
                }
            }
            symbol = Symbol.Coin;
            return false;
        }

        // The multipliers offered on the selection screen, lowest first.
        internal static readonly int[] Multipliers = new int[] { 1, 5, 10 };

        // The chance that a spin runs the bonus instead, per multiplier.
        internal static readonly double[] BonusChance = new double[] { 0.05, 0.10, 0.15 };

        // How much of a prize survives as the multiplier goes up.
        internal static readonly double[] PrizeScale = new double[] { 1.0 / 3.0, 0.25, 0.25 };

        // Each symbol's worth in fehu.
        internal static readonly int[] RuneLadder = new int[] { 0, 0, 1, 4, 16, 64, 256, 0 };

        /// <summary>
        /// One prefab name per symbol index, used by ToText and FromText as the default item names,
        /// and copied through DefaultPrefabs.
        /// </summary>
        internal static readonly string[] PreferredPrefab = { "Coins", "RM_Ochre", "RM_Fehu", "RM_Uruz", "RM_Ansuz", "RM_Tiwaz", "RM_Sowilo", "Ruby" };
        /// <summary>
        /// Another name list in the same symbol-index order as PreferredPrefab.
        /// </summary>
        internal static readonly string[] PlainPrefab = { "Coins", "Wood", "Stone", "Flint", "Coal", "Bronze", "Iron", "Ruby" };

        // Gold per symbol.
        internal static readonly int[] GoldValue = { 1, 4, 2, 8, 32, 128, 512, 0 };

        // How often each symbol shows on a reel that did not win, so reels
        // skew toward the cheap symbols.
        internal static readonly int[] DisplayWeight = { 300, 250, 180, 130, 85, 40, 15, 30 };
    }
}

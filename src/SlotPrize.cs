namespace BRATAVIK.Huskarl
{
    // One row of the paytable. A struct, so a boosted copy never changes the live table.
    internal struct SlotPrize
    {
        internal Symbol Symbol;

        // 3 for a triple, 2 for a pair, 0 for no match.
        internal int Matches;

        internal double Rate;
        internal int Gold;
        internal int Items;
    }
}

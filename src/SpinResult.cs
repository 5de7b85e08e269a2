namespace BRATAVIK.Huskarl
{
    // What one pull of the lever came to, already scaled by the multiplier.
    internal struct SpinResult
    {
        internal Symbol[] Reels;
        internal SlotPrize Prize;
        internal int Gold;
        internal int Items;
        internal bool IsJackpot;
    }
}

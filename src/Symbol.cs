namespace BRATAVIK.Huskarl
{
    // What a slot reel, a plinko bucket or a marble bet is paid in. The order is
    // the index of every per-symbol array in Slots and SlotArt.
    internal enum Symbol
    {
        Coin,
        Ochre,
        Fehu,
        Uruz,
        Ansuz,
        Tiwaz,
        Sowilo,
        Bonus,
    }
}

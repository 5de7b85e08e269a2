namespace BRATAVIK.Huskarl
{
    // What an NPC stores in its ZDO, and the roles and games it can be given. The key
    // strings are saved with the world: changing one loses every NPC placed before.
    internal static class Keys
    {
        /// <summary>
        /// The ZDO is read and written under these hashes, so each string must keep its exact
        /// spelling and case.
        /// </summary>
        internal static readonly int Role = "bratavik.hk.role".GetStableHashCode();
        internal static readonly int Name = "bratavik.hk.name".GetStableHashCode();
        internal static readonly int Wares = "bratavik.hk.wares".GetStableHashCode();
        internal static readonly int Game = "bratavik.hk.game".GetStableHashCode();
        internal static readonly int Face = "bratavik.hk.face".GetStableHashCode();

        // Lower case: typed roles are lower-cased before they are looked up.
        internal static readonly string[] Roles = { "none", "trader", "gambler", "guise", "banker" };

        /// <summary>
        /// Lower case, as GameLabel and GameBlurb match these exact spellings and send anything
        /// else to the slots.
        /// </summary>
        internal static readonly string[] Games = { "slots", "marbles", "plinko" };

        /// <summary>
        /// Anything not in Roles, null included, reads as None.
        /// </summary>
        internal static string RoleLabel(string role) => role switch
        {
            "trader" => "Trader",
            "gambler" => "Gambler",
            "guise" => "Guise",
            "banker" => "Banker",
            _ => "None"
        };

        // The word after the use key. Null when the role does nothing, so there is no
        // prompt and Use is ignored.
        internal static string RoleVerb(string role) => role switch
        {
            "trader" => "Trade",
            "gambler" => "Gamble",
            "guise" => "Guise",
            "banker" => "Bank",
            _ => null
        };

        // An unknown game runs the slot machine, so it is named as one.
        internal static string GameLabel(string game) => game switch
        {
            "marbles" => "Marbles",
            "plinko" => "Plinko",
            _ => "Slots"
        };

        /// <summary>
        /// Falls back to the slots text, for the same reason as GameLabel.
        /// </summary>
        internal static string GameBlurb(string game) => game switch
        {
            "marbles" => "Back a marble and stake gold, Ochre or runes on the race. First, second and third place pay.",
            "plinko" => "Buy balls with gold, aim a chute and drop them. Each bucket pays what it shows.",
            _ => "Pull the lever for gold, Ochre and runes. Three bonus symbols give free spins."
        };
    }
}

/*
 * Stores a character's model number, hair and beard names, three float settings and four outfit
 * piece names, plus a starting look.
 */
namespace BRATAVIK.Huskarl
{
    //  A character's appearance and outfit.
    internal struct Look
    {
        internal int Model;
        internal string Hair;
        internal string Beard;
        internal float SkinHue;
        internal float HairTone;
        internal float HairLevel;
        internal string Chest;
        internal string Legs;
        internal string Helmet;
        internal string Cape;

        /// <summary>
        /// Default starts with model 0, the rag chest and legs pieces, skin hue and hair tone at
        /// 0.5 and hair level at 0.75.
        /// </summary>
        internal static Look Default()
        {
            return new Look
            {
                Model = 0, Hair = null, Beard = null, SkinHue = 0.5f, HairTone = 0.5f, HairLevel = 0.75f,
                Chest = "ArmorRagsChest", Legs = "ArmorRagsLegs", Helmet = "", Cape = ""
            };
        }
    }
}

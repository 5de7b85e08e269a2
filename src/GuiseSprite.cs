namespace BRATAVIK.Huskarl
{
    // The particle sprite shapes GuiseArt draws, one for each built-in effect.
    internal enum GuiseSprite
    {
        /// <summary>
        /// Each element picks one of these as its Sprite, which GuiseArt.Sprite turns into a
        /// texture.
        /// </summary>
        Flame,
        Crystal,
        Streak,
        Blob,
        Dot
    }
}

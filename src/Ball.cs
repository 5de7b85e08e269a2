namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// One marble's whole state. Plain class, no Unity types, no I/O, so the arena can preview a
    /// fall without spawning anything and so the odds can be measured from a console.
    /// </summary>
    internal sealed class Ball
    {
        internal float X;
        internal float Y;
        internal float VX;
        internal float VY;

        /// <summary>Which column it was dropped from, 0..8.</summary>
        internal int Column;

        internal bool Landed;
        internal bool Scored;

        /// <summary>Which payout pad it came to rest in, 0..8, valid once <see cref="Landed"/> and <see cref="Scored"/>.</summary>
        internal int Bucket;

        /// <summary>Consecutive frames moving slowly. A marble that has genuinely stopped stays stopped; one balanced on the peak of a peg cap is dithering.</summary>
        internal int Still;

        internal int Age;

        /// <summary>Set during a step if this marble was hit hard enough to knock another. Both the arena and the server read it.</summary>
        internal bool Knocked;

        internal float KnockX;
        internal float KnockY;

        /// <summary>Last few positions, for a short coloured tail, oldest first.</summary>
        internal readonly Vec[] Trail = new Vec[12];
        /// <summary>
        /// Number of filled entries in Trail, 0..12; slots at or past it hold nothing yet.
        /// </summary>
        internal int TrailCount;

        /// <summary>Each marble's own rng. The websim gave every marble its own randX and randVX for the same reason: if they shared one, two marbles dropped from the same column landed on the same peg every time.</summary>
        internal System.Random Rng;

        /// <summary>Lowest point reached so far (greatest Y; the screen is flipped). A marble that has not beaten it for a while is balanced against something, not falling.</summary>
        internal float BestY;

        /// <summary>Frames since <see cref="BestY"/> last improved.</summary>
        internal int Stalled;

        /// <summary>
        /// Records the current X and Y into the tail, keeping only the newest 12 positions.
        /// </summary>
        internal void Remember()
        {
            // Until all 12 slots are filled the position is appended and TrailCount grows; after
            // that TrailCount stays at 12.
            if (TrailCount < Trail.Length)
            {
                Trail[TrailCount++] = new Vec(X, Y);
                return;
            }
            // Once full, every entry moves one slot toward the front and the oldest is dropped, so
            // the array stays oldest first with the newest at index 11.
            for (var i = 1; i < Trail.Length; i++) Trail[i - 1] = Trail[i];
            Trail[Trail.Length - 1] = new Vec(X, Y);
        }
    }

    /// <summary>
    /// What <see cref="PlinkoSim.Drop"/> produces for a preview: the path, frame by frame, the pad
    /// it came to rest in, and the frames on which it knocked something. All precomputed, so the
    /// arena plays it back without stepping anything and the odds agree with what is shown.
    /// </summary>
    internal sealed class Fall
    {
        internal Vec[] Path;
        internal int Frames;
        internal int Bucket;
        internal int[] Knocks;
        internal int Column;
    }
}

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// A whole race as <see cref="MarbleSim.Run(int, int, int)"/> recorded it:
    /// every runner's position, spin, impact and node, frame-major
    /// (<see cref="Count"/> runners a frame), and who finished when.
    /// </summary>
    internal sealed class Replay
    {
        internal Course Course;
        internal int Frames;
        internal float Dt;
        internal int Count;
        internal Vec[] Positions;
        internal float[] Spin;
        internal float[] Impact;
        internal int[] Node;

        /// <summary>Slots in the order they finished.</summary>
        internal int[] Finishers;

        /// <summary>Seconds into the race each slot finished, -1 if it never did.</summary>
        internal float[] FinishedAt;

        /// <summary>The frame each charmstone was taken, -1 if it never was.</summary>
        internal int[] CharmTakenAt;

        internal int Backed;

        /// <summary>
        /// Slot 3 of frame 10 with Count 8 is index 10 × 8 + 3 = 83.
        /// </summary>
        internal Vec PositionOf(int slot, int frame) => Positions[At(slot, frame)];
        internal float SpinOf(int slot, int frame) => Spin[At(slot, frame)];
        internal float ImpactOf(int slot, int frame) => Impact[At(slot, frame)];

        // A frame before the start or past the end reads as the first or last.
        internal int At(int slot, int frame)
        {
            // With Frames 100, frame -5 reads frame 0 and frame 250 reads frame 99. Only frame is
            // clamped; slot is used as given.
            frame = frame < 0 ? 0 : (frame >= Frames ? Frames - 1 : frame);
            return frame * Count + slot;
        }
    }

    /// <summary>
    /// One bet on a race. A struct, so a board that has run no race yet reads
    /// it as no race: its <see cref="Replay"/> is null.
    /// </summary>
    internal struct RaceResult
    {
        /// <summary>
        /// Null in a default-constructed result, which is how "no race yet" is recognised.
        /// </summary>
        internal Replay Replay;

        /// <summary>The replay slot each marble colour ran in.</summary>
        internal int[] SlotOf;

        /// <summary>Where the backed marble came, 0 for first.</summary>
        internal int Place;

        /// <summary>What the bet pays back, in the currency staked.</summary>
        internal int Payout;
    }
}

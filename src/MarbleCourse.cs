namespace BRATAVIK.Huskarl
{
    /// <summary>A straight wall from <see cref="A"/> to <see cref="B"/>, in track coordinates.</summary>
    internal struct Seg
    {
        internal Vec A;
        internal Vec B;

        internal Seg(float ax, float ay, float bx, float by)
        {
            A = new Vec(ax, ay);
            B = new Vec(bx, by);
        }
    }

    /// <summary>A round post set out towards one bank.</summary>
    internal struct Peg
    {
        internal Vec At;
        internal float R;
    }

    /// <summary>A hub on the line with <see cref="Blades"/> arms of length
    /// <see cref="R"/>, turning at <see cref="Speed"/> radians a second.</summary>
    internal struct Spinner
    {
        internal Vec At;
        internal float R;
        internal float Speed;
        /// <summary>
        /// Angle in radians at time zero. The blade angle is Phase + Speed * time.
        /// </summary>
        internal float Phase;
        /// <summary>
        /// Arms are spread evenly, 2π / Blades apart.
        /// </summary>
        internal int Blades;
    }

    /// <summary>What a charmstone does. Its value indexes the per-kind arrays.</summary>
    internal enum Charm
    {
        /// <summary>
        /// The order matters. Each value indexes CharmSeconds, so Slipstream lasts 1.5 s,
        /// Featherweight 3 s and Hammer 0.85 s. LayCharms draws kinds from that array's length.
        /// </summary>
        Slipstream,
        Featherweight,
        Hammer,
    }

    /// <summary>A charm laid on the line, taken by the backed runner within <see cref="R"/>.</summary>
    internal struct Charmstone
    {
        internal Vec At;
        internal float R;
        internal Charm Kind;
    }

    /// <summary>A runner's standing pace and the two slow waves it ebbs and flows on.</summary>
    internal struct Form
    {
        /// <summary>
        /// Added to a base pace of 1, within ±FormSpread.
        /// </summary>
        internal float Bias;
        /// <summary>
        /// Radians per second of the two sine waves.
        /// </summary>
        internal float RateA;
        internal float RateB;
        internal float PhaseA;
        internal float PhaseB;
    }

    /// <summary>What the charms are doing to each runner this frame.</summary>
    internal sealed class Spell
    {
        /// <summary>
        /// Boost is extra pace, Glide is 1 while gliding and 0 otherwise, and Stun is seconds left,
        /// counted down each frame.
        /// </summary>
        internal readonly float[] Boost;
        internal readonly float[] Glide;
        internal readonly float[] Stun;

        internal Spell(int runners)
        {
            Boost = new float[runners];
            Glide = new float[runners];
            Stun = new float[runners];
        }
    }

    /// <summary>
    /// One seeded course: the centreline, its walls (the first
    /// <see cref="DrawableWalls"/> are the channel's, the rest the arena's
    /// frame), the obstacles, the starting spots and the drawn extent.
    /// </summary>
    internal sealed class Course
    {
        internal float Width;
        internal float Height;
        internal Vec[] Line;
        internal Seg[] Walls;
        /// <summary>
        /// Walls from this index on are the arena frame and are not drawn.
        /// </summary>
        internal int DrawableWalls;
        internal Peg[] Pegs;
        internal Spinner[] Spinners;
        internal Vec[] Starts;
        /// <summary>
        /// Includes a pad of a marble's diameter beyond the outermost channel edge.
        /// </summary>
        internal float MinX;
        internal float MaxX;
        internal float MinY;
        internal float MaxY;

        /// <summary>None until a backed runner's charms are laid.</summary>
        internal Charmstone[] Charms = new Charmstone[0];

        /// <summary>The node a runner has finished at.</summary>
        internal int LastNode => Line.Length - 1;

        internal float SpanX => MaxX - MinX;
        internal float SpanY => MaxY - MinY;
    }
}

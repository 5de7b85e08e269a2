/*
 * Generates a seeded marble race and simulates it frame by frame into a replay. A seed picks a
 * layout and a centreline. Build turns that line into channel walls, pegs, spinners and start
 * spots. Run optionally lays charmstones for one backed runner, then repeatedly records every
 * runner's state and calls Step. Step drives each runner along the line at its Form-derived pace,
 * resolves walls, pegs, spinners and marble pairs in that order, and finally clamps each runner
 * back into its channel. All randomness comes from System.Random generators seeded from the seed,
 * so a race depends only on the seed, the backed runner and the charm count.
 */
namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// A deterministic marble race: each runner is driven along a shared
    /// centreline at its own pace, with walls, pegs, rotating blades and each
    /// other in the way, all integrated on a fixed timestep so the result is
    /// identical on any machine.
    ///
    /// The course is the centreline offset by <see cref="MarbleSim.ChannelHalf"/>
    /// on each side, with a wall on each edge. Each runner has its own
    /// <see cref="Form"/>, a standing pace plus a slow ebb and flow, and who wins
    /// falls out of that and the collisions along the way.
    ///
    /// A backed runner can pick up charmstones laid along the line: a Slipstream
    /// adds speed for a while, a Featherweight lets it glide with less drag and a
    /// firmer pull to the line, and a Hammer shoves and stuns the runners near it.
    /// </summary>
    internal static class MarbleSim
    {
        /// <summary>
        /// Size of the pack; every per-runner array and the start layout of two rows of Runners / 2
        /// lanes are sized by this count.
        /// </summary>
        internal const int Runners = 10;
        /// <summary>
        /// Fixed step of one sixtieth of a second; every force, damping and timer below is scaled
        /// by it.
        /// </summary>
        internal const float Dt = 1f / 60f;
        /// <summary>
        /// Race cutoff: Run records at most MaxSeconds / Dt frames, about 1800, and runners not at
        /// the last node by then get no finish time.
        /// </summary>
        internal const float MaxSeconds = 30f;

        /// <summary>
        /// Forward acceleration along the line at pace 1; against Drag alone the steady speed is
        /// Drive / Drag, about 95.7 units per second.
        /// </summary>
        private const float Drive = 110f;
        /// <summary>
        /// Share of velocity removed per second, applied as a factor of 1 - Drag * Dt each frame,
        /// about 0.981.
        /// </summary>
        private const float Drag = 1.15f;

        /// <summary>
        /// Marble radius; two marbles touch at 6.4 units, and a marble touches a wall when its
        /// centre comes within 3.2 of it.
        /// </summary>
        private const float Radius = 3.2f;
        /// <summary>
        /// Share of the normal approach speed returned after a bounce, in both Bounce and Collide.
        /// </summary>
        private const float Restitution = 0.34f;
        /// <summary>
        /// Share of the sliding speed along a surface removed at each bounce.
        /// </summary>
        private const float Friction = 0.012f;
        /// <summary>
        /// Speed cap applied after driving and damping; a gliding runner's steady speed would
        /// otherwise go well past it.
        /// </summary>
        private const float MaxSpeed = 150f;

        /// <summary>
        /// Arena size in track units; unit-square layouts are stretched to Width by Height.
        /// </summary>
        internal const float Width = 300f;
        internal const float Height = 190f;

        /// <summary>
        /// Fraction of a full turn that Figure8 and Loop sweep, so their ends stop short of
        /// meeting.
        /// </summary>
        private const float ClosedLap = 0.9f;
        /// <summary>
        /// Frames without reaching a new furthest node before a runner is kicked sideways, a little
        /// under half a second.
        /// </summary>
        private const int StallFrames = 26;
        private const float StallProgress = 0.6f;
        /// <summary>
        /// Amplitude of the form wave in Pace: pace swings by up to 0.3 either side of 1 plus the
        /// bias.
        /// </summary>
        private const float Verve = 0.3f;
        /// <summary>
        /// Runner bias is drawn uniformly within plus or minus this, so standing paces range from
        /// 0.9 to 1.1.
        /// </summary>
        private const float FormSpread = 0.1f;
        /// <summary>
        /// Pace added while a Slipstream is active; 0.52 on top of a pace of 1 raises the steady
        /// speed to about 145.
        /// </summary>
        private const float SlipstreamBoost = 0.52f;
        /// <summary>
        /// Share of Drag removed while gliding: drag falls from 1.15 to 0.46 per second, so speed
        /// is then held mostly by MaxSpeed.
        /// </summary>
        private const float GlideRelief = 0.6f;
        /// <summary>
        /// Multiplier on the centring pull while gliding, turning 7 into 11.9.
        /// </summary>
        private const float GlideGrip = 1.7f;
        /// <summary>
        /// Hammer radius around the backed runner.
        /// </summary>
        private const float HammerReach = 34f;
        /// <summary>
        /// Velocity added to a runner right next to the Hammer, falling linearly to zero at
        /// HammerReach.
        /// </summary>
        private const float HammerShove = 108f;
        /// <summary>
        /// Per-second velocity loss while stunned, applied instead of the forward drive: each frame
        /// keeps 1 - 7/60, about 0.883, of velocity.
        /// </summary>
        private const float StunDamp = 7f;
        /// <summary>
        /// Pickup radius of a charmstone, measured from the backed runner's centre.
        /// </summary>
        private const float CharmReach = 6.5f;
        /// <summary>
        /// Upper bound on charmstones; LayCharms clamps any larger request to this.
        /// </summary>
        internal const int MaxCharms = 3;
        /// <summary>
        /// Distance from the centreline to each channel wall; Contain keeps centres within
        /// ChannelHalf - Radius = 15.8 of the line.
        /// </summary>
        internal const float ChannelHalf = 19f;
        /// <summary>
        /// Spring strength pulling velocity back toward the nearest point of the line, per unit of
        /// offset per second.
        /// </summary>
        private const float Centring = 7f;

        /// <summary>
        /// Centreline maps these values to generators; any value outside the three named cases
        /// falls to Serpentine.
        /// </summary>
        internal enum Layout { Serpentine = 0, Spiral = 1, Figure8 = 2, Loop = 3 }

        // Only these layouts are dealt, in rotation by seed rather than at random.
        private static readonly Layout[] InRotation =
            { Layout.Serpentine, Layout.Figure8, Layout.Loop };

        // Duration of each charm, indexed by its kind.
        private static readonly float[] CharmSeconds = { 1.5f, 3f, 0.85f };

        /// <summary>
        /// Which layout a seed draws from the rotation.
        /// </summary>
        internal static Layout LayoutOf(int seed)
        {
            // The modulo is folded into 0..n-1 so negative seeds also index: seed -4 gives -4 % 3
            // = -1, plus 3 is 2, so Loop; seed 4 gives 1, so Figure8.
            int n = InRotation.Length;
            return InRotation[((seed % n) + n) % n];
        }

        /// <summary>
        /// The centreline for a seed, in track coordinates — the same line
        /// <see cref="Build"/> offsets into a channel and runs the pack along.
        /// Its nodes are what a runner's <see cref="Replay.Node"/> indexes.
        /// </summary>
        internal static Vec[] Centreline(int seed)
        {
            // This generator is consumed only by the layout function; Build and Run create their
            // own generators from the same or derived seeds.
            System.Random rng = new System.Random(seed);
            switch (LayoutOf(seed))
            {
                case Layout.Spiral: return Scale(Spiral(rng));
                case Layout.Figure8: return Scale(Figure8(rng));
                case Layout.Loop: return Scale(Loop(rng));
                default: return Scale(Serpentine(rng));
            }
        }

        /// <summary>
        /// Maps unit-square points into arena coordinates, so (0.5, 0.5) becomes (150, 95).
        /// </summary>
        private static Vec[] Scale(Vec[] unit)
        {
            Vec[] line = new Vec[unit.Length];
            for (int i = 0; i < unit.Length; i++)
            {
                line[i] = new Vec(unit[i].X * Width, unit[i].Y * Height);
            }
            return line;
        }

        /// <summary>
        /// Gap between the arena edge and the outer frame walls laid in Build.
        /// </summary>
        internal const float Margin = 30f;

        /// <summary>
        /// Three wavy rows across the arena, alternating direction, joined by
        /// half-circle turns at the ends.
        /// </summary>
        private static Vec[] Serpentine(System.Random rng)
        {
            System.Collections.Generic.List<Vec> line =
                new System.Collections.Generic.List<Vec>();

            float top = 0.16f;
            // The height from 0.16 to 0.84 is split into three bands of about 0.227, so row
            // centres land near 0.273, 0.5 and 0.727.
            float band = (0.84f - top) / 3f;
            for (int row = 0; row < 3; row++)
            {
                float y = top + band * (row + 0.5f);
                bool rightward = row % 2 == 0;
                float wobble = band * 0.16f;
                // A random phase makes the sine wobble differ per seed; 6.283 is used as a full
                // turn in radians.
                float phase = (float)rng.NextDouble() * 6.283f;
                // 27 points per row, running from x 0.12 to 0.88 in the row's direction.
                for (int i = 0; i <= 26; i++)
                {
                    float t = i / 26f;
                    float x = 0.12f + (rightward ? t : 1f - t) * 0.76f;
                    // Taper is 0 at both ends and 1 in the middle, so the wobble vanishes where a
                    // row meets its turns and the joins stay at the row's centre height.
                    float taper = System.Math.Min(t, 1f - t) * 2f;
                    line.Add(new Vec(x, y + (float)System.Math.Sin(t * 5d + phase) * wobble * taper));
                }

                // The last row ends the line, so only the first two rows get a turn, giving 3 * 27
                // + 2 * 13 = 107 points.
                if (row == 2)
                {
                    break;
                }

                // The turn is centred half a band below the row, at the end the row finished on,
                // with a radius of half a band, so it runs from this row's height to the next
                // row's.
                float turnX = rightward ? 0.88f : 0.12f;
                float turnY = y + band * 0.5f;
                float turnR = band * 0.5f;
                // k runs only from 1 to 13, because k = 0 and k = 14 would repeat the last point
                // of this row and the first point of the next.
                for (int k = 1; k < 14; k++)
                {
                    double a = -System.Math.PI / 2 + System.Math.PI * k / 14d;
                    // Mirrors the half-circle so it bulges right after a rightward row and left
                    // after a leftward one.
                    float side = rightward ? 1f : -1f;
                    line.Add(new Vec(
                        turnX + (float)System.Math.Cos(a) * turnR * side,
                        turnY + (float)System.Math.Sin(a) * turnR));
                }
            }

            return line.ToArray();
        }

        /// <summary>
        /// A spiral winding inwards over 1.6 turns, stretched along x. The
        /// starting angle is seeded so no two spirals match.
        /// </summary>
        private static Vec[] Spiral(System.Random rng)
        {
            System.Collections.Generic.List<Vec> line =
                new System.Collections.Generic.List<Vec>();

            // 91 to 120 points.
            int steps = 90 + rng.Next(30);
            float start = (float)rng.NextDouble() * 6.283f;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                // Radius shrinks linearly from 0.48 to 0.12 of the arena; x is also stretched by
                // 1.15 below.
                float r = 0.48f - t * 0.36f;
                double a = start + t * 1.6f * 6.283;
                line.Add(new Vec(
                    0.5f + (float)System.Math.Cos(a) * r * 1.15f,
                    0.5f + (float)System.Math.Sin(a) * r));
            }

            return line.ToArray();
        }

        /// <summary>A figure eight over most of one lap, its height jittered
        /// per seed.</summary>
        private static Vec[] Figure8(System.Random rng)
        {
            System.Collections.Generic.List<Vec> line =
                new System.Collections.Generic.List<Vec>();

            int steps = 96 + rng.Next(24);
            // Jitter of up to plus or minus 0.03 on the vertical amplitude of 0.3.
            float jitter = ((float)rng.NextDouble() - 0.5f) * 0.06f;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                // Starts at a quarter turn, where sin is 1, so the first point is (0.88, 0.5); y
                // uses twice the angle, which folds the path into an eight.
                double a = 1.5708 + t * 6.283 * ClosedLap;
                line.Add(new Vec(
                    0.5f + (float)System.Math.Sin(a) * 0.38f,
                    0.5f + (float)System.Math.Sin(a * 2) * (0.3f + jitter)));
            }

            return line.ToArray();
        }

        /// <summary>A wide, flat loop over most of one lap whose radius
        /// ripples as it turns.</summary>
        private static Vec[] Loop(System.Random rng)
        {
            System.Collections.Generic.List<Vec> line =
                new System.Collections.Generic.List<Vec>();

            int steps = 80 + rng.Next(24);
            // Radius ripple between 0.02 and 0.06, added to base radii of 0.38 wide and 0.32 tall.
            float amplitude = 0.02f + (float)rng.NextDouble() * 0.04f;
            float phase = (float)rng.NextDouble() * 6.283f;
            for (int i = 0; i <= steps; i++)
            {
                float t = (float)i / steps;
                // Sweeps 0.9 of a turn from a seeded angle, so the loop leaves a gap between its
                // ends.
                double a = phase + t * 6.283 * ClosedLap;
                float rx = 0.38f + (float)System.Math.Sin(a * 3d) * amplitude;
                float ry = 0.32f + (float)System.Math.Cos(a * 2d) * amplitude;
                line.Add(new Vec(
                    0.5f + (float)System.Math.Cos(a) * rx,
                    0.5f + (float)System.Math.Sin(a) * ry));
            }

            return line.ToArray();
        }

        /// <summary>
        /// Turns a seed into a course: channel walls around the centreline, an outer frame,
        /// obstacles and start positions. Obstacle and start draws come from one generator in a
        /// fixed order, so reordering any draw below changes every later course detail for all
        /// seeds.
        /// </summary>
        internal static Course Build(int seed)
        {
            System.Random rng = new System.Random(seed);

            Vec[] line = Centreline(seed);

            System.Collections.Generic.List<Seg> walls = new System.Collections.Generic.List<Seg>();
            System.Collections.Generic.List<Peg> pegs = new System.Collections.Generic.List<Peg>();
            System.Collections.Generic.List<Spinner> spinners = new System.Collections.Generic.List<Spinner>();

            // Where the line crosses itself, no wall is laid near the crossing,
            // so both passes through it stay open.
            Vec[] crossings = Crossings(line);

            // The channel is ChannelHalf either side of the line, with a wall
            // along each side.
            Vec[] outer = new Vec[line.Length];
            // Each vertex is pushed along its averaged normal, so the two offset polylines share
            // the line's vertex count and pair up index by index.
            Vec[] inner = new Vec[line.Length];
            for (int i = 0; i < line.Length; i++)
            {
                Vec n = PointNormal(line, i);
                outer[i] = line[i] + n * ChannelHalf;
                inner[i] = line[i] - n * ChannelHalf;
            }
            for (int i = 0; i < line.Length - 1; i++)
            {
                // A segment is skipped when its midpoint lies within 1.9 * 19, about 36.1 units,
                // of any self-crossing, which removes both walls of both passes near it.
                if (AtACrossing(crossings, (line[i] + line[i + 1]) * 0.5f, ChannelHalf))
                {
                    continue;
                }
                walls.Add(new Seg(outer[i].X, outer[i].Y, outer[i + 1].X, outer[i + 1].Y));
                walls.Add(new Seg(inner[i].X, inner[i].Y, inner[i + 1].X, inner[i + 1].Y));
            }

            // The start of the channel is capped by a straight wall joining its
            // two sides.
            Vec leadOut = Across(line, 0);
            // Only the start is capped; this method lays no wall closing the far end of the
            // channel.
            walls.Add(new Seg(
                line[0].X + leadOut.X * ChannelHalf,
                line[0].Y + leadOut.Y * ChannelHalf,
                line[0].X - leadOut.X * ChannelHalf,
                line[0].Y - leadOut.Y * ChannelHalf));

            // Walls before this index are the channel walls and the start cap; the four frame
            // walls appended next come after it.
            int drawableWalls = walls.Count;

            // A frame around the arena so nothing is ever outside the world.
            float b = Margin;
            // Frame walls sit Margin (30) outside the arena on all four sides.
            walls.Add(new Seg(-b, -b, Width + b, -b));
            walls.Add(new Seg(-b, Height + b, Width + b, Height + b));
            walls.Add(new Seg(-b, -b, -b, Height + b));
            walls.Add(new Seg(Width + b, -b, Width + b, Height + b));

            // 7 to 10 obstacles.
            int obstacleCount = 7 + rng.Next(4);
            for (int i = 0; i < obstacleCount; i++)
            {
                // Obstacles go on the channel centreline, spread along the line
                // and kept off the start.
                float f = 0.1f + (i + (float)rng.NextDouble() * 0.6f) / obstacleCount * 0.8f;
                // f lies between 0.1 and just under 0.9. With count 8, i = 3 and a draw of 0.5, f
                // is 0.1 + 3.3 / 8 * 0.8 = 0.43, i.e. 43 percent through the nodes. Clamping to
                // Length - 2 keeps seg + 1 a valid index.
                int seg = System.Math.Min(line.Length - 2, (int)(f * (line.Length - 1)));
                Vec on = line[seg];
                Vec along = line[seg + 1] - on;
                float len = along.Length;
                // A zero-length segment has no direction, so that obstacle is dropped rather than
                // placed.
                if (len < 0.0001f)
                {
                    continue;
                }
                // Unit normal to the segment, used to offset pegs toward a bank.
                Vec across = new Vec(-along.Y / len, along.X / len);

                // Either a spinner on the line, or a peg set out towards one bank.
                int kind = rng.Next(100);
                // Roughly 42 in 100 obstacles become spinners and the rest pegs.
                if (kind < 42)
                {
                    // A blade of 17.08 pivots on the centreline, so the blades sweep nearly the
                    // whole 38-wide channel. Speed is 1.8 to 4.2 radians per second in either
                    // direction, with 3 or 4 blades.
                    spinners.Add(new Spinner
                    {
                        At = on,
                        R = 17.08f,
                        Speed = (1.8f + (float)rng.NextDouble() * 2.4f) * (rng.Next(2) == 0 ? 1f : -1f),
                        Phase = (float)rng.NextDouble() * 6.283f,
                        Blades = 3 + rng.Next(2),
                    });
                }
                else
                {
                    // The peg centre sits 15.4 units to one side; with radius 3.6 its far edge is
                    // at 19, right on the wall, which leaves the other side of the channel open.
                    float slide = (rng.Next(2) == 0 ? 1f : -1f) * (7.7f + 7.7f);
                    pegs.Add(new Peg
                    {
                        At = new Vec(on.X + across.X * slide,
                                     on.Y + across.Y * slide),
                        R = 3.6f,
                    });
                }
            }

            Vec[] starts = new Vec[Runners];
            // Runners are spread across the channel a short way down the line,
            // in a shuffled order, in two rows so that neighbours do not overlap.
            int lanes = Runners / 2;
            // Five lanes over 29.6 units give a lane gap of 7.4, wider than a marble's 6.4
            // diameter; the two rows are 7.04 apart along the line.
            float gap = 14.8f * 2f / (lanes - 1);
            float spacing = Radius * 2.2f;
            int[] order = new int[Runners];
            for (int i = 0; i < Runners; i++)
            {
                order[i] = i;
            }
            // Fisher–Yates shuffle of runner indices, drawn from the same generator after the
            // obstacles.
            for (int i = Runners - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                int swap = order[i];
                order[i] = order[j];
                order[j] = swap;
            }
            // Runner rank takes start slot id. Ids 0 to 4 fill the front row at 9.6 along the line
            // and ids 5 to 9 the back row at 16.64; within a row, lane 0 sits at offset -14.8 and
            // lane 4 at +14.8.
            for (int rank = 0; rank < Runners; rank++)
            {
                int id = order[rank];
                int track = id / lanes;
                int lane = id % lanes;
                // Placement is by arc length rather than by node, so start spacing does not depend
                // on how densely the layout samples the line.
                AlongBy(line, 9.6f + track * spacing, out Vec at, out Vec across);
                float offset = (lane - (lanes - 1) / 2f) * gap;
                starts[rank] = at + across * offset;
            }

            // The drawn extent of the channel, with a marble's width to spare.
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;
            foreach (Vec edge in outer)
            {
                minX = System.Math.Min(minX, edge.X);
                maxX = System.Math.Max(maxX, edge.X);
                minY = System.Math.Min(minY, edge.Y);
                maxY = System.Math.Max(maxY, edge.Y);
            }
            foreach (Vec edge in inner)
            {
                minX = System.Math.Min(minX, edge.X);
                maxX = System.Math.Max(maxX, edge.X);
                minY = System.Math.Min(minY, edge.Y);
                maxY = System.Math.Max(maxY, edge.Y);
            }
            // One marble diameter, 6.4, of padding around the extent of both channel edges;
            // obstacles and frame walls are not part of this box.
            float pad = Radius * 2f;

            // Walls keep the order channel walls, start cap, then frame, and DrawableWalls marks
            // the split.
            return new Course { Width = Width, Height = Height, Line = line, Walls = walls.ToArray(), DrawableWalls = drawableWalls, Pegs = pegs.ToArray(), Spinners = spinners.ToArray(), Starts = starts, MinX = minX - pad, MaxX = maxX + pad, MinY = minY - pad, MaxY = maxY + pad };
        }

        internal static Replay Run(int seed)
        {
            // With no backed runner and no charms, the pickup block in Run is skipped entirely.
            return Run(seed, -1, 0);
        }

        /// <summary>
        /// Runs the race for a seed and records every frame. When a runner is
        /// backed and charms are asked for, charmstones are laid along the line
        /// and only the backed runner can take them.
        /// </summary>
        internal static Replay Run(int seed, int backed, int charms)
        {
            // Build depends only on the seed, so this course matches any other Build(seed) apart
            // from the charms laid below.
            Course course = Build(seed);
            // An out-of-range backed index or a charm count of zero leaves the course's charms as
            // Build left them.
            if (backed >= 0 && backed < Runners && charms > 0)
            {
                course.Charms = LayCharms(course, charms, seed);
            }

            Vec[] position = new Vec[Runners];
            Vec[] velocity = new Vec[Runners];
            // done flips once a runner reaches the last node; every pass in Step skips finished
            // runners, which freezes them.
            bool[] done = new bool[Runners];
            // Current node per runner; it only ever advances, since NearestNode searches forward
            // from it.
            int[] node = new int[Runners];
            // stalled counts frames since furthest, the highest node reached, last grew.
            int[] stalled = new int[Runners];
            int[] furthest = new int[Runners];
            // Accumulated rolling angle, recorded for rendering.
            float[] spin = new float[Runners];
            Form[] form = new Form[Runners];
            // Finish time in seconds, left at -1 for runners that never finish.
            float[] finishedAt = new float[Runners];
            System.Collections.Generic.List<int> finishers = new System.Collections.Generic.List<int>();

            for (int i = 0; i < Runners; i++)
            {
                position[i] = course.Starts[i];
                finishedAt[i] = -1f;
            }

            // A separate stream from the course generator, so starting velocities and forms do not
            // shift when course draws change.
            System.Random rng = new System.Random(seed ^ 11422);
            for (int i = 0; i < Runners; i++)
            {
                // Initial velocity of up to plus or minus 4 per axis, which breaks the symmetry at
                // the start.
                velocity[i] = new Vec(((float)rng.NextDouble() - 0.5f) * 8f, ((float)rng.NextDouble() - 0.5f) * 8f);
            }
            for (int i = 0; i < Runners; i++)
            {
                // RateA runs 0.7 to 2.1 and RateB 0.9 to 2.7 radians per second, with random
                // phases; the two sines beat against each other, so pace surges at irregular
                // times.
                form[i] = new Form
                {
                    Bias = ((float)rng.NextDouble() - 0.5f) * 2f * FormSpread,
                    RateA = 0.7f + (float)rng.NextDouble() * 1.4f,
                    RateB = 0.9f + (float)rng.NextDouble() * 1.8f,
                    PhaseA = (float)rng.NextDouble() * 6.283f,
                    PhaseB = (float)rng.NextDouble() * 6.283f,
                };
            }

            int frames = (int)(MaxSeconds / Dt);
            // Flat buffers of frames by Runners: runner i in frame f is stored at index f *
            // Runners + i.
            System.Collections.Generic.List<Vec> positions = new System.Collections.Generic.List<Vec>(frames * Runners);
            System.Collections.Generic.List<float> spins = new System.Collections.Generic.List<float>(frames * Runners);
            System.Collections.Generic.List<float> impacts = new System.Collections.Generic.List<float>(frames * Runners);
            System.Collections.Generic.List<int> nodes = new System.Collections.Generic.List<int>(frames * Runners);
            // Per-runner velocity change from contacts in the last Step; it is recorded one frame
            // behind.
            float[] hit = new float[Runners];
            // Number of frames actually stored, which is less than frames when everyone finishes
            // early.
            int recorded = 0;

            // Holds per-runner Boost, Glide and Stun values read by Step; here only the backed
            // runner's Boost and Glide are written.
            Spell spell = new Spell(Runners);
            // Frame on which each charm was taken, or -1 if it never was.
            int[] taken = new int[course.Charms.Length];
            for (int i = 0; i < taken.Length; i++)
            {
                taken[i] = -1;
            }
            // Boost and glide end times in race seconds, shared by every charm the backed runner
            // takes.
            float boostUntil = -1f;
            float boostAmount = 0f;
            float glideUntil = -1f;

            for (int frame = 0; frame < frames; frame++)
            {
                // State is recorded before stepping, so frame 0 holds the start positions and the
                // last stored frame is the state before the final step.
                recorded++;
                for (int i = 0; i < Runners; i++)
                {
                    positions.Add(position[i]);
                    spins.Add(spin[i]);
                    impacts.Add(hit[i]);
                    nodes.Add(node[i]);
                }

                // Race time at the start of this frame.
                float time = frame * Dt;
                if (backed >= 0 && backed < Runners)
                {
                    // Pickup uses positions from the end of the previous step; when several charms
                    // are within reach in the same frame, all of them fire in this loop in index
                    // order.
                    for (int c = 0; c < course.Charms.Length; c++)
                    {
                        if (taken[c] >= 0)
                        {
                            continue;
                        }
                        Charmstone stone = course.Charms[c];
                        float dx = position[backed].X - stone.At.X;
                        float dy = position[backed].Y - stone.At.Y;
                        // Squared distance is compared with squared reach, so a CharmReach of 6.5
                        // accepts any centre within 42.25 squared units.
                        if (dx * dx + dy * dy > stone.R * stone.R)
                        {
                            continue;
                        }
                        taken[c] = frame;
                        Fire(stone, backed, time, position, velocity, done, spell, ref boostUntil, ref boostAmount, ref glideUntil);
                    }

                    // Recomputed every frame from the end times, so an effect switches off by
                    // itself once its time has passed.
                    spell.Boost[backed] = time < boostUntil ? boostAmount : 0f;
                    spell.Glide[backed] = time < glideUntil ? 1f : 0f;
                    // Clears the amount once the boost has lapsed, so a later Slipstream sets it
                    // afresh in Fire.
                    if (time >= boostUntil)
                    {
                        boostAmount = 0f;
                    }
                }

                for (int i = 0; i < Runners; i++)
                {
                    // Stun counts down here, before Step, so a fresh stun of s seconds lasts about
                    // s * 60 frames; a value that dips below zero counts as not stunned in Step.
                    if (spell.Stun[i] > 0f)
                    {
                        spell.Stun[i] -= Dt;
                    }
                }

                Step(course, position, velocity, done, node, stalled, furthest, spin, hit, form, spell, time);

                for (int i = 0; i < Runners; i++)
                {
                    // Finish is judged on the node after the step; runners finishing in the same
                    // frame are added in index order.
                    if (!done[i] && node[i] >= course.LastNode)
                    {
                        done[i] = true;
                        // Uses the frame's start time, so a runner crossing during frame 300 is
                        // timed at 5.0 s.
                        finishedAt[i] = frame * Dt;
                        finishers.Add(i);
                    }
                }

                // Recording stops early once every runner has finished; otherwise the loop runs to
                // the time limit.
                if (finishers.Count >= Runners)
                {
                    break;
                }
            }

            // Finishers lists runners in finishing order; runners missing from it never reached
            // the last node.
            return new Replay
            {
                Course = course,
                Frames = recorded,
                Dt = Dt,
                Positions = positions.ToArray(),
                Spin = spins.ToArray(),
                Impact = impacts.ToArray(),
                Node = nodes.ToArray(),
                Count = Runners,
                Finishers = finishers.ToArray(),
                FinishedAt = finishedAt,
                CharmTakenAt = taken,
                Backed = backed,
            };
        }

        internal static float BoostOf(Charm kind)
        {
            // Only Slipstream carries a pace boost; other kinds report 0.
            return kind != Charm.Slipstream ? 0f : SlipstreamBoost;
        }

        internal static float SecondsOf(Charm kind)
        {
            // Indexes CharmSeconds by the enum's integer value, so any kind passed here must have
            // a value from 0 to 2.
            return CharmSeconds[(int)kind];
        }

        internal static float ReachOf(Charm kind)
        {
            // Only the Hammer has an area of effect; other kinds report 0.
            return kind != Charm.Hammer ? 0f : HammerReach;
        }

        internal static string NameOf(Charm kind)
        {
            // Any kind other than Featherweight and Hammer is named Slipstream.
            switch (kind)
            {
                case Charm.Featherweight: return "FEATHERWEIGHT";
                case Charm.Hammer: return "HAMMER";
                default: return "SLIPSTREAM";
            }
        }

        internal static string EffectOf(Charm kind)
        {
            // Invariant culture keeps the decimal point a dot whatever the machine's locale, for
            // example "3.0".
            string seconds = SecondsOf(kind).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture);
            switch (kind)
            {
                case Charm.Featherweight:
                    return "Nothing slows it for " + seconds + "s";
                case Charm.Hammer:
                    return "Smashes the pack aside and stuns them";
                default:
                    // 0.52 * 100 rounds to 52, giving "+52% speed for " followed by the kind's
                    // duration.
                    int percent = (int)System.Math.Round(SlipstreamBoost * 100f);
                    return "+" + percent.ToString(System.Globalization.CultureInfo.InvariantCulture) + "% speed for " + seconds + "s";
            }
        }

        /// <summary>
        /// Up to <see cref="MaxCharms"/> charmstones, spread evenly along the
        /// middle of the line, each of a seeded kind.
        /// </summary>
        private static Charmstone[] LayCharms(Course course, int count, int seed)
        {
            // A course without a line, or a non-positive count, gives no charms.
            if (course?.Line == null || count <= 0)
            {
                return new Charmstone[0];
            }

            count = count > MaxCharms ? MaxCharms : count;
            Charmstone[] charms = new Charmstone[count];
            // Own stream, so charm kinds do not disturb the course or pace draws.
            System.Random rng = new System.Random(seed ^ 23626);
            int length = course.Line.Length;
            for (int i = 0; i < count; i++)
            {
                // Charms sit at the middle of equal slices of the 25 to 80 percent stretch; with
                // count 3 the fractions are about 0.342, 0.525 and 0.708 of the node range. The
                // clamps keep them off the first and last nodes.
                int at = (int)((0.25f + 0.55f * ((i + 0.5f) / count)) * (length - 1));
                if (at < 1)
                {
                    at = 1;
                }
                if (at > length - 2)
                {
                    at = length - 2;
                }
                // Kind is drawn uniformly over the first three enum values.
                charms[i] = new Charmstone
                {
                    At = course.Line[at],
                    R = CharmReach,
                    Kind = (Charm)rng.Next(CharmSeconds.Length),
                };
            }
            return charms;
        }

        /// <summary>
        /// Applies a taken charm. Timed charms only push out the shared end times and keep the
        /// larger boost, so a second Slipstream taken while one runs does not add boosts but ends
        /// at the later time. The Hammer acts at once on the other runners' velocities and stun
        /// timers.
        /// </summary>
        private static void Fire(Charmstone charm, int backed, float time, Vec[] position, Vec[] velocity, bool[] done, Spell spell, ref float boostUntil, ref float boostAmount, ref float glideUntil)
        {
            float until = time + SecondsOf(charm.Kind);
            switch (charm.Kind)
            {
                case Charm.Slipstream:
                    float boost = BoostOf(charm.Kind);
                    if (boost > boostAmount)
                    {
                        boostAmount = boost;
                    }
                    if (until > boostUntil)
                    {
                        boostUntil = until;
                    }
                    break;
                case Charm.Featherweight:
                    if (until > glideUntil)
                    {
                        glideUntil = until;
                    }
                    break;
                default:
                    // Shove every other running marble within reach away from
                    // the backed one, harder and longer the closer it is.
                    for (int i = 0; i < position.Length; i++)
                    {
                        // The backed runner and finished runners are never shoved.
                        if (i == backed || done[i])
                        {
                            continue;
                        }
                        float dx = position[i].X - position[backed].X;
                        float dy = position[i].Y - position[backed].Y;
                        float dist = (float)System.Math.Sqrt(dx * dx + dy * dy);
                        if (dist > HammerReach)
                        {
                            continue;
                        }
                        // A runner exactly on top of the backed one is pushed along (0, -1).
                        Vec away = dist < 0.001f ? new Vec(0f, -1f) : new Vec(dx / dist, dy / dist);
                        // Linear falloff: at 17 units, half of HammerReach, falloff is 0.5, giving
                        // a shove of 54 and a stun of half the Hammer's duration.
                        float falloff = 1f - dist / HammerReach;
                        velocity[i] = velocity[i] + away * (HammerShove * falloff);
                        float stun = SecondsOf(charm.Kind) * falloff;
                        // Stuns do not stack; a runner keeps whichever remaining stun is longer.
                        if (stun > spell.Stun[i])
                        {
                            spell.Stun[i] = stun;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Pace multiplier for the forward drive of one runner at a given time.
        /// </summary>
        private static float Pace(Form form, float time, float boost)
        {
            // The average of two sines, so wave stays within -1 to 1.
            float wave = (float)(System.Math.Sin(time * form.RateA + form.PhaseA) + System.Math.Sin(time * form.RateB + form.PhaseB)) * 0.5f;
            // Unboosted pace lies from 0.6 to 1.4: 1, plus a bias of up to 0.1, plus up to 0.3 of
            // wave; a Slipstream adds 0.52 on top.
            return 1f + form.Bias + Verve * wave + boost;
        }

        /// <summary>
        /// Advances all runners one Dt in four passes: drive and integrate, then walls, pegs and
        /// spinners, then marble pairs, then containment. Each pass sees the results of the one
        /// before, and containment runs last so no runner ends the frame outside its channel. hit
        /// ends up as the velocity change caused by the last three passes.
        /// </summary>
        private static void Step(Course course, Vec[] position, Vec[] velocity, bool[] done, int[] node, int[] stalled, int[] furthest, float[] spin, float[] hit, Form[] form, Spell spell, float time)
        {
            // Per-runner velocity after integration, before any contact.
            Vec[] before = new Vec[Runners];
            for (int i = 0; i < Runners; i++)
            {
                if (done[i])
                {
                    hit[i] = 0f;
                    continue;
                }

                // The node is updated before the drive, so the heading and centring below use this
                // frame's node.
                node[i] = NearestNode(course.Line, position[i], node[i]);
                // Only a new furthest node resets the stall count; moving back and forth among
                // nodes already reached keeps it counting.
                if (node[i] > furthest[i])
                {
                    furthest[i] = node[i];
                    stalled[i] = 0;
                }
                else
                {
                    stalled[i]++;
                }

                // A runner that has made no progress for a while is kicked
                // sideways across the line.
                if (stalled[i] > StallFrames)
                {
                    stalled[i] = 0;
                    // Direction alternates by runner index and every quarter second, so
                    // neighbouring indices stuck at once kick opposite ways and a runner stuck
                    // twice may kick the other way.
                    float kick = (i + (int)(time * 4f)) % 2 == 0 ? 22f : -22f;
                    // The kick adds 22 units per second across the line at the runner's node.
                    velocity[i] = velocity[i] + Across(course.Line, node[i]) * kick;
                }

                // Spell may be null here, in which case no stun, glide or boost applies.
                bool stunned = spell != null && spell.Stun[i] > 0f;
                bool gliding = spell != null && spell.Glide[i] > 0f;
                Vec along = Along(course.Line, node[i]);
                if (stunned)
                {
                    // A stunned runner gets no drive and loses about 11.7 percent of its velocity
                    // per frame, on top of normal drag.
                    velocity[i] = velocity[i] * (1f - StunDamp * Dt);
                }
                else
                {
                    // Drive adds 110 * pace / 60 per frame along the segment leaving the current
                    // node, about 1.83 at pace 1.
                    velocity[i] = velocity[i] + along * (Drive * Pace(form[i], time, spell == null ? 0f : spell.Boost[i]) * Dt);
                }

                Vec off = OffsetFromLine(course.Line, node[i], position[i]);
                // Spring toward the line: a runner 10 units off loses 70 / 60, about 1.17, of
                // velocity toward that side each frame, or about 1.98 while gliding.
                velocity[i] = velocity[i] - off * (Centring * (gliding ? GlideGrip : 1f) * Dt);
                // Normal drag keeps 1 - 1.15 / 60 of velocity each frame; gliding keeps 1 - 0.46 /
                // 60.
                velocity[i] = velocity[i] * (1f - Drag * (gliding ? 1f - GlideRelief : 1f) * Dt);

                // Speed is measured before the cap, and this value also drives the spin below.
                float speed = velocity[i].Length;
                if (speed > MaxSpeed)
                {
                    velocity[i] = velocity[i] * (MaxSpeed / speed);
                }
                // Semi-implicit Euler: position moves by the already updated velocity.
                position[i] = position[i] + velocity[i] * Dt;
                // Rolling without slipping: the angle grows by distance travelled over radius.
                spin[i] += speed * Dt / Radius;
                before[i] = velocity[i];
            }

            for (int i = 0; i < Runners; i++)
            {
                if (done[i])
                {
                    continue;
                }

                // Every wall is tested, frame walls included, and a runner may be pushed by
                // several walls in one frame.
                foreach (Seg wall in course.Walls)
                {
                    // A bounding-box reject before the exact closest-point test.
                    if (FarFrom(wall, position[i]))
                    {
                        continue;
                    }
                    // Walls are static, so their contact velocity is zero.
                    Bounce(ref position[i], ref velocity[i], Closest(wall, position[i]), Vec0);
                }

                foreach (Peg peg in course.Pegs)
                {
                    float dx = position[i].X - peg.At.X;
                    float dy = position[i].Y - peg.At.Y;
                    // Peg contact distance is 3.2 + 3.6 = 6.8.
                    float reach = Radius + peg.R;
                    if (dx * dx + dy * dy > reach * reach)
                    {
                        continue;
                    }
                    // Passing the peg radius as extra makes Bounce use the same 6.8 limit,
                    // measured from the peg centre.
                    Bounce(ref position[i], ref velocity[i], peg.At, Vec0, peg.R);
                }

                foreach (Spinner spinner in course.Spinners)
                {
                    HitSpinner(spinner, time, ref position[i], ref velocity[i]);
                }
            }

            // Each unordered pair is resolved once, in index order, so a later pair sees positions
            // already moved by earlier ones.
            for (int i = 0; i < Runners; i++)
            {
                if (done[i])
                {
                    continue;
                }
                for (int j = i + 1; j < Runners; j++)
                {
                    if (!done[j])
                    {
                        Collide(ref position[i], ref velocity[i], ref position[j], ref velocity[j]);
                    }
                }
            }

            for (int i = 0; i < Runners; i++)
            {
                if (done[i])
                {
                    hit[i] = 0f;
                    continue;
                }
                // Containment overrides anything earlier in the frame that left a runner more than
                // 15.8 from the line.
                Contain(course.Line, node[i], ref position[i], ref velocity[i]);
                // Covers Contain's clamp as well as the bounces, so the recorded impact is the
                // total velocity change since integration.
                hit[i] = (velocity[i] - before[i]).Length;
            }
        }

        /// <summary>
        /// Every place the centreline's polyline crosses itself. Nearby pairs
        /// (j within 5 of i) are skipped: they share ground by construction.
        /// </summary>
        private static Vec[] Crossings(Vec[] line)
        {
            // Every intersection point found; a line may cross itself more than once.
            System.Collections.Generic.List<Vec> found = new System.Collections.Generic.List<Vec>();

            for (int i = 0; i < line.Length - 1; i++)
            {
                // j starts at i + 6, so segments that share or nearly share vertices are never
                // tested against each other.
                for (int j = i + 6; j < line.Length - 1; j++)
                {
                    Vec hit;
                    // Each crossing is found once, from the pair with the smaller index first.
                    if (Meet(line[i], line[i + 1], line[j], line[j + 1], out hit))
                    {
                        found.Add(hit);
                    }
                }
            }

            return found.ToArray();
        }

        /// <summary>
        /// A runner's offset from the nearest point on the line, searched over
        /// the sub-segments around its node.
        /// </summary>
        private static Vec OffsetFromLine(Vec[] line, int node, Vec at)
        {
            // Covers segments node - 1 through node + 2, up to four, clamped to the line's ends.
            int near = System.Math.Max(0, node - 1);
            int far = System.Math.Min(line.Length - 2, node + 2);
            Vec closest = line[near];
            float best = float.MaxValue;
            // The result points from the nearest line point to the runner, so subtracting a
            // multiple of it from velocity pulls the runner toward the line.
            for (int i = near; i <= far; i++)
            {
                Vec c = Closest(new Seg(line[i].X, line[i].Y, line[i + 1].X, line[i + 1].Y), at);
                Vec off = at - c;
                float d = off.X * off.X + off.Y * off.Y;
                if (d < best)
                {
                    best = d;
                    closest = c;
                }
            }
            return at - closest;
        }

        /// <summary>
        /// Hold the runner inside its channel, measured perpendicularly off the
        /// nearest sub-segment. The search is bounded to a few sub-segments
        /// either side of <paramref name="node"/>, so a part of the line that
        /// passes close by further along cannot pull the runner onto it.
        /// </summary>
        private static void Contain(Vec[] line, int node, ref Vec p, ref Vec v)
        {
            // Half the channel, less the marble's radius.
            float limit = ChannelHalf - Radius;
            // A slightly wider window than OffsetFromLine, node - 2 through node + 3.
            int from = System.Math.Max(0, node - 2);
            int to = System.Math.Min(line.Length - 2, node + 3);
            // at starts as the runner's own position and is replaced on the first segment, since
            // best begins at MaxValue.
            Vec at = new Vec(p.X, p.Y);
            float best = float.MaxValue;
            for (int i = from; i <= to; i++)
            {
                Vec c = Closest(new Seg(line[i].X, line[i].Y, line[i + 1].X, line[i + 1].Y), p);
                Vec off = p - c;
                float d = off.X * off.X + off.Y * off.Y;
                if (d < best)
                {
                    best = d;
                    at = c;
                }
            }

            float distance = (float)System.Math.Sqrt(best);
            // Inside the limit nothing changes; a distance near zero is skipped because it has no
            // direction.
            if (distance <= limit || distance < 0.0001f)
            {
                return;
            }

            Vec across = (p - at) * (1f / distance);
            // Places the centre exactly at the limit in the same direction, so a runner 18 off
            // ends up 15.8 off.
            p = at + across * limit;

            float outward = Vec.Dot(v, across);
            // Only outward velocity is removed, with no bounce, so the runner slides along the
            // channel edge.
            if (outward > 0f)
            {
                v -= across * outward;
            }
        }

        /// <summary>
        /// The point a given arc length along the line, and the normal across
        /// the line there.
        /// </summary>
        private static void AlongBy(Vec[] line, float distance, out Vec at, out Vec across)
        {
            // Defaults kept when the line is shorter than distance: the first point and the first
            // segment's normal.
            at = line[0];
            across = NormalOf(line[0], line[1]);

            float walked = 0f;
            for (int i = 0; i < line.Length - 1; i++)
            {
                float seg = (line[i + 1] - line[i]).Length;
                // Walks segment lengths until the running total reaches distance, then
                // interpolates within that segment.
                if (walked + seg >= distance)
                {
                    // A zero-length segment puts the point at its start.
                    float into = seg > 0.0001f ? (distance - walked) / seg : 0f;
                    at = line[i] + (line[i + 1] - line[i]) * into;
                    across = NormalOf(line[i], line[i + 1]);
                    return;
                }
                walked += seg;
            }
        }

        /// <summary>The normal at a vertex, averaged over the sub-segments
        /// either side of <paramref name="index"/>.</summary>
        private static Vec PointNormal(Vec[] line, int index)
        {
            // Sums the unit normals of the segments before and after the vertex; the ends of the
            // line use their single segment.
            Vec sum = new Vec(0f, 0f);
            if (index > 0)
            {
                sum += NormalOf(line[index - 1], line[index]);
            }
            if (index < line.Length - 1)
            {
                sum += NormalOf(line[index], line[index + 1]);
            }

            // Where the line doubles straight back, the two normals cancel, and the incoming
            // segment's normal is used instead.
            float f = sum.Length;
            if (f > 0.0001f)
            {
                return sum * (1f / f);
            }
            return index > 0 ? NormalOf(line[index - 1], line[index]) : new Vec(0f, 1f);
        }

        private static Vec NormalOf(Vec a, Vec b)
        {
            Vec d = b - a;
            float f = d.Length;
            // Rotates the direction from a to b a quarter turn; a zero-length segment gives (0,
            // 1).
            return f > 0.0001f ? new Vec(-d.Y / f, d.X / f) : new Vec(0f, 1f);
        }

        // Whether a point lies within 1.9 channel half-widths of any crossing.
        private static bool AtACrossing(Vec[] crossings, Vec at, float half)
        {
            // Compared squared: with ChannelHalf 19 the reach is 36.1, about 1303 squared.
            float reach = half * 1.9f * (half * 1.9f);
            foreach (Vec c in crossings)
            {
                Vec off = c - at;
                if (off.X * off.X + off.Y * off.Y < reach)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Where two segments cross (parameters inside both).</summary>
        private static bool Meet(Vec a, Vec b, Vec c, Vec d, out Vec at)
        {
            // at stays zero when the segments do not meet.
            at = new Vec(0f, 0f);

            Vec r = b - a;
            Vec s = d - c;
            // Cross product of the two directions; near zero means parallel or collinear, which
            // counts as no crossing.
            float denom = r.X * s.Y - r.Y * s.X;
            if (System.Math.Abs(denom) < 0.00001f)
            {
                return false;
            }

            Vec ac = c - a;
            // t and u are the positions of the infinite lines' intersection along ab and cd; both
            // lie in 0 to 1 only when the segments themselves cross.
            float t = (ac.X * s.Y - ac.Y * s.X) / denom;
            float u = (ac.X * r.Y - ac.Y * r.X) / denom;
            if (t < 0f || t > 1f || u < 0f || u > 1f)
            {
                return false;
            }

            at = a + r * t;
            return true;
        }

        // Searched forward only, a few nodes ahead of the runner's last node,
        // so a line that loops back near itself cannot move a runner's node
        // backwards or far ahead.
        private static int NearestNode(Vec[] line, Vec at, int from)
        {
            // Starts at the current node, so if no closer node turns up the node stays unchanged.
            int best = from;
            float bestDist = float.MaxValue;

            // A window of up to nine nodes, from through from + 8, clamped at the last node.
            int end = System.Math.Min(line.Length - 1, from + 8);
            for (int i = from; i <= end; i++)
            {
                Vec d = line[i] - at;
                float dist = d.X * d.X + d.Y * d.Y;
                // Strictly less, so on a tie the earlier node wins.
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = i;
                }
            }

            return best;
        }

        private static Vec Along(Vec[] line, int node)
        {
            // The last node reuses the final segment's direction.
            int i = System.Math.Min(node, line.Length - 2);
            Vec d = line[i + 1] - line[i];
            float len = d.Length;
            // A zero-length segment yields (1, 0).
            return len > 0.0001f ? d * (1f / len) : new Vec(1f, 0f);
        }

        /// <summary>
        /// Which way is left across the heading at a node.
        /// </summary>
        private static Vec Across(Vec[] line, int node)
        {
            // The heading rotated a quarter turn, in the same sense as NormalOf.
            Vec along = Along(line, node);
            return new Vec(-along.Y, along.X);
        }

        /// <summary>
        /// Zero velocity for static contacts.
        /// </summary>
        private static readonly Vec Vec0 = new Vec(0f, 0f);

        /// <summary>
        /// Resolves a marble against a contact point: it pushes the marble out to Radius + extra
        /// from the point, then reflects the part of the relative velocity heading into it. extra
        /// gives pegs, blades and the hub their thickness.
        /// </summary>
        private static void Bounce(ref Vec p, ref Vec v, Vec contact, Vec contactVelocity, float extra = 0f)
        {
            Vec off = p - contact;
            float dist = off.Length;
            float limit = Radius + extra;
            if (dist >= limit)
            {
                return;
            }

            Vec n = dist > 0.0001f ? off * (1f / dist) : new Vec(0f, -1f);
            // Position is corrected even when the marble is already moving away.
            p += n * (limit - dist);

            // Reflect about the contact's own velocity, so a marble sitting
            // still against a moving spinner is pushed away at the surface speed.
            Vec rel = v - contactVelocity;
            float approach = Vec.Dot(rel, n);
            // Already separating, so only the position correction applies.
            if (approach >= 0f)
            {
                return;
            }

            // With restitution 0.34, an approach of -10 along the normal becomes +3.4.
            rel -= n * (approach * (1f + Restitution));

            // Friction along the surface.
            Vec tangent = new Vec(-n.Y, n.X);
            float slide = Vec.Dot(rel, tangent);
            // Removes 1.2 percent of the sliding speed per contact.
            rel -= tangent * (slide * Friction);

            // Adding the contact's velocity back turns the relative velocity into world velocity.
            v = rel + contactVelocity;
        }

        private static void HitSpinner(Spinner spinner, float time, ref Vec p, ref Vec v)
        {
            // Cheap reject before walking the blades.
            if ((p - spinner.At).Length > spinner.R + Radius + 1f)
            {
                // Beyond R + Radius + 1, which is 21.28 for these spinners, no blade or hub can
                // reach the marble.
                return;
            }

            // The same angle as AngleOf, so drawn blades match the simulated ones.
            float a = spinner.Phase + spinner.Speed * time;
            for (int k = 0; k < spinner.Blades; k++)
            {
                // Blades are evenly spaced, with 6.283 used as a full turn.
                double angle = a + k * (6.283 / spinner.Blades);
                Vec end = new Vec(
                    spinner.At.X + (float)System.Math.Cos(angle) * spinner.R,
                    spinner.At.Y + (float)System.Math.Sin(angle) * spinner.R);

                Seg blade = new Seg(spinner.At.X, spinner.At.Y, end.X, end.Y);

                // Along the whole blade at once, not just the tip.
                Vec at = Closest(blade, p);
                // Arm from the hub to the contact point.
                Vec arm = at - spinner.At;
                // Surface speed is angular speed times arm length: 4.2 rad/s at the 17.08 tip
                // gives about 71.7.
                Vec tangential = new Vec(-arm.Y * spinner.Speed, arm.X * spinner.Speed);

                // Blade contact happens at Radius + 1.4, i.e. 4.6 from the blade line.
                Bounce(ref p, ref v, at, tangential, 1.4f);
            }

            // The hub is a static round contact with extra 2, so the limit is 5.2.
            Bounce(ref p, ref v, spinner.At, Vec0, 2f);
        }

        /// <summary>
        /// Equal-mass marble pair: separates them by half the overlap each, then applies an equal
        /// and opposite impulse along the line of centres.
        /// </summary>
        private static void Collide(ref Vec pa, ref Vec va, ref Vec pb, ref Vec vb)
        {
            Vec off = pa - pb;
            float dist = off.Length;
            float limit = Radius * 2;
            // Coincident centres give no direction, so such a pair is left as it is this frame.
            if (dist >= limit || dist < 0.0001f)
            {
                return;
            }

            Vec n = off * (1f / dist);
            float overlap = limit - dist;
            pa += n * (overlap * 0.5f);
            pb -= n * (overlap * 0.5f);

            // Negative means closing; separating pairs keep their velocities.
            float approach = Vec.Dot(va - vb, n);
            if (approach >= 0f)
            {
                return;
            }

            // Each marble gets half of (1 + 0.34) times the approach, so a pair closing at 20 each
            // change by 13.4 along the normal.
            Vec impulse = n * (approach * (1f + Restitution) * 0.5f);
            va -= impulse;
            vb += impulse;
        }

        /// <summary>
        /// A cheap test against the segment's bounding box grown by Radius; true means no contact
        /// is possible.
        /// </summary>
        private static bool FarFrom(Seg seg, Vec p)
        {
            float minX = seg.A.X < seg.B.X ? seg.A.X : seg.B.X;
            float maxX = seg.A.X < seg.B.X ? seg.B.X : seg.A.X;
            if (p.X < minX - Radius || p.X > maxX + Radius)
            {
                return true;
            }

            float minY = seg.A.Y < seg.B.Y ? seg.A.Y : seg.B.Y;
            float maxY = seg.A.Y < seg.B.Y ? seg.B.Y : seg.A.Y;
            return p.Y < minY - Radius || p.Y > maxY + Radius;
        }

        internal static Vec Closest(Seg seg, Vec p)
        {
            Vec d = seg.B - seg.A;
            float lenSq = Vec.Dot(d, d);
            // A segment of near-zero length is treated as its first endpoint.
            if (lenSq < 0.0001f)
            {
                return seg.A;
            }

            // Projection parameter along the segment, clamped to 0 to 1 so the result stays on the
            // segment.
            float t = Vec.Dot(p - seg.A, d) / lenSq;
            t = t < 0f ? 0f : (t > 1f ? 1f : t);
            return seg.A + d * t;
        }

        /// <summary>
        /// The blade angle a viewer should draw: a pure function of time, so
        /// rendering reads it rather than re-deriving the motion.
        /// </summary>
        internal static float AngleOf(Spinner spinner, float time)
        {
            // Grows without bound over time; as an angle only its value modulo a full turn
            // matters.
            return spinner.Phase + spinner.Speed * time;
        }
    }
}

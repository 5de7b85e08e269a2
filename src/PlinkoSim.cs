/*
 * Simulates a 2D marble board: Pegs lays out the fixed peg grid, Spawn places a marble above a
 * column, and Step advances a list of marbles by one frame. In each frame a marble gets gravity,
 * at most one peg hit, contact with the other marbles, the pad dividers and the walls, and then a
 * decision on whether it has scored and landed. Drop runs Step for one marble until it lands or
 * the frame budget runs out, and packs its path, knock frames and pad into a Fall. Every random
 * draw comes from the marble's own generator, seeded in Spawn.
 */
using System;
using System.Collections.Generic;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The marble board, in metres.
    ///
    /// No Unity types, no I/O, no randomness of its own: the UI draws it, the server reconstructs
    /// the same fall from the same seed, and the odds can be measured from a console.
    /// </summary>
    internal static class PlinkoSim
    {
        // The board, in metres. Y grows downwards, as on the screen.
        internal const float Width = 100f;
        internal const float Height = 140f;
        internal const int Buckets = 9;
        internal const int Columns = 9;
        internal const int Rows = 11;

        // Timestep and gravity, in real seconds instead of frames.
        internal const float Dt = 1f / 60f;
        /// <summary>
        /// Per frame this adds 170/60, about 2.83 m/s, of downward speed.
        /// </summary>
        internal const float Gravity = 170f;

        internal const float BallR = 1.7f;
        internal const float PegR = 1.4f;

        // Lower, and a struck marble goes down and out.
        internal const float Restitution = 0.42f;

        // A living ball gives more on impact than a wall does.
        internal const float BallBounce = 0.36f;

        // Sideways speed lost on each peg struck.
        internal const float Friction = 0.06f;

        /// <summary>
        /// A wall sends a marble back at 92% of its impact speed, but never slower than WallKick.
        /// </summary>
        internal const float WallBounce = 0.92f;
        internal const float WallKick = 26f;
        internal const float MaxSpeed = 210f;
        /// <summary>
        /// At 60 steps a second this is ten seconds of simulated fall.
        /// </summary>
        internal const int MaxFrames = 600;

        internal const float FirstRowY = 22f;
        internal const float RowGap = 7.6f;

        // The dividers between the payout pads.
        internal const float DividerTop = 124f;
        internal const float DividerR = 0.7f;

        /// <summary>
        /// About 11.11 m, the width of both a column and a payout pad, so column c's centre falls
        /// inside pad c.
        /// </summary>
        internal static float Pitch
        {
            get { return Width / Columns; }
        }

        /// <summary>
        /// Even rows hold 8 pegs on the pad boundaries (pitch × 1..8), and odd rows hold 9 on the
        /// column centres (pitch × 0.5..8.5), offset by half a pitch. Eleven rows give 6 × 8 + 5 ×
        /// 9 = 93 pegs. A new array is built on every call.
        /// </summary>
        internal static Vec[] Pegs()
        {
            var pegs = new List<Vec>();
            float pitch = Pitch;
            for (int row = 0; row < Rows; row++)
            {
                float y = FirstRowY + row * RowGap;
                if (row % 2 == 0)
                {
                    for (int i = 0; i < 8; i++) pegs.Add(new Vec(pitch * (i + 1), y));
                }
                else
                {
                    for (int i = 0; i < 9; i++) pegs.Add(new Vec(pitch * (i + 0.5f), y));
                }
            }
            return pegs.ToArray();
        }

        internal static float ColumnX(int column)
        {
            // Out-of-range columns are clamped to 0..8, so column 12 drops at about 94.44.
            int c = column < 0 ? 0 : column >= Columns ? Columns - 1 : column;
            return Pitch * (c + 0.5f);
        }

        internal static int BucketAt(float x)
        {
            // The cast truncates toward zero: x = 50 gives 4.5 and pad 4, and anything past the
            // right edge clamps to pad 8.
            int b = (int)(x / Pitch);
            if (b < 0) return 0;
            if (b < Buckets) return b;
            return Buckets - 1;
        }

        internal static Ball Spawn(int column, int seed)
        {
            // The marble keeps this generator, so its later bounces continue the same seeded
            // sequence as its starting drift.
            var rng = new Random(seed);
            var ball = new Ball
            {
                Column = column,
                X = ColumnX(column),
                Y = 4f,
                VX = (float)(rng.NextDouble() * 2d - 1d) * 6f,
                VY = 0f,
                Rng = rng
            };
            // Stall progress is measured from the spawn height.
            ball.BestY = ball.Y;
            ball.Remember();
            return ball;
        }

        /// <summary>
        /// The first pass moves each flying marble and resolves one peg contact. After it, every
        /// pair of marbles is separated, and a second pass handles dividers, walls, scoring,
        /// landing and stalls. Knocked is cleared at the start, so afterwards it reports only this
        /// frame's hits.
        /// </summary>
        internal static void Step(List<Ball> balls, Vec[] pegs)
        {
            if (balls == null) return;

            float pitch = Pitch;
            // 3.1 is BallR + PegR, the centre distance at which a marble and a peg touch.
            float touch = 3.1f;

            foreach (var ball in balls)
            {
                ball.Knocked = false;
                if (ball.Landed)
                {
                    Rest(ball);
                    continue;
                }

                ball.Age++;
                ball.VY += Gravity * Dt;

                float speed = (float)Math.Sqrt(ball.VX * ball.VX + ball.VY * ball.VY);
                if (speed > MaxSpeed)
                {
                    float scale = MaxSpeed / speed;
                    ball.VX *= scale;
                    ball.VY *= scale;
                }

                ball.X += ball.VX * Dt;
                ball.Y += ball.VY * Dt;

                // Only the deepest overlap is resolved, so a marble wedged between two pegs
                // is pushed out of one and not flung between both.
                int hit = -1;
                float deepest = 0f;
                for (int i = 0; i < pegs.Length; i++)
                {
                    float dx = ball.X - pegs[i].X;
                    float dy = ball.Y - pegs[i].Y;
                    float d2 = dx * dx + dy * dy;
                    if (d2 >= touch * touch) continue;
                    // The largest depth belongs to the nearest peg, so squared distances suffice
                    // and no square root is needed here.
                    float depth = touch * touch - d2;
                    if (depth > deepest)
                    {
                        deepest = depth;
                        hit = i;
                    }
                }
                if (hit >= 0) Bounce(ball, pegs[hit], touch);
            }

            // Runs after every marble has moved, on all marbles including landed ones.
            BallAgainstBall(balls);

            foreach (var ball in balls)
            {
                if (ball.Landed) continue;

                // 122.3 is DividerTop minus BallR, the depth at which a marble's edge can reach a
                // divider top.
                if (ball.Y > 122.3f)
                {
                    for (int i = 1; i < Buckets; i++)
                    {
                        float dividerX = pitch * i;
                        float dx = ball.X - dividerX;
                        // 2.4 is BallR + DividerR; a marble closer than that, and below 123.15, is
                        // pushed back to its own side.
                        if (Math.Abs(dx) >= 2.4f || ball.Y < 123.15f) continue;

                        float side = dx >= 0f ? 1f : -1f;
                        ball.X = dividerX + side * 2.4f;
                        // Only velocity toward the divider is reflected: striking at 30 m/s leaves
                        // at 12.6 m/s.
                        if (ball.VX * side < 0f)
                        {
                            if (-ball.VX * side > 18f) Knock(ball);
                            ball.VX = -ball.VX * Restitution;
                        }
                    }
                }

                Contain(ball);

                bool inPads = ball.Y > DividerTop;
                // The pad is fixed on the first frame below DividerTop; later drift along the
                // floor does not change it.
                if (!ball.Scored && inPads)
                {
                    ball.Scored = true;
                    ball.Bucket = BucketAt(ball.X);
                }

                // Both speeds must stay under 26 m/s, and any fast frame, or a frame above the
                // pads, resets the count.
                bool slow = Math.Abs(ball.VY) < 26f && Math.Abs(ball.VX) < 26f;
                if (inPads && slow) ball.Still++;
                else ball.Still = 0;

                // A marble that times out above the pads is scored by its current X.
                if (ball.Still >= 8 || ball.Age >= MaxFrames)
                {
                    ball.Landed = true;
                    if (!ball.Scored)
                    {
                        ball.Scored = true;
                        ball.Bucket = BucketAt(ball.X);
                    }
                }

                // Gains of 0.05 m or less do not count as progress, so jitter in place still
                // stalls.
                if (ball.Y > ball.BestY + 0.05f)
                {
                    ball.BestY = ball.Y;
                    ball.Stalled = 0;
                }
                else if (++ball.Stalled > 20)
                {
                    // Balanced on something: nudge it towards the middle and down.
                    ball.VX += (ball.X < Width * 0.5f ? 1f : -1f) * 20f;
                    // This fires on the 21st frame without progress; X exactly 50 is pushed left.
                    ball.VY += 50f;
                    ball.Stalled = 0;
                }

                // Landed marbles record in Rest instead, so every marble gains one trail point per
                // Step.
                ball.Remember();
            }
        }

        /// <summary>
        /// A landed marble keeps falling and sliding, losing 10% of its sideways speed per frame,
        /// with no pegs or dividers and no change of pad.
        /// </summary>
        private static void Rest(Ball ball)
        {
            ball.VY += Gravity * Dt;
            ball.X += ball.VX * Dt;
            ball.Y += ball.VY * Dt;
            ball.VX *= 0.9f;
            Contain(ball);
            ball.Remember();
        }

        private static void Bounce(Ball ball, Vec peg, float touch)
        {
            float dx = ball.X - peg.X;
            float dy = ball.Y - peg.Y;
            float dist = (float)Math.Sqrt(dx * dx + dy * dy);
            // A marble exactly on the peg centre has no normal, so a coin flip from its own
            // generator sends it left or right.
            if (dist < 0.0001f)
            {
                dx = ball.Rng.Next(2) == 0 ? -1f : 1f;
                dy = 0f;
                dist = 1f;
            }

            float nx = dx / dist;
            float ny = dy / dist;
            ball.X = peg.X + nx * touch;
            ball.Y = peg.Y + ny * touch;

            float along = ball.VX * nx + ball.VY * ny;
            // When the marble is already separating, the position fix stands but there is no
            // bounce and no random draw.
            if (along >= 0f) return;

            // This keeps Restitution of the approach along the normal: along = -30 leaves +12.6.
            ball.VX -= (1f + Restitution) * along * nx;
            ball.VY -= (1f + Restitution) * along * ny;

            // The spin is a random push of up to 16 m/s along the tangent (-ny, nx).
            float spin = (float)(ball.Rng.NextDouble() * 2d - 1d) * 16f;
            ball.VX += -ny * spin;
            ball.VY += nx * spin;

            ball.VX *= 1f - Friction;

            // The threshold applies to the impact speed along the normal.
            if (-along > 22f) Knock(ball);
        }

        private static void BallAgainstBall(List<Ball> balls)
        {
            // 3.4 is twice BallR, the centre distance at which two marbles touch.
            float reach = 3.4f;
            for (int i = 0; i < balls.Count; i++)
            {
                for (int j = i + 1; j < balls.Count; j++)
                {
                    Ball a = balls[i];
                    Ball b = balls[j];
                    float dx = b.X - a.X;
                    float dy = b.Y - a.Y;
                    float d2 = dx * dx + dy * dy;
                    if (d2 >= reach * reach) continue;

                    float dist = (float)Math.Sqrt(d2);
                    // Coincident marbles are split along +X, with no random draw.
                    if (dist < 0.0001f)
                    {
                        dx = 1f;
                        dy = 0f;
                        dist = 1f;
                    }

                    float nx = dx / dist;
                    float ny = dy / dist;
                    // Each marble moves half the overlap, leaving them exactly reach apart until
                    // later pairs move them.
                    float push = (reach - dist) * 0.5f;
                    a.X -= nx * push;
                    a.Y -= ny * push;
                    b.X += nx * push;
                    b.Y += ny * push;

                    float closing = (b.VX - a.VX) * nx + (b.VY - a.VY) * ny;
                    if (closing >= 0f) continue;

                    // The marbles act as equal masses: closing at -20 gives 13.6 each, and they
                    // part at 7.2 m/s.
                    float impulse = -(1f + BallBounce) * closing * 0.5f;
                    a.VX -= impulse * nx;
                    a.VY -= impulse * ny;
                    b.VX += impulse * nx;
                    b.VY += impulse * ny;

                    if (-closing > 20f)
                    {
                        Knock(a);
                        Knock(b);
                    }

                    // Only approaching contacts get here, so marbles resting against each other
                    // keep counting toward landing.
                    a.Still = 0;
                    b.Still = 0;
                }
            }
        }

        /// <summary>
        /// The limits are the board size minus BallR: 1.7 and 98.3 on X, 1.7 and 138.3 on Y.
        /// </summary>
        private static void Contain(Ball ball)
        {
            if (ball.X < BallR)
            {
                ball.X = BallR;
                if (ball.VX < 0f)
                {
                    if (-ball.VX > 16f) Knock(ball);
                    // An impact at -10 leaves at 26 and one at -40 leaves at 36.8.
                    ball.VX = Math.Max(-ball.VX * WallBounce, WallKick);
                }
            }

            if (ball.X > 98.3f)
            {
                ball.X = 98.3f;
                if (ball.VX > 0f)
                {
                    if (ball.VX > 16f) Knock(ball);
                    ball.VX = -Math.Max(ball.VX * WallBounce, WallKick);
                }
            }

            if (ball.Y > 138.3f)
            {
                ball.Y = 138.3f;
                if (ball.VY > 0f)
                {
                    if (ball.VY > 30f) Knock(ball);
                    // The floor returns 0.21 of the fall speed: 60 m/s down comes back as 12.6 up.
                    ball.VY = -ball.VY * Restitution * 0.5f;
                }
                // This applies on every frame the marble is clamped to the floor.
                ball.VX *= 0.82f;
            }

            if (ball.Y < BallR)
            {
                ball.Y = BallR;
                if (ball.VY < 0f) ball.VY = 0f;
            }
        }

        /// <summary>
        /// Several knocks in one Step leave the flag set with the last position.
        /// </summary>
        private static void Knock(Ball ball)
        {
            ball.Knocked = true;
            ball.KnockX = ball.X;
            ball.KnockY = ball.Y;
        }

        /// <summary>
        /// Uses a fresh board with this marble alone. Path index equals frame number, index 0 is
        /// the spawn point, and knocks are stored as path indices.
        /// </summary>
        internal static Fall Drop(int column, int seed)
        {
            Vec[] pegs = Pegs();
            var balls = new List<Ball> { Spawn(column, seed) };
            Ball ball = balls[0];

            var path = new List<Vec>(220) { new Vec(ball.X, ball.Y) };
            var knocks = new List<int>(32);

            // Age reaches only 599 here, so Step's MaxFrames landing never fires and the fallback
            // below handles a marble still in flight.
            for (int frame = 1; frame < MaxFrames; frame++)
            {
                Step(balls, pegs);
                path.Add(new Vec(ball.X, ball.Y));
                if (ball.Knocked) knocks.Add(frame);
                if (ball.Landed) break;
            }

            // A marble that never reached the pads is scored by its final X; one already scored
            // keeps its pad.
            if (!ball.Scored)
            {
                ball.Scored = true;
                ball.Landed = true;
                ball.Bucket = BucketAt(ball.X);
            }

            // Frames counts the spawn point too, so it is one more than the number of Steps taken.
            return new Fall
            {
                Path = path.ToArray(),
                Frames = path.Count,
                Bucket = ball.Bucket,
                Knocks = knocks.ToArray(),
                Column = column
            };
        }
    }
}

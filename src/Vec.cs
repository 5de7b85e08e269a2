namespace BRATAVIK.Huskarl
{
    // A plain 2D vector for the board simulations, which are kept free of Unity.
    internal struct Vec
    {
        internal float X;
        internal float Y;

        internal Vec(float x, float y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Computed in double, then narrowed to float; (3,4) gives 5.
        /// </summary>
        internal float Length => (float)System.Math.Sqrt(X * X + Y * Y);

        /// <summary>
        /// Zero when perpendicular, e.g. (1,0)·(0,2) = 0.
        /// </summary>
        internal static float Dot(Vec a, Vec b) => a.X * b.X + a.Y * b.Y;

        public static Vec operator +(Vec a, Vec b) => new Vec(a.X + b.X, a.Y + b.Y);
        public static Vec operator -(Vec a, Vec b) => new Vec(a.X - b.X, a.Y - b.Y);
        public static Vec operator *(Vec a, float k) => new Vec(a.X * k, a.Y * k);
    }
}

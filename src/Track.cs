using UnityEngine;

namespace HubRaceway
{
    /// <summary>
    /// The circuit laid into the hub's open space.
    /// </summary>
    internal sealed class Track
    {
        public const string Id = "hub5";

        public const float HalfWidth = 14f;
        private const float TargetStep = 2f;
        private const float BankPerTurn = 14f;
        private const float MaxBank = 22f;

        public const int PaddockSide = -1;

        public readonly int Count;
        public readonly float Step;
        public readonly float Length;

        public readonly Vector3[] Pos;
        public readonly Vector3[] Fwd;
        public readonly Vector3[] Right;
        public readonly Vector3[] Up;
        public readonly bool[] Tunnel;
        public readonly bool[] Magnet;
        public readonly float[] Turn;
        public readonly float MinY;

        /// <summary>Cross-section of the enclosed run, narrower than the open track.</summary>
        public const float TubeHalfWidth = 15f;
        public const float TubeHeight = 18f;

        /// <summary>
        /// Radius of the rounded corners inside the tunnel.
        /// </summary>
        public const float TubeCorner = 7f;
        /// <summary>Distance over which the corners fade back in at each mouth.</summary>
        public const float TubeFlare = 35f;

        private static readonly Point[] Points =
        {
            new Point(0, 50, -224),
            new Point(-120, 50, -222),
            new Point(-195, 48, -175),
            new Point(-215, 38, -60),
            new Point(-215, 15, 60),
            new Point(-170, -15, 170),
            new Point(-60, -30, 214),
            new Point(60, -30, 214),
            new Point(170, -24, 214),
            new Point(255, -8, 285),
            new Point(262, 24, 380),
            new Point(150, 56, 430),
            new Point(-30, 82, 425),
            new Point(-170, 100, 370),
            new Point(-255, 110, 255),
            new Point(-280, 110, 120),
            new Point(-235, 110, 40),
            new Point(-120, 110, 28),
            new Point(0, 112, 24),
            new Point(120, 110, 28),
            new Point(230, 100, 15),
            new Point(295, 88, -45, tunnel: true),
            new Point(305, 74, -150, tunnel: true),
            new Point(265, 60, -235),
            new Point(190, 52, -255),
            new Point(110, 50, -226),
        };

        private struct Point
        {
            public Vector3 At;
            public float Twist;
            public bool Tunnel;

            public Point(float x, float y, float z, float twist = 0f, bool tunnel = false)
            {
                At = new Vector3(x, y, z);
                Twist = twist;
                Tunnel = tunnel;
            }
        }

        public Track()
        {
            int source = Points.Length;

            // Sample a closed spline through the control points, with a smoothly eased
            // twist and the tunnel flag carried along.
            var raw = new Vector3[source * 64 + 1];
            var twist = new float[source * 64 + 1];
            var tunnelRaw = new bool[source * 64 + 1];

            float across = 0f;
            for (int i = 0; i < source; i++)
            {
                Vector3 p0 = Points[(i - 1 + source) % source].At;
                Vector3 p1 = Points[i].At;
                Vector3 p2 = Points[(i + 1) % source].At;
                Vector3 p3 = Points[(i + 2) % source].At;

                for (int s = 0; s < 64; s++)
                {
                    float t = s / 64f;
                    raw[i * 64 + s] = CatmullRom(p0, p1, p2, p3, t);

                    // Smoothstep eases each point's twist in over its segment, so the twist rate
                    // is zero at the control points.
                    float u = t * t * (3f - 2f * t);
                    twist[i * 64 + s] = across + Points[i].Twist * u;
                    tunnelRaw[i * 64 + s] = Points[i].Tunnel;
                }
                across += Points[i].Twist;
            }
            raw[source * 64] = raw[0];
            // The closing twist is the full accumulated twist rather than the start value, so any
            // net twist is spread over the final segment instead of snapping.
            twist[source * 64] = across;

            // Arc length of that spline, then resample at a fixed spacing.
            var arc = new float[raw.Length];
            for (int i = 1; i < raw.Length; i++) arc[i] = arc[i - 1] + Vector3.Distance(raw[i - 1], raw[i]);
            Length = arc[raw.Length - 1];

            // Count follows from length; for a 2000-unit loop with a step of 2 that is 1000
            // points, and Step is then Length / Count so the points close the loop exactly.
            Count = Mathf.RoundToInt(Length / TargetStep);
            Step = Length / Count;

            Pos = new Vector3[Count];
            var rawTwist = new float[Count];
            Tunnel = new bool[Count];

            int from = 0;
            for (int i = 0; i < Count; i++)
            {
                float spot = i * Step;
                while (from < raw.Length - 2 && arc[from + 1] < spot) from++;
                float along = Mathf.InverseLerp(arc[from], arc[from + 1], spot);

                Pos[i] = Vector3.Lerp(raw[from], raw[from + 1], along);
                rawTwist[i] = Mathf.Lerp(twist[from], twist[from + 1], along);
                Tunnel[i] = tunnelRaw[from];
            }

            // Which way round, as an angle per unit distance.
            var bearing = new float[Count];
            float signed = 0f;
            for (int i = 0; i < Count; i++)
            {
                Vector3 incoming = Flat(Pos[i] - Pos[Wrap(i - 1)]);
                Vector3 outgoing = Flat(Pos[Wrap(i + 1)] - Pos[i]);
                // Dividing by Step gives degrees per unit distance, so Turn does not depend on the
                // spacing.
                bearing[i] = Vector3.SignedAngle(incoming, outgoing, Vector3.up) / Step;
                signed += bearing[i] * Step;
            }

            // The sign of the total heading change tells which way the loop runs; the inside of
            // the corners is on that side.
            InsideSide = signed >= 0f ? +1 : -1;

            // Average over a few metres, so the turn rate changes smoothly.
            Turn = new float[Count];
            const int TurnWindow = 12;
            for (int i = 0; i < Count; i++)
            {
                float sum = 0f;
                // Twelve points each way at about 2 units apart averages over roughly 50 units,
                // wrapping across the seam.
                for (int k = -TurnWindow; k <= TurnWindow; k++) sum += bearing[Wrap(i + k)];
                Turn[i] = sum / (TurnWindow * 2 + 1);
            }

            Fwd = new Vector3[Count];
            Right = new Vector3[Count];
            Up = new Vector3[Count];
            Magnet = new bool[Count];

            MinY = float.MaxValue;
            for (int i = 0; i < Count; i++)
            {
                Vector3 forward = (Pos[Wrap(i + 1)] - Pos[Wrap(i - 1)]).normalized;
                Vector3 flatRight = Vector3.Cross(Vector3.up, Flat(forward)).normalized;

                // Banking into the corner; the tunnel stays level.
                float tilt = Tunnel[i] ? 0f : Mathf.Clamp(Turn[i] * BankPerTurn, -MaxBank, MaxBank);
                Vector3 banked = (Vector3.up + flatRight * Mathf.Tan(tilt * Mathf.Deg2Rad)).normalized;

                Vector3 axis = Quaternion.AngleAxis(rawTwist[i], forward) * banked;
                Vector3 lateral = Vector3.Cross(axis, forward).normalized;

                Fwd[i] = forward;
                Right[i] = lateral;
                Up[i] = Vector3.Cross(forward, lateral);
                // Enclosed points and points tilted past about 37 degrees from vertical are marked
                // Magnet.
                Magnet[i] = Tunnel[i] || Up[i].y < 0.8f;

                MinY = Mathf.Min(MinY, Pos[i].y);

                if (Tunnel[i])
                {
                    // Only the first and last enclosed indices are kept, so this assumes a single
                    // tunnel run; TunnelTo is one past its end.
                    if (TunnelFrom < 0) TunnelFrom = i;
                    TunnelTo = i + 1;
                }
            }
        }

        public readonly int InsideSide; // +1 right, -1 left

        public readonly int TunnelFrom = -1;
        public readonly int TunnelTo = -1;

        /// <summary>True while index <paramref name="i"/> is inside an enclosed section.</summary>
        public bool InTunnel(int i) => TunnelFrom >= 0 && i >= TunnelFrom && i < TunnelTo;

        /// <summary>
        /// Radius of the rounded corners at index <paramref name="i"/>, zero on open track.
        ///
        /// It is zero at each mouth and ramps up inside the tunnel, reaching full size a
        /// fixed distance from each mouth.
        /// </summary>
        public float TubeRound(int i)
        {
            if (!InTunnel(i)) return 0f;

            // Distance in units to the nearer mouth; at a flare of 35 and a step of 2 the corners
            // reach full radius about 18 points in.
            float along = Mathf.Min(i - TunnelFrom, TunnelTo - 1 - i) * Step;
            float flare = Mathf.Clamp01(along / TubeFlare);
            // A smoothstep ease, so the corners come in without a kink.
            return TubeCorner * flare * flare * (3f - 2f * flare);
        }

        /// <summary>Unit direction, across the tube, towards the side a point has left onto.</summary>
        public Vector2 TubeOut(int i, Vector2 p)
        {
            // A floor of 0.01 keeps the inner rectangle non-degenerate on open track, where the
            // corner radius is zero.
            float round = Mathf.Max(TubeRound(i), 0.01f);
            // The inner rectangle is the tube shrunk by the corner radius; rounding around it
            // gives the rounded cross-section.
            float half = TubeHalfWidth - round;

            // Nearest point of the inner rectangle.
            var inner = new Vector2(Mathf.Clamp(p.x, -half, half), Mathf.Clamp(p.y, round, TubeHeight - round));
            Vector2 gap = p - inner;

            // Outside the inner rectangle, the gap points towards the wall.
            if (gap.sqrMagnitude > 1e-4f) return gap.normalized;

            // Otherwise, towards the nearest face.
            float down = p.y, up = TubeHeight - p.y, side = TubeHalfWidth - Mathf.Abs(p.x);
            // Ties go to the floor first, then the ceiling, then the sides.
            if (down <= up && down <= side) return Vector2.down;
            if (up <= side) return Vector2.up;
            return new Vector2(Mathf.Sign(p.x), 0f);
        }

        /// <summary>
        /// Double modulo keeps negative indices in range, so Wrap(-1) is Count - 1.
        /// </summary>
        public int Wrap(int i) => ((i % Count) + Count) % Count;

        /// <summary>
        /// A fraction of 1 rounds to Count and wraps back to 0.
        /// </summary>
        public int AtFraction(float f) => Wrap(Mathf.RoundToInt(f * Count));

        public Vector3 At(int i, float across, float up)
        {
            i = Wrap(i);
            return Pos[i] + Right[i] * across + Up[i] * up;
        }

        public Quaternion Facing(int i)
        {
            i = Wrap(i);
            return Quaternion.LookRotation(Fwd[i], Up[i]);
        }

        /// <summary>
        /// Offset of a world point from centreline point <paramref name="i"/>, measured on
        /// its own axes: across the road, up, and along it.
        /// </summary>
        public Vector3 Local(int i, Vector3 p)
        {
            Vector3 d = p - Pos[i];
            return new Vector3(Vector3.Dot(d, Right[i]), Vector3.Dot(d, Up[i]), Vector3.Dot(d, Fwd[i]));
        }

        /// <summary>Searches around the hint first, then the whole track if needed.</summary>
        public int Nearest(Vector3 p, int hint, out float sqrDistance)
        {
            int best = -1;
            float bestD = float.MaxValue;

            if (hint >= 0)
            {
                // The local search covers 81 points, roughly 160 units of track around the hint.
                for (int k = -40; k <= 40; k++)
                {
                    int i = Wrap(hint + k);
                    float d = (Pos[i] - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = i; }
                }
            }

            // Full scan when the local search found nothing within 30 units.
            if (best < 0 || bestD > 900f)
            {
                for (int i = 0; i < Count; i++)
                {
                    float d = (Pos[i] - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = i; }
                }
            }

            sqrDistance = bestD;
            return best;
        }

        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;

        private static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
        {
            // Centripetal parameterisation, so the spline cannot overshoot into corners.
            float t0 = 0f;
            // Square roots of segment lengths give the centripetal knot spacing; the 0.01 floor
            // avoids division by zero when points coincide.
            float t1 = t0 + Mathf.Max(Mathf.Sqrt(Vector3.Distance(p0, p1)), 0.01f);
            float t2 = t1 + Mathf.Max(Mathf.Sqrt(Vector3.Distance(p1, p2)), 0.01f);
            float t3 = t2 + Mathf.Max(Mathf.Sqrt(Vector3.Distance(p2, p3)), 0.01f);
            float tt = Mathf.Lerp(t1, t2, t);

            Vector3 a1 = (t1 - tt) / (t1 - t0) * p0 + (tt - t0) / (t1 - t0) * p1;
            Vector3 a2 = (t2 - tt) / (t2 - t1) * p1 + (tt - t1) / (t2 - t1) * p2;
            Vector3 a3 = (t3 - tt) / (t3 - t2) * p2 + (tt - t2) / (t3 - t2) * p3;
            Vector3 b1 = (t2 - tt) / (t2 - t0) * a1 + (tt - t0) / (t2 - t0) * a2;
            Vector3 b2 = (t3 - tt) / (t3 - t1) * a2 + (tt - t1) / (t3 - t1) * a3;
            return (t2 - tt) / (t2 - t1) * b1 + (tt - t1) / (t2 - t1) * b2;
        }
    }
}

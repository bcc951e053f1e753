using UnityEngine;

namespace HubRaceway
{
    /// <summary>
    /// Keeps a player's lap count on a closed circuit.
    ///
    /// Tracks the nearest track index from frame to frame and reports crossings of the
    /// seam between the last and first points. Passing the first and then the second
    /// third of the lap sets a flag each, so callers can tell whether a whole lap was
    /// driven.
    /// </summary>
    internal sealed class LapCounter
    {
        /// <summary>
        /// Crossed is a forward pass over the seam, Back a backward one that also clears the
        /// thirds.
        /// </summary>
        public enum Event { None, Crossed, Back }

        /// <summary>
        /// Stays at -1 until the first step, which makes Step skip seam checks.
        /// </summary>
        public int Index = -1;
        public int LastGood = -1;
        public bool FirstThird { get; private set; }
        private bool secondThird;

        /// <summary>True once the racer has passed the first and second thirds of the track.</summary>
        public bool ThirdsDone => FirstThird && secondThird;

        /// <summary>
        /// Takes the nearest point for this frame and reports whether the seam was crossed.
        /// </summary>
        public Event Step(Track track, int near)
        {
            int previous = Index;
            Index = near;
            LastGood = near;

            // Until a previous index exists there is nothing to compare against, so the first step
            // after a reset never reports a crossing.
            if (previous < 0) return Event.None;

            int count = track.Count;
            int third = count / 3;

            // A 30-point window around each third sets its flag.
            if (Mathf.Abs(near - third) < 30) FirstThird = true;
            // The second flag is only set once the first is, so passing the two-thirds point alone
            // never completes the thirds.
            if (FirstThird && Mathf.Abs(near - third * 2) < 30) secondThird = true;

            // Backwards over the seam.
            if (previous < 30 && near > count - 30) { ResetThirds(); return Event.Back; }

            // Forwards over the seam.
            if (previous > count - 30 && near < 30) return Event.Crossed;

            return Event.None;
        }

        /// <summary>
        /// Clears only the thirds, leaving the tracked index intact so seam detection continues.
        /// </summary>
        public void ResetThirds() => FirstThird = secondThird = false;

        public void Reset()
        {
            Index = LastGood = -1;
            ResetThirds();
        }
    }
}

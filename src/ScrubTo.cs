using IZ.Core.Data;
using UnityEngine;

namespace Pages.Play {
    public class ScrubTo : TransientObject {
        /// <summary>
        /// The desired beat number for the item that wants to see.
        /// </summary>
        public long BeatNumber { get; }
        /// <summary>
        /// The starting position of the scrub.
        /// </summary>
        public Vector2 FromPosition { get; }
        /// <summary>
        /// The destination for the beat to scrub to.
        /// </summary>
        public Vector2 ToPosition { get; }
        /// <summary>
        /// The distance from the start to the destination.
        /// </summary>
        public Vector2 TotalDist { get; }
        /// <summary>
        /// Scrub speed
        /// </summary>
        public float Speed { get; }

        /// <summary>
        /// The scrub is worked out once from the two positions and does not follow later movement.
        /// </summary>
        public ScrubTo(long beatNumber, Vector2 fromPos, Vector2 toPos) : base(null) {
            BeatNumber = beatNumber;
            FromPosition = fromPos;
            ToPosition = toPos;
            TotalDist = toPos - FromPosition;
            // Scrub speed is four times the distance, with a floor of 100; for example, a distance
            // of 10 gives 100 and a distance of 50 gives 200, so short scrubs still move visibly.
            Speed = System.Math.Max(100, TotalDist.magnitude * 4);
        }

        public override string ToString() {
            return $"<Scrub @{Speed} To={BeatNumber} ({ToPosition.x}) Mag={TotalDist.magnitude} />";
        }
    }

}

/*
 * Shows grading progress as one scrolling row: each render moves Position to 40 units per note
 * graded so far, so three graded notes give (120, 0), and logs the move from the old position.
 */
using IZ.Core.Utils;
using UnityEngine;

namespace Tuneality.Core.Engraving {
    public enum EngravingVisualization { InfiniteScroll }
}

namespace Pages.Play {
    public abstract class PlayVisualization : PlayUI;
}

namespace Pages.Play.InfiniteScroll {
    /// <summary>The score as one endless row, scrolled to the beat of the next note.</summary>
    public class InfiniteScrollViz : PlayVisualization {
        const float BeatWidth = 40;
        public Vector2 Position { get; private set; }

        protected override void Render() {
            var beat = CurrentAttempt!.Graded;
            var scrub = new ScrubTo(beat, Position, new Vector2(beat * BeatWidth, 0));
            Position = scrub.ToPosition;
            Log.Information("[SCROLL] {attempt} {scrub}", CurrentAttempt, scrub);
        }
    }
}

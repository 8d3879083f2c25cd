/*
 * Keeps the signed-in user and process-wide play state in static members of Me: the current user,
 * the song cache and the single PlaySessions. PlaySessions gives one UserTrainingState per
 * instrument type, created on first request and reused after, but only while a user is set. Each
 * UserTrainingState records every part begun as a UserScoreSession in the shared ScoreSessions
 * list, where the grader later sets its attempt.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Tuneality.Core.Grading.Graded;
using Tuneality.Core.Grading.PracticePlanning;
using Tuneality.Core.Grading.Training.Trainers;
using Tuneality.Core.Songs;
using Tuneality.Core.Songs.Scores;
using Tuneality.Core.Users;

namespace Tuneality.Core.Users {
    public static class Me {
        public static TuneUser? CurrentUser { get; set; }
        /// <summary>
        /// A relative path, so scores are looked up under a songs folder of the working directory
        /// unless replaced.
        /// </summary>
        public static SongCache Cache { get; set; } = new("songs");
        public static PlaySessions PlaySessions { get; } = new();
    }

    public class TuneUser {
        public TuneUserFlag Flags { get; set; }
    }

    [Flags]
    public enum TuneUserFlag { None = 0, PlayedSong = 1 }

    public class PlaySessions {
        readonly Dictionary<InstrumentType, UserTrainingState> _states = new();
        public List<UserScoreSession> ScoreSessions { get; } = new();

        /// <summary>The user's state for the instrument; null while nobody is signed in.</summary>
        public UniTask<UserTrainingState?> GetInstrumentTrainingState(InstrumentType instrumentType) {
            // Checked on every call, so clearing CurrentUser after a state was cached still gives
            // null.
            if (Me.CurrentUser == null) return UniTask.FromResult<UserTrainingState?>(null);
            if (!_states.TryGetValue(instrumentType, out var state)) {
                _states[instrumentType] = state = new(instrumentType, this);
            }
            return UniTask.FromResult<UserTrainingState?>(state);
        }
    }
}

namespace Tuneality.Core.Grading.PracticePlanning {
    public class UserTrainingState(InstrumentType instrumentType, PlaySessions playSessions) {
        public InstrumentType InstrumentType => instrumentType;

        public UniTask<UserScoreSession> BeginScore(ScorePart part, GradingOptions? gradingOptions) {
            var session = new UserScoreSession(part, gradingOptions);
            playSessions.ScoreSessions.Add(session);
            return UniTask.FromResult(session);
        }
    }

    /// <summary>One part begun by the user; the grader puts its attempt on it.</summary>
    public record UserScoreSession(ScorePart Part, GradingOptions? GradingOptions) {
        public GradedAttempt? Attempt { get; set; }
    }
}

/*
 * Models a training session as an ordered list of part trainers and grades one part at a time
 * against notes read from a recording. A TrainingSession is filled from a whole score, a playable
 * id or lesson challenges, the last two loading scores through Me.Cache. It then hands out
 * trainers one by one through GetNextScoreTrainer until the list ends or EndSessionNow is called.
 * Each ScorePartTrainer offers grading options once. Grader then compares each note read with the
 * part's note at the same index, counting into a GradedAttempt it also sets on the user's score
 * session. It stops when the part is complete or its own EndSessionNow fires.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Data;
using IZ.Core.Utils;
using Pages.Play;
using Tuneality.Core.Grading.Graded;
using Tuneality.Core.Grading.PracticePlanning;
using Tuneality.Core.Grading.Training.Trainers;
using Tuneality.Core.Grading.Training.Trainers.PlayableTrainers;
using Tuneality.Core.Lessons;
using Tuneality.Core.Skills.Levels;
using Tuneality.Core.Songs.Scores;
using Tuneality.Core.Songs.Scores.Playables;
using Tuneality.Core.Users;
using Tuneality.Midi.Recording;

namespace Tuneality.Core.Grading.Training {
    /// <summary>The parts to train on, in order.</summary>
    public class TrainingSession(UserTrainingState userState) {
        /// <summary>
        /// Addition order is play order; lookup uses IndexOf on a class without Equals, so prev
        /// must be the same instance handed out.
        /// </summary>
        readonly List<IPlayableTrainer> _trainers = new();
        bool _ended;
        public UserTrainingState UserState => userState;

        /// <summary>
        /// One trainer per part in score order, all sharing this session's user state; returns this
        /// for chaining.
        /// </summary>
        public TrainingSession WithScore(Score score) {
            foreach (var part in score.Parts) _trainers.Add(new ScorePartTrainer(userState, part));
            return this;
        }

        public async UniTask<TrainingSession> AddPlayableId(PlayableIdentifier id) {
            var score = await Me.Cache.LoadSheetMusic(id.ArtistId, id.ScoreSlug);
            // PlayableIdentifier already ensures PartNumber is at least 1, so only the top is
            // checked: a two-part score with PartNumber 3 throws, while 2 takes Parts[1].
            if (id.PartNumber > score.Parts.Length) {
                throw new System.ArgumentOutOfRangeException(nameof(id), $"{score.Title} has {score.Parts.Length} parts, not {id.PartNumber}");
            }
            _trainers.Add(new ScorePartTrainer(userState, score.Parts[id.PartNumber - 1]));
            return this;
        }

        public async UniTask<TrainingSession> AddLessonChallenges(IEnumerable<LessonChallenge> challenges) {
            // Loaded one after another, so parts play in the order given; each challenge's
            // InstrumentType is not read here.
            foreach (var challenge in challenges) await AddPlayableId(new PlayableIdentifier(challenge.PlayableId));
            return this;
        }

        /// <summary>The trainer after prev (the first when prev is null); null at the end or once ended.</summary>
        public UniTask<IPlayableTrainer?> GetNextScoreTrainer(IPlayableTrainer? prev) {
            // With three trainers, a null prev gives index 0 and the trainer at index 2 gives 3,
            // past the end, so null. A prev not in the list gives -1 + 1, index 0 again.
            var next = prev == null ? 0 : _trainers.IndexOf(prev) + 1;
            return UniTask.FromResult(_ended || next >= _trainers.Count ? null : _trainers[next]);
        }

        /// <summary>
        /// Only sets the flag, read on the next GetNextScoreTrainer call; a trainer already handed
        /// out is not stopped here.
        /// </summary>
        public void EndSessionNow() => _ended = true;
    }
}

namespace Tuneality.Core.Grading.Training.Trainers {
    public interface IPlayableTrainer {
        UserTrainingState UserState { get; }
        ScorePart ScorePart { get; }
        GradingOptions? GradeOpts { get; }
        UniTask<GradingOptions?> GetNextGradingOptions();
    }

    public record GradingOptions(Skill Skill);
}

namespace Tuneality.Core.Grading.Training.Trainers.PlayableTrainers {
    /// <summary>Trains one part: grades it once.</summary>
    public class ScorePartTrainer(UserTrainingState userState, ScorePart scorePart) : IPlayableTrainer {
        public UserTrainingState UserState => userState;
        public ScorePart ScorePart => scorePart;
        public GradingOptions? GradeOpts { get; private set; }

        public UniTask<GradingOptions?> GetNextGradingOptions() {
            // Options come only on the first call for a part with notes; later calls and empty
            // parts give null, so a loop on this grades a part at most once.
            if (GradeOpts != null || scorePart.Notes.Length == 0) return UniTask.FromResult<GradingOptions?>(null);
            return UniTask.FromResult<GradingOptions?>(GradeOpts = new(new Skill(scorePart.Staves)));
        }

        public override string ToString() => $"{scorePart.Name} ({scorePart.Staves} staves, {scorePart.Notes.Length} notes)";
    }
}

namespace Tuneality.Core.Grading.Graded {
    public class GradedAttempt(int noteCount) {
        /// <summary>Notes graded so far.</summary>
        public int Graded { get; private set; }
        public int Correct { get; private set; }
        /// <summary>
        /// A zero-note part counts as complete before any note is read.
        /// </summary>
        public bool IsComplete => Graded == noteCount;

        public void Add(bool correct) {
            Graded++;
            if (correct) Correct++;
        }

        public override string ToString() => $"{Correct} of {Graded} right, {noteCount} notes";
    }
}

namespace Tuneality.Core.Grading.Gradings {
    public class Grader(IZContext context, IPlayableTrainer trainer, MidiDeviceRecording recording,
        PlayVisualization visualization, UserScoreSession session) : TransientObject(context) {
        // Continuations run asynchronously, so an ended grading goes on only after EndSessionNow's caller returns.
        readonly TaskCompletionSource<int?> _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>
        /// Sized from the part's note count, so IsComplete turns true once every note has been
        /// graded.
        /// </summary>
        public GradedAttempt CurrentAttempt { get; } = new(trainer.ScorePart.Notes.Length);

        public async UniTask<GradedAttempt> GradeSession(GradingOptions opts) {
            var part = trainer.ScorePart;
            // Attached before any note is read, so the score session has the attempt even when
            // grading ends early.
            session.Attempt = CurrentAttempt;
            visualization.gameObject.SetActive(true);
            // Races the next note against the end signal: WhenAny yields the winning task and the
            // second await its value. A null from a closed device or from EndSessionNow ends the
            // loop, as does a complete attempt.
            while (!CurrentAttempt.IsComplete && await await Task.WhenAny(recording.ReadNote().AsTask(), _ended.Task) is int note) {
                // Compared by index: part notes 60 62 64 played as 60 62 65 give Correct 2 with
                // Graded 3.
                CurrentAttempt.Add(note == part.Notes[CurrentAttempt.Graded]);
                visualization.UpdateGrade(this);
            }
            visualization.gameObject.SetActive(false);
            Log.Information("[GRADE] {part}: {attempt}; played {notes}", part.Name, CurrentAttempt, recording.Notes);
            return CurrentAttempt;
        }

        /// <summary>
        /// TrySetResult lets later calls pass quietly; only the first one ends the grading.
        /// </summary>
        public void EndSessionNow() => _ended.TrySetResult(null);
    }
}

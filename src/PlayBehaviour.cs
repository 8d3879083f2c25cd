using System;
using System.Collections.Generic;
using System.Linq;
using Components.Splash;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Data.Attributes;
using IZ.Core.Utils;
using Lib.Behaviours;
using Pages.Play.InfiniteScroll;
using Tuneality.Core.Engraving;
using Tuneality.Core.Grading.Graded;
using Tuneality.Core.Grading.Gradings;
using Tuneality.Core.Grading.PracticePlanning;
using Tuneality.Core.Grading.Training;
using Tuneality.Core.Grading.Training.Trainers;
using Tuneality.Core.Grading.Training.Trainers.PlayableTrainers;
using Tuneality.Core.Lessons;
using Tuneality.Core.Skills.Levels;
using Tuneality.Core.Songs;
using Tuneality.Core.Songs.Scores;
using Tuneality.Core.Songs.Scores.Playables;
using Tuneality.Core.Users;
using Tuneality.Midi.Recording;
using Tune;
using Tune.AppFlow;
using UnityEngine;
using Zenject;

namespace Pages.Play
{
    [ApiDocs("Container for the song itself")]
    public class PlayBehaviour : TuneBehaviour {
        [SerializeField] public LoadingScreen LoadingScreen = default!;

        bool _requestQuit = false;
        readonly Dictionary<EngravingVisualization, PlayVisualization> _visualizations = new();
        Grader? _grader;
        TrainingSession? _trainingSession;
        AppFlow _appFlow = default!;
        LoadingHandle? _loadingHandle;
        /// <summary>
        /// True while a grader or training session is set, until a quit is requested; the Train loop
        /// ends once it turns false.
        /// </summary>
        public bool IsPlaying => !_requestQuit && (_grader != null || _trainingSession != null);
        public TrainingSession? CurrentSession => _trainingSession;
        public IPlayableTrainer? CurrentTrainer { get; private set; }
        EngravingVisualization SelectedVisualizationType => EngravingVisualization.InfiniteScroll;
        PlayVisualization Visualization => _visualizations[SelectedVisualizationType];

        [Inject]
        public void Constructor([Inject] AppFlow appFlow, [Inject] InfiniteScrollViz infiniteScrollViz) {
            _appFlow = appFlow;

            _visualizations[EngravingVisualization.InfiniteScroll] = infiniteScrollViz;

            // Views start hidden; only the selected one is used while grading.
            foreach (var v in _visualizations.Values) {
                v.gameObject.SetActive(false);
            }

            // The whole screen stays hidden until a Play call activates it.
            gameObject.SetActive(false);
            LoadingScreen.Hide();
        }

        public async UniTask<bool> RequestQuit(string reason) {
            if (!IsPlaying) return true;

            // The one-frame delay makes the quit happen on a later frame, after the caller's
            // current work.
            await UniTask.Delay(1);
            QuitGame(reason);
            return true;
        }

        void QuitGame(string reason) {
            Log.Information("[PLAY] quitting game ({reason})...", reason);

            // Both the session and the grader are ended, since either may be active when a quit
            // comes in.
            if (_trainingSession != null) _trainingSession.EndSessionNow();
            if (_grader != null) _grader.EndSessionNow();

            _appFlow.VirtualKeyboard.Close();

            // Set last so that IsPlaying stays true while the session and grader are being ended.
            _requestQuit = true;

            Log.Information("[PLAY] quit game ({reason})...", reason);
        }

        /// <summary>
        /// Plays an id that is known ahead of time. Useful when coming from a playlist, or the like.
        /// </summary>
        /// <param name="delly"></param>
        /// <param name="playableId"></param>
        /// <param name="instrumentType"></param>
        /// <returns></returns>
        public UniTask<bool> PlayPlayable(IPlayBehaviourDelegate? delly, string? playableId,
            InstrumentType instrumentType = InstrumentType.Piano) {
            return PlayScorePart(delly, async state => {
                if (string.IsNullOrWhiteSpace(playableId)) {
                    Log.Information("[PLAY] received NULL score ID");
                    return null;
                }

                PlayableIdentifier identifier;
                try {
                    // A malformed ID throws; it is logged, a toast is shown, and null is returned
                    // instead of a session.
                    identifier = new PlayableIdentifier(playableId);
                }
                catch (Exception _ex) {
                    Log.Error(_ex, "failed to parse playable {id}", playableId);
                    Toasts.ShowError("Failed to identify song");
                    return null;
                }

                var plan = new TrainingSession(state);
                return await plan.AddPlayableId(identifier);
            }, instrumentType);
        }

        /// <summary>
        /// Plays a lesson/course challenge.
        /// </summary>
        /// <param name="delly">The delegate to notify of playing resulted in a change.</param>
        /// <param name="challenges"></param>
        public UniTask<bool> PlayChallenge(IPlayBehaviourDelegate? delly, params LessonChallenge[] challenges) {
            return PlayScorePart(delly, async state => {
                var plan = new TrainingSession(state);
                return await plan.AddLessonChallenges(challenges);
            }, challenges.First().InstrumentType);
        }

        /// <summary>
        /// Plays a sheet music (score), e.g. songs like "greensleeves".
        /// </summary>
        /// <param name="delly">The delegate to notify of playing resulted in a change.</param>
        /// <param name="artistId"></param>
        /// <param name="scoreSlug"></param>
        /// <param name="instrumentType"></param>
        public UniTask<bool> PlaySheetMusic(IPlayBehaviourDelegate? delly, string artistId, string scoreSlug,
            InstrumentType instrumentType = InstrumentType.Piano) {
            return PlayScorePart(delly, async state => {
                var plan = new TrainingSession(state);
                var score = await Me.Cache.LoadSheetMusic(artistId, scoreSlug);
                return plan.WithScore(score);
            }, instrumentType);
        }

        /// <summary>
        /// Plays a loaded score.
        /// </summary>
        /// <param name="delly">The delegate to notify of playing resulted in a change.</param>
        /// <param name="score"></param>
        /// <param name="instrumentType"></param>
        public UniTask<bool> PlayScore(IPlayBehaviourDelegate? delly, Score score,
            InstrumentType instrumentType = InstrumentType.Piano) {
            return PlayScorePart(delly, state => {
                var plan = new TrainingSession(state);
                return UniTask.FromResult(plan.WithScore(score));
            }, instrumentType);
        }

        /// <summary>
        /// Shared entry for all play requests: it loads the training state for the instrument,
        /// builds the session through the given callback and then trains. The delegate is notified
        /// of the end on every failure path.
        /// </summary>
        async UniTask<bool> PlayScorePart(IPlayBehaviourDelegate? delly, Func<UserTrainingState, UniTask<TrainingSession?>> train, InstrumentType instrumentType) {
            TrainingSession? session = null;

            try {
                gameObject.SetActive(true);
                LoadingScreen.SetLoadingText("Next...");
                var state = await Me.PlaySessions.GetInstrumentTrainingState(instrumentType);
                if (state == null) {
                    SetPlayEnded(delly);
                    return false; // cannot play; cannot proceed
                }
                session = await train.Invoke(state);
            } catch (Exception _ex) {
                Log.Error(_ex, "[PLAY] score part ended due to exception");
                _appFlow.Toasts.ShowError("Play", _ex.Message);
                SetPlayEnded(delly);
                return false;
            }
            // A null session from the callback (for example, an unreadable playable ID) is passed
            // on to Train unchanged.
            return await Train(delly, session, null);
        }

        /// <summary>
        /// Lets everyone, including the delegate, know the play has ended.
        /// </summary>
        /// <param name="delly"></param>
        void SetPlayEnded(IPlayBehaviourDelegate? delly) {
            Log.Information("[PLAY] play ended; hiding...");
            _appFlow.VirtualKeyboard.Close();
            delly?.OnPlayFinished();
            _grader = null;
            _trainingSession = null;
            CurrentTrainer = null;
            gameObject.SetActive(false);
            LoadingScreen.Hide();
        }

        /// <summary>
        /// Makes sure that the instrument provided is qualified and valid.
        /// </summary>
        /// <param name="allowVirtual"></param>
        /// <param name="instrumentType"></param>
        /// <param name="inst"></param>
        /// <returns></returns>
        async UniTask<IRecordingInputDevice?> EnsureInstrument(bool allowVirtual, InstrumentType instrumentType, IRecordingInputDevice? inst) {
            // If MIDI from the instrument is not allowed, disqualify.
            if (inst is VirtualMidiInputDevice && !allowVirtual) {
                Log.Warning("[INSTRUMENT] had a virtual device, no longer allowed");
                inst = null;
            }

            // If we're not playing the right instrument, trash it and select a new one.
            if (inst?.InstrumentCategory != InstrumentTypes.ToInstrumentCategory(instrumentType)) {
                inst = null;
            }

            // Give them the cleared out instrument if we have one.
            if (inst != null) return inst;

            // Otherwise, select a new one.
            LoadingScreen.SetLoadingText();
            return await _appFlow.SelectInstrument(allowVirtual, instrumentType);
        }

        async UniTask<bool> Train(IPlayBehaviourDelegate? delly, TrainingSession trainingSession,
            IRecordingInputDevice? inst = null) {
            _trainingSession = trainingSession;

            gameObject.SetActive(true);
            // Clears a quit left over from the last session; otherwise the loop would end at once.
            _requestQuit = false;
            var finished = false;

            // We don't know the song title or score parts reading through that yet, so don't know the title.
            LoadingScreen.SetLoadingText("Next...");

            IPlayableTrainer? prevTrainer = null;
            UserScoreSession? snap = null;

            try {
                // The loop runs until IsPlaying turns false, the session has no next trainer, the
                // trainer has no grading options or no instrument is found.
                while (IsPlaying) {
                    var trainer = await trainingSession.GetNextScoreTrainer(prevTrainer);
                    // If null, no more songs - we've finished!
                    if (trainer == null) {
                        finished = true;
                        break;
                    }

                    CurrentTrainer = trainer;
                    Log.Information("[TRAIN] next trainer: {trainer}", CurrentTrainer);

                    // If there's no grading options, we're done.
                    LoadingScreen.SetLoadingText("Next...");
                    var opts = await CurrentTrainer.GetNextGradingOptions();
                    if (opts == null) {
                        finished = true;
                        break;
                    }

                    // Disqualify! Or, ensure we have the instrument we need.
                    inst = await EnsureInstrument(opts.Skill.IsSingleStaff(), trainingSession.UserState.InstrumentType, inst);
                    // No instrument was chosen, so training stops and the finally block reports
                    // the end; finished stays false.
                    if (inst == null) break; // Failed to get keyboard. Stop.

                    delly?.OnBeginningToPlay(CurrentTrainer);

                    // We can take a snapshot of the current score, generate the user score, and save it, since, at the
                    //  point the user actually starts playing and gets a partial, their account will have been
                    //  debited and they lose access.
                    _loadingHandle = LoadingScreen.SetLoadingText("Saving...");
                    // The score is started and saved before grading begins, so progress is
                    // recorded as soon as the learner starts a part.
                    snap = await CurrentTrainer.UserState.BeginScore(CurrentTrainer.ScorePart, CurrentTrainer.GradeOpts);

                    _grader = new Grader(Context, CurrentTrainer, new MidiDeviceRecording(Context, inst),
                        Visualization, snap);

                    LoadingScreen.Hide();
                    await _grader.GradeSession(opts);

                    if (Me.CurrentUser != null) Me.CurrentUser.Flags |= TuneUserFlag.PlayedSong;

                    // Passing the finished trainer back lets the session choose what follows it.
                    prevTrainer = CurrentTrainer;
                }
            }
            catch (Exception _ex) {
                Log.Error(_ex, "[PLAY] training ended due to exception");
                _appFlow.Toasts.ShowError("Train", _ex.Message);
            }
            finally {
                // Runs on every exit (finish, quit, missing instrument or exception), so the
                // delegate is always told and the grader, session and trainer are cleared.
                SetPlayEnded(delly);
            }

            Log.Information("[PLAY] training ended");
            // True only when the session ran out of trainers or grading options; a quit, a missing
            // instrument or an exception returns false.
            return finished;
        }
    }

    public interface IPlayBehaviourDelegate {
        void OnBeginningToPlay(IPlayableTrainer next);
        void OnPlayFinished();
    }

    /// <summary>
    /// Base for the UI of the play behaviour; knows about grade data
    /// </summary>
    public abstract class PlayUI : TuneUiBehaviour {
        protected Grader? Grader { get; private set; }
        protected GradedAttempt? CurrentAttempt => Grader?.CurrentAttempt;

        /// <summary>
        /// The UI is ready only after UpdateGrade has supplied a grader.
        /// </summary>
        public override bool IsReady => base.IsReady && Grader != null;

        public virtual void OnPauseState(Components.Pausing.PauseSource state, Components.Pausing.PauseSource source,
            Components.Pausing.PauseSource old) {
        }

        public void UpdateGrade(Grader grader) {
            Grader = grader;
            RenderData();
        }
    }
}

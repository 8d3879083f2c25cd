/*
 * Runs the play page end to end on a PlayerLoop with notes fed as text, then checks delegate
 * calls, recorded score sessions, the user flag and the scroll position. Page resets the static
 * user, song cache and recorded sessions before each page, since they live in Me and outlive a
 * test. The class is its own delegate, so _said shows the order of begin and finish calls.
 */
using Cysharp.Threading.Tasks;
using Pages.Play;
using Pages.Play.InfiniteScroll;
using Tune.AppFlow;
using Tuneality.Core.Grading.Training.Trainers;
using Tuneality.Core.Songs;
using Tuneality.Core.Songs.Scores;
using Tuneality.Core.Users;
using Tuneality.Midi.Devices;
using Tuneality.Midi.Recording;
using UnityEngine;
using Xunit;

public class PlayTests : IPlayBehaviourDelegate {
    /// <summary>
    /// Melody has one staff and three notes, Piano two staves and two notes; the note strings below
    /// are counted against these.
    /// </summary>
    static readonly Score TwoParts = new("Two", [new("Melody", 1, [60, 62, 64]), new("Piano", 2, [48, 50])]);
    readonly InfiniteScrollViz _viz = new();
    string _said = "";

    void IPlayBehaviourDelegate.OnBeginningToPlay(IPlayableTrainer next) => _said += $"begin {next.ScorePart.Name};";
    void IPlayBehaviourDelegate.OnPlayFinished() => _said += "finished;";

    /// <summary>The page joined as the start joins it; notes come from the keyboard, or the on-screen one without it.</summary>
    PlayBehaviour Page(TextReader notes, bool keyboard = true) {
        Me.CurrentUser = new TuneUser();
        Me.Cache = new SongCache(Path.Combine(AppContext.BaseDirectory, "../../../../songs"));
        Me.PlaySessions.ScoreSessions.Clear();
        // With a keyboard, the on-screen device gets an empty reader and yields null at once;
        // without one, the notes go to the on-screen device.
        var appFlow = new AppFlow(new VirtualKeyboard(new VirtualMidiInputDevice(keyboard ? new StringReader("") : notes)));
        if (keyboard) appFlow.Instruments.Add(new MidiKeyboard(notes));
        var page = new PlayBehaviour { LoadingScreen = new() };
        page.Constructor(appFlow, _viz);
        return page;
    }

    PlayBehaviour Page(string notes, bool keyboard = true) => Page(new StringReader(notes.Replace(' ', '\n')), keyboard);

    static bool Run(Func<UniTask<bool>> play) => PlayerLoop.Run(async () => await play());

    [Fact]
    public void PlayScore_GradesEveryPartOnTheKeyboard() {
        // Melody hears 60 62 65, two right; Piano hears 48 50, both right; hence [2, 2].
        var page = Page("60 62 65 48 50");
        Assert.True(Run(() => page.PlayScore(this, TwoParts)));
        Assert.Equal("begin Melody;begin Piano;finished;", _said);
        Assert.Equal([2, 2], Me.PlaySessions.ScoreSessions.Select(s => s.Attempt!.Correct));
    }

    [Fact]
    public void Progress_KeepsEachPartBegunWithItsAttempt() {
        // Piano gets one of its two notes before input runs out, so its attempt is incomplete, yet
        // both parts are recorded.
        var page = Page("60 62 64 48");
        Run(() => page.PlayScore(this, TwoParts));
        Assert.Equal(TwoParts.Parts, Me.PlaySessions.ScoreSessions.Select(s => s.Part));
        Assert.Equal([true, false], Me.PlaySessions.ScoreSessions.Select(s => s.Attempt!.IsComplete));
        Assert.Equal(TuneUserFlag.PlayedSong, Me.CurrentUser!.Flags);
    }

    [Fact]
    public void GradeView_ScrollsOneBeatANote() {
        var page = Page("60 62 64");
        Run(() => page.PlayScore(this, TwoParts));
        Assert.Equal(new Vector2(3 * 40, 0), _viz.Position);
    }

    [Fact]
    public void PlaySheetMusic_PlaysTheSongFromItsFolder() {
        var page = Page("69 72 74 76 77 76 74 71 57 64 55 62");
        Assert.True(Run(() => page.PlaySheetMusic(this, "traditional", "greensleeves")));
        Assert.Equal("begin Melody;begin Piano;finished;", _said);
    }

    [Fact]
    public void PlayPlayable_PlaysThePartNamed() {
        var page = Page("57 64 55 62");
        Assert.True(Run(() => page.PlayPlayable(this, "traditional/greensleeves/2")));
        Assert.Equal("begin Piano;finished;", _said);
    }

    [Fact]
    public void PlayChallenge_PlaysEachChallenge() {
        var page = Page("57 64 55 62 69");
        // Challenges play in the order given, part 2 first, so the first four notes go to Piano
        // and 69 starts the Melody.
        Assert.True(Run(() => page.PlayChallenge(this, new("traditional/greensleeves/2", InstrumentType.Piano),
            new("traditional/greensleeves/1", InstrumentType.Piano))));
        Assert.Equal("begin Piano;begin Melody;finished;", _said);
    }

    [Fact]
    public void RequestQuit_EndsAPlayAndLeavesNoPlayAlone() {
        // Waiting never yields a line, so only RequestQuit can end a play here.
        var page = Page(new Waiting());
        Assert.True(Run(() => page.RequestQuit("idle")));
        // The play is started, not awaited, so RequestQuit runs while it waits for a note; the
        // play then returns false.
        Assert.False(Run(async () => {
            var play = page.PlayScore(this, TwoParts);
            await page.RequestQuit("test");
            return await play;
        }));
        Assert.Equal("begin Melody;finished;", _said);
    }

    [Fact]
    public void WithoutKeyboard_OnlyOneStaffPartsPlayOnScreen() {
        // The one-staff part 1 plays on the on-screen keyboard; the two-staff part 2 returns false
        // with a finish but no begin.
        var page = Page("69 72 74 76 77 76 74 71", keyboard: false);
        Assert.True(Run(() => page.PlayPlayable(this, "traditional/greensleeves/1")));
        Assert.False(Run(() => page.PlayPlayable(this, "traditional/greensleeves/2")));
        Assert.Equal("begin Melody;finished;finished;", _said);
    }

    [Fact]
    public void UnplayableRequests_PlayNothing() {
        var page = Page("60");
        // A blank id, a malformed id, a part past the end and a missing score each give false and
        // only a finish call.
        Assert.False(Run(() => page.PlayPlayable(this, " ")));
        Assert.False(Run(() => page.PlayPlayable(this, "nonsense")));
        Assert.False(Run(() => page.PlayPlayable(this, "traditional/greensleeves/3")));
        Assert.False(Run(() => page.PlaySheetMusic(this, "nobody", "nothing")));
        Assert.Equal("finished;finished;finished;finished;", _said);
        Me.CurrentUser = null;
        Assert.False(Run(() => page.PlayScore(this, TwoParts)));
        Assert.Equal("finished;finished;finished;finished;finished;", _said);
    }

    [Fact]
    public void ScrubSpeed_IsFourTimesTheDistanceButNeverUnder100() {
        // Distance 10 times four is 40, raised to 100; the 3-4-5 distance 50 times four gives 200.
        Assert.Equal(100, new ScrubTo(1, new(0, 0), new(10, 0)).Speed);
        Assert.Equal(200, new ScrubTo(1, new(0, 0), new(30, 40)).Speed);
    }

    /// <summary>A device that never plays a note.</summary>
    class Waiting : TextReader {
        public override string? ReadLine() {
            Thread.Sleep(Timeout.Infinite);
            return null;
        }
    }
}

// The host's part: does what the engine and Zenject do in the game, then runs the play its arguments name.
using System;
using System.Linq;
using System.Threading;
using Pages.Play;
using Pages.Play.InfiniteScroll;
using Serilog;
using Tune.AppFlow;
using Tuneality.Core.Grading.Training.Trainers;
using Tuneality.Core.Lessons;
using Tuneality.Core.Songs;
using Tuneality.Core.Users;
using Tuneality.Midi.Devices;
using Tuneality.Midi.Recording;
using UnityEngine;

// Logs plain messages to the console, signs in a fresh user and builds an AppFlow whose on-screen
// keyboard reads notes from standard input. Unless PLAY_NO_KEYBOARD is 1, a plugged-in keyboard
// reading the same input is also added. The play page gets that flow and an InfiniteScrollViz,
// then PlayerLoop.Run keeps every await of the chosen play on one loop until it returns.
Log.Logger = new LoggerConfiguration().WriteTo.Console(outputTemplate: "{Message:lj}{NewLine}{Exception}").CreateLogger();
Me.CurrentUser = new TuneUser();
var appFlow = new AppFlow(new VirtualKeyboard(new VirtualMidiInputDevice(Console.In)));
if (Environment.GetEnvironmentVariable("PLAY_NO_KEYBOARD") != "1") appFlow.Instruments.Add(new MidiKeyboard(Console.In));
var play = new PlayBehaviour { LoadingScreen = new() };
play.Constructor(appFlow, new InfiniteScrollViz());
var delly = new PrintingDelegate();

var result = PlayerLoop.Run(async () => {
    // Captured inside Run, because the Ctrl+C handler runs on another thread and must post back
    // onto this loop.
    var loop = SynchronizationContext.Current!;
    Console.CancelKeyPress += (sender, e) => {
        // Cancelling keeps the process alive, so RequestQuit can end the play and Run still
        // returns its result.
        e.Cancel = true;
        loop.Post(state => _ = play.RequestQuit("Ctrl+C"), null);
    };
    // The challenge pattern needs at least one id, each made a Piano challenge; any other shape
    // throws the usage text.
    return args switch {
        ["score", var file] => await play.PlayScore(delly, SongCache.Read(file)),
        ["sheet", var artist, var slug] => await play.PlaySheetMusic(delly, artist, slug),
        ["playable", var id] => await play.PlayPlayable(delly, id),
        ["challenge", _, ..] => await play.PlayChallenge(delly,
            args.Skip(1).Select(id => new LessonChallenge(id, InstrumentType.Piano)).ToArray()),
        _ => throw new ArgumentException("usage: score FILE | sheet ARTIST SLUG | playable ID | challenge ID..."),
    };
});
Console.WriteLine($"Play returned {result}");

class PrintingDelegate : IPlayBehaviourDelegate {
    public void OnBeginningToPlay(IPlayableTrainer next) => Console.WriteLine($"Beginning to play {next}");
    public void OnPlayFinished() => Console.WriteLine("Play finished");
}

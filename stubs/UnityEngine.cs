// Stand-in for the Unity engine (not rebuilt): only the members this project calls, plus the engine's
// main thread (PlayerLoop), on which every behaviour runs and awaits resume, one piece of work at a time.
using System;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace UnityEngine {
    public class GameObject {
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;
    }

    public class MonoBehaviour {
        public GameObject gameObject { get; } = new();
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }

    public record struct Vector2(float x, float y) {
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    /// <summary>The engine's frames: runs what is posted in turn on the calling thread until main ends.</summary>
    public sealed class PlayerLoop : SynchronizationContext {
        readonly Channel<(SendOrPostCallback, object?)> _work = Channel.CreateUnbounded<(SendOrPostCallback, object?)>();

        public override void Post(SendOrPostCallback d, object? state) => _work.Writer.TryWrite((d, state));

        public static T Run<T>(Func<Task<T>> main) {
            var loop = new PlayerLoop();
            var prev = Current;
            SetSynchronizationContext(loop);
            try {
                var task = main();
                task.ContinueWith(_ => loop._work.Writer.Complete(), TaskScheduler.Default);
                while (loop._work.Reader.WaitToReadAsync().AsTask().Result) {
                    while (loop._work.Reader.TryRead(out var work)) work.Item1(work.Item2);
                }
                return task.GetAwaiter().GetResult();
            } finally {
                SetSynchronizationContext(prev);
            }
        }
    }
}

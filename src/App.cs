/*
 * Gives the play page its app services: behaviours that each own an IZContext, a UI base that
 * renders only when ready, a loading screen and toasts that just log, and AppFlow, which picks the
 * instrument for a part. SelectInstrument looks first in Instruments for a device of the part's
 * category. It falls back to opening the on-screen keyboard when virtual play is allowed, and
 * shows an error toast when neither gives one.
 */
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Utils;
using Tuneality.Core.Songs;
using Tuneality.Midi.Recording;
using UnityEngine;

namespace Tune {
    public class TuneBehaviour : MonoBehaviour {
        public IZContext Context { get; } = new();
    }
}

namespace Lib.Behaviours {
    public abstract class TuneUiBehaviour : Tune.TuneBehaviour {
        /// <summary>
        /// Subclasses may override this; by default an inactive object makes RenderData skip Render
        /// until SetActive(true).
        /// </summary>
        public virtual bool IsReady => gameObject.activeSelf;

        public void RenderData() {
            if (IsReady) Render();
        }

        protected abstract void Render();
    }
}

namespace Components.Splash {
    public record LoadingHandle(string? Text);

    public class LoadingScreen : MonoBehaviour {
        /// <summary>
        /// Activates the screen on each call, so a hidden screen shows again; the handle only
        /// carries the text.
        /// </summary>
        public LoadingHandle SetLoadingText(string? text = null) {
            gameObject.SetActive(true);
            Log.Information("[LOADING] {text}", text);
            return new(text);
        }

        public void Hide() => gameObject.SetActive(false);
    }
}

namespace Components.Pausing {
    [System.Flags]
    public enum PauseSource { None }
}

namespace Tune.AppFlow {
    public class AppFlow(VirtualKeyboard virtualKeyboard) {
        public Toasts Toasts { get; } = new();
        public VirtualKeyboard VirtualKeyboard => virtualKeyboard;
        /// <summary>The instruments plugged into the device.</summary>
        public List<IRecordingInputDevice> Instruments { get; } = new();

        public UniTask<IRecordingInputDevice?> SelectInstrument(bool allowVirtual, InstrumentType instrumentType) {
            var category = InstrumentTypes.ToInstrumentCategory(instrumentType);
            // Takes the first match in insertion order; Piano maps to Keyboard, so a MidiKeyboard
            // in the list is chosen. The on-screen keyboard is never in this list, only the
            // fallback.
            var inst = Instruments.FirstOrDefault(i => i.InstrumentCategory == category);
            if (inst == null && allowVirtual) inst = VirtualKeyboard.Open();
            if (inst == null) Toasts.ShowError("Instrument", $"Plug in a {category} to play this part");
            // Null when nothing fits and virtual play is not allowed, after the toast; callers
            // must handle null.
            return UniTask.FromResult(inst);
        }
    }

    public class Toasts {
        public static void ShowError(string message) => Log.Warning("[TOAST] {message}", message);
        public void ShowError(string title, string message) => ShowError($"{title}: {message}");
    }

    /// <summary>The on-screen keyboard.</summary>
    public class VirtualKeyboard(VirtualMidiInputDevice device) : MonoBehaviour {
        public VirtualMidiInputDevice Open() {
            gameObject.SetActive(true);
            return device;
        }

        public void Close() => gameObject.SetActive(false);
    }
}

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using IZ.Core.Contexts;
using IZ.Core.Data;
using Tuneality.Core.Songs;

namespace Tuneality.Midi.Recording {
    public interface IRecordingInputDevice {
        InstrumentCategory InstrumentCategory { get; }
        /// <summary>The next note played; null once the device is closed. Never blocks the caller.</summary>
        UniTask<int?> ReadNote();
    }

    /// <summary>The on-screen keyboard's device: its taps arrive as lines of text, one MIDI note number each.</summary>
    public class VirtualMidiInputDevice(TextReader taps) : IRecordingInputDevice {
        public InstrumentCategory InstrumentCategory => InstrumentCategory.Keyboard;

        public async UniTask<int?> ReadNote() {
            while (await Task.Run(taps.ReadLine) is { } line) {
                if (int.TryParse(line, out var note)) return note;
            }
            return null;
        }
    }

    /// <summary>Reads from a device and keeps the notes played.</summary>
    public class MidiDeviceRecording(IZContext context, IRecordingInputDevice device) : TransientObject(context) {
        public List<int> Notes { get; } = new();

        public async UniTask<int?> ReadNote() {
            var note = await device.ReadNote();
            if (note != null) Notes.Add(note.Value);
            return note;
        }
    }
}

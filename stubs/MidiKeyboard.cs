// Stand-in for a MIDI keyboard plugged into the device (a device; not rebuilt): one MIDI note number a line of text.
using System.IO;
using Cysharp.Threading.Tasks;
using Tuneality.Core.Songs;
using Tuneality.Midi.Recording;

namespace Tuneality.Midi.Devices {
    public class MidiKeyboard(TextReader input) : IRecordingInputDevice {
        readonly VirtualMidiInputDevice _lines = new(input);
        public InstrumentCategory InstrumentCategory => InstrumentCategory.Keyboard;
        public UniTask<int?> ReadNote() => _lines.ReadNote();
    }
}

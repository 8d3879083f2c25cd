/*
 * Defines song data and its loading: scores read as web-style JSON (camelCase, case-insensitive
 * names) into Score and ScorePart records. It also maps instrument type to category and parses
 * artist/slug/part ids in PlayableIdentifier. SongCache builds a score's path from folder, artist
 * and slug, then reads it synchronously into an already-completed UniTask.
 */
using System;
using System.IO;
using System.Text.Json;
using Cysharp.Threading.Tasks;
using Tuneality.Core.Songs.Scores;

namespace Tuneality.Core.Songs {
    public enum InstrumentType { Piano }

    public enum InstrumentCategory { Keyboard }

    public static class InstrumentTypes {
        /// <summary>
        /// Only Piano is known; any other value, such as a cast integer, throws.
        /// </summary>
        public static InstrumentCategory ToInstrumentCategory(InstrumentType type) => type switch {
            InstrumentType.Piano => InstrumentCategory.Keyboard,
            _ => throw new ArgumentOutOfRangeException(nameof(type)),
        };
    }

    /// <summary>The scores on the device: {folder}/{artistId}/{scoreSlug}.json.</summary>
    public class SongCache(string folder) {
        public UniTask<Score> LoadSheetMusic(string artistId, string scoreSlug) =>
            UniTask.FromResult(Read(Path.Combine(folder, artistId, scoreSlug + ".json")));

        public static Score Read(string path) =>
            JsonSerializer.Deserialize<Score>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
    }
}

namespace Tuneality.Core.Songs.Scores {
    public record Score(string Title, ScorePart[] Parts);

    /// <summary>One part of a score: its notes as MIDI numbers, one a beat.</summary>
    public record ScorePart(string Name, int Staves, int[] Notes);
}

namespace Tuneality.Core.Songs.Scores.Playables {
    /// <summary>Names one part of a score: artistId/scoreSlug/partNumber, the part counted from 1.</summary>
    public class PlayableIdentifier {
        public string ArtistId { get; }
        public string ScoreSlug { get; }
        public int PartNumber { get; }

        public PlayableIdentifier(string id) {
            var parts = id.Split('/');
            // Needs exactly three slash-separated fields, non-empty artist and slug, and a whole
            // part number of at least 1. traditional/greensleeves/2 gives part 2; nonsense, a/b/0
            // and a//1 throw FormatException.
            if (parts.Length != 3 || parts[0] == "" || parts[1] == "" || !int.TryParse(parts[2], out var number) || number < 1) {
                throw new FormatException($"not a playable id: {id}");
            }
            (ArtistId, ScoreSlug, PartNumber) = (parts[0], parts[1], number);
        }
    }
}

namespace Tuneality.Core.Skills.Levels {
    public record Skill(int Staves) {
        /// <summary>The part is read from one staff.</summary>
        public bool IsSingleStaff() => Staves == 1;
    }
}

namespace Tuneality.Core.Lessons {
    public record LessonChallenge(string PlayableId, Songs.InstrumentType InstrumentType);
}

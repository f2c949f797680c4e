using System.Text.RegularExpressions;

namespace SydeTor.Meetings;

/// <summary>Normalizes Whisper's non-speech bracket markers without changing spoken text.</summary>
public static partial class MeetingTranscriptText
{
    public static string Clean(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;
        // Each marker becomes a space rather than nothing, so the words around it stay apart.
        // "[BLANK_AUDIO]" and "[blank audio]" both match.
        var withoutNoiseMarkers = BlankAudioMarker().Replace(value, " ");
        return Whitespace().Replace(withoutNoiseMarkers, " ").Trim();
    }

    [GeneratedRegex(@"\[BLANK(?:_|\s+)AUDIO\]", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex BlankAudioMarker();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();
}

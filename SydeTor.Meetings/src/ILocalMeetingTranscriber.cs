namespace SydeTor.Meetings;

/// <summary>
/// Local speech-to-text over a WAV stream; hints are optional.
/// </summary>
public interface ILocalMeetingTranscriber
{
    string ModelId { get; }
    Task<LocalMeetingTranscript> TranscribeAsync(Stream wavAudio, string? languageHint = null, string? vocabularyHint = null, CancellationToken cancellationToken = default);
}

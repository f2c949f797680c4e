using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SydeTor.Meetings;

/// <summary>
/// Keeps each capture in its own folder under RootDirectory: session.json (the envelope), the raw
/// PCM of each channel while recording, and when the audio completes, 16 kHz mono 16-bit WAV files
/// of each channel (when RetainChannelAudio) and of the two mixed, each also cut into segments of
/// SegmentDuration.
/// </summary>
public sealed class FileMeetingCaptureStore(MeetingCaptureStoreOptions options) : IMeetingCaptureStore
{
    private const string EnvelopeFile = "session.json";
    /// <summary>
    /// Web defaults give camelCase names. Enums are written by name, so the envelope still reads
    /// correctly if enum values are renumbered.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };
    /// <summary>
    /// These states mean a capture has not reached an end. An envelope left in one of them with no
    /// live recording means the process stopped mid-capture.
    /// </summary>
    private static readonly MeetingCaptureState[] Unfinished =
        [MeetingCaptureState.Starting, MeetingCaptureState.Recording, MeetingCaptureState.Stopping, MeetingCaptureState.Finalizing];

    /// <summary>
    /// Holds only this process's live recordings. It starts empty, so after a restart every
    /// unfinished envelope counts as interrupted.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Recording> _recordings = new();

    public async Task<MeetingCaptureSession> CreateAsync(MeetingCaptureRequest request, MeetingCaptureCapabilities capabilities, CancellationToken cancellationToken = default)
    {
        var session = new MeetingCaptureSession
        {
            Id = Guid.NewGuid(),
            Title = request.Title,
            State = MeetingCaptureState.Starting,
            StartedAtUtc = DateTimeOffset.UtcNow,
            CalendarEventId = request.CalendarEventId,
            CapturesMicrophone = request.CaptureMicrophone,
            CapturesSystemAudio = request.CaptureSystemAudio,
            Platform = capabilities.Platform,
            AttendeeNames = request.AttendeeNames,
            AttendeeEmails = request.AttendeeEmails,
            Participants = request.Participants,
            Metadata = request.Metadata,
        };
        Directory.CreateDirectory(SessionDirectory(session.Id));
        // Channel files are opened lazily, on each channel's first frame, so a channel that never
        // sends a frame leaves no raw file.
        _recordings[session.Id] = new Recording(SessionDirectory(session.Id));
        await SaveSessionAsync(session, cancellationToken).ConfigureAwait(false);
        return session;
    }

    public async ValueTask AppendAsync(Guid sessionId, MeetingAudioFrame frame, CancellationToken cancellationToken = default)
    {
        // Throws KeyNotFoundException for a session never created here or already completed, so
        // frames arriving after CompleteAudioAsync fail.
        var recording = _recordings[sessionId];
        // One gate per session serializes the seek-then-write pair and the shared flush counter
        // across both channels.
        await recording.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Seeking lets frames arrive in any order. For 16-bit samples, sample offset 16,000
            // lands at byte 32,000.
            var stream = recording.Channel(frame.Channel);
            // Frames land at their sample offset, so a gap in the source stays silence.
            stream.Position = frame.SampleOffset * MeetingAudioFormat.BytesPerSample;
            await stream.WriteAsync(frame.Pcm16, cancellationToken).ConfigureAwait(false);
            // The counter is shared by both channels, and only the stream just written is flushed.
            // A FlushIntervalFrames of zero or less flushes every frame.
            if (++recording.FramesSinceFlush >= Math.Max(1, options.FlushIntervalFrames))
            {
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                recording.FramesSinceFlush = 0;
            }
        }
        finally
        {
            recording.Gate.Release();
        }
    }

    public async Task<CompletedMeetingAudio> CompleteAudioAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default)
    {
        var directory = SessionDirectory(session.Id);
        // With no live recording, as after a restart, the raw files left on disk are still read.
        // If a previous completion already deleted them, the result is an empty combined file with
        // zero duration and no segments.
        if (_recordings.TryRemove(session.Id, out var recording))
        {
            // Disposing closes the streams, so every appended byte is on disk before it is read
            // back.
            await recording.DisposeAsync().ConfigureAwait(false);
        }

        var microphone = ReadRaw(directory, MeetingAudioChannel.Microphone);
        var system = ReadRaw(directory, MeetingAudioChannel.SystemAudio);
        var combined = Mix(microphone, system);
        var combinedPath = Path.Combine(directory, "combined.wav");
        await WriteWaveAsync(combinedPath, combined, cancellationToken).ConfigureAwait(false);
        // Duration comes from the byte count: 3,200,000 bytes at 32,000 bytes per second is 100 s.
        var audio = new CompletedMeetingAudio
        {
            SessionId = session.Id,
            SessionDirectory = directory,
            CombinedWaveFilePath = combinedPath,
            Duration = TimeSpan.FromSeconds((double)combined.Length / MeetingAudioFormat.BytesPerSecond),
            Segments = await WriteSegmentsAsync(directory, "combined", combined, cancellationToken).ConfigureAwait(false),
        };
        if (options.RetainChannelAudio && microphone is not null)
        {
            audio = audio with
            {
                MicrophoneWaveFilePath = await WriteChannelAsync(directory, "microphone", microphone, cancellationToken).ConfigureAwait(false),
                MicrophoneSegments = await WriteSegmentsAsync(directory, "microphone", microphone, cancellationToken).ConfigureAwait(false),
            };
        }
        if (options.RetainChannelAudio && system is not null)
        {
            audio = audio with
            {
                SystemAudioWaveFilePath = await WriteChannelAsync(directory, "system-audio", system, cancellationToken).ConfigureAwait(false),
                SystemAudioSegments = await WriteSegmentsAsync(directory, "system-audio", system, cancellationToken).ConfigureAwait(false),
            };
        }
        // Raw files are deleted only after every WAV is written, so a failure above leaves them
        // for another attempt. Deleting a missing file does not throw.
        foreach (var channel in Enum.GetValues<MeetingAudioChannel>())
        {
            File.Delete(RawPath(directory, channel));
        }
        return audio;
    }

    public async Task SaveSessionAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default)
    {
        var directory = SessionDirectory(session.Id);
        Directory.CreateDirectory(directory);
        // Written beside and then moved over, so a crash never leaves half an envelope. Each save
        // has its own temporary file, as the pump and a start or stop may save at the same time.
        var temporary = Path.Combine(directory, $"{EnvelopeFile}.{Guid.NewGuid():N}.tmp");
        await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(session, Json), cancellationToken).ConfigureAwait(false);
        File.Move(temporary, Path.Combine(directory, EnvelopeFile), overwrite: true);
    }

    /// <summary>
    /// Every envelope is read from disk on each call. Results are ordered newest start first.
    /// </summary>
    public async Task<IReadOnlyList<MeetingCaptureSession>> ListAsync(int take = 100, CancellationToken cancellationToken = default)
        => (await ReadAllAsync(cancellationToken).ConfigureAwait(false)).OrderByDescending(s => s.StartedAtUtc).Take(take).ToList();

    public async Task<MeetingCaptureSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(SessionDirectory(sessionId), EnvelopeFile);
        return File.Exists(path) ? JsonSerializer.Deserialize<MeetingCaptureSession>(await File.ReadAllTextAsync(path, cancellationToken).ConfigureAwait(false), Json) : null;
    }

    /// <summary>Marks every capture this process is not recording, and whose envelope says it was still running, as interrupted.</summary>
    public async Task<IReadOnlyList<MeetingCaptureSession>> RecoverInterruptedAsync(CancellationToken cancellationToken = default)
    {
        var recovered = new List<MeetingCaptureSession>();
        foreach (var session in await ReadAllAsync(cancellationToken).ConfigureAwait(false))
        {
            if (!Unfinished.Contains(session.State) || _recordings.ContainsKey(session.Id)) continue;
            var interrupted = session with
            {
                State = MeetingCaptureState.Interrupted,
                EndedAtUtc = File.GetLastWriteTimeUtc(Path.Combine(SessionDirectory(session.Id), EnvelopeFile)),
                Error = session.Error ?? "The capture was interrupted before it finished.",
            };
            await SaveSessionAsync(interrupted, cancellationToken).ConfigureAwait(false);
            recovered.Add(interrupted);
        }
        return recovered;
    }

    /// <summary>
    /// This is checked on each use, so a missing RootDirectory fails at the first store call, not
    /// at construction.
    /// </summary>
    private string Root => string.IsNullOrWhiteSpace(options.RootDirectory)
        ? throw new InvalidOperationException("MeetingCaptureStoreOptions.RootDirectory is not set.")
        : options.RootDirectory;

    private string SessionDirectory(Guid sessionId) => Path.Combine(Root, sessionId.ToString("N"));

    private async Task<List<MeetingCaptureSession>> ReadAllAsync(CancellationToken cancellationToken)
    {
        var sessions = new List<MeetingCaptureSession>();
        if (!Directory.Exists(Root)) return sessions;
        foreach (var directory in Directory.GetDirectories(Root))
        {
            // Folders not named as N-format GUIDs, or without an envelope, are skipped.
            if (Guid.TryParseExact(Path.GetFileName(directory), "N", out var id) && await GetAsync(id, cancellationToken).ConfigureAwait(false) is { } session)
            {
                sessions.Add(session);
            }
        }
        return sessions;
    }

    private static string RawPath(string directory, MeetingAudioChannel channel) => Path.Combine(directory, channel + ".pcm");

    private static byte[]? ReadRaw(string directory, MeetingAudioChannel channel)
        => File.Exists(RawPath(directory, channel)) ? File.ReadAllBytes(RawPath(directory, channel)) : null;

    /// <summary>The two channels summed sample by sample, clipped to 16 bits; one channel alone is itself.</summary>
    private static byte[] Mix(byte[]? first, byte[]? second)
    {
        if (first is null || second is null) return first ?? second ?? [];
        var mixed = new byte[Math.Max(first.Length, second.Length)];
        // The loop stops at the last whole sample, so an odd trailing byte stays zero.
        for (var offset = 0; offset + 1 < mixed.Length; offset += 2)
        {
            // The shorter channel is padded with silence.
            var a = offset + 1 < first.Length ? BinaryPrimitives.ReadInt16LittleEndian(first.AsSpan(offset)) : 0;
            var b = offset + 1 < second.Length ? BinaryPrimitives.ReadInt16LittleEndian(second.AsSpan(offset)) : 0;
            // For example, 30,000 + 10,000 clips to 32,767.
            BinaryPrimitives.WriteInt16LittleEndian(mixed.AsSpan(offset), (short)Math.Clamp(a + b, short.MinValue, short.MaxValue));
        }
        return mixed;
    }

    private static async Task<string> WriteChannelAsync(string directory, string name, byte[] pcm, CancellationToken ct)
    {
        var path = Path.Combine(directory, name + ".wav");
        await WriteWaveAsync(path, pcm, ct).ConfigureAwait(false);
        return path;
    }

    private async Task<IReadOnlyList<MeetingAudioSegment>> WriteSegmentsAsync(string directory, string name, byte[] pcm, CancellationToken ct)
    {
        // SegmentDuration in bytes, rounded down to even so no sample is split: 30 s at 32,000
        // bytes per second is 960,000. A zero or negative duration falls back to one-sample
        // segments.
        var segmentBytes = Math.Max(MeetingAudioFormat.BytesPerSample, (int)(options.SegmentDuration.TotalSeconds * MeetingAudioFormat.BytesPerSecond) / 2 * 2);
        var segments = new List<MeetingAudioSegment>();
        // The last segment holds the remainder and may be shorter. Names run combined-000.wav,
        // combined-001.wav, and so on.
        for (var (index, offset) = (0, 0); offset < pcm.Length; index++, offset += segmentBytes)
        {
            var length = Math.Min(segmentBytes, pcm.Length - offset);
            var path = Path.Combine(directory, $"{name}-{index:D3}.wav");
            await WriteWaveAsync(path, pcm.AsMemory(offset, length), ct).ConfigureAwait(false);
            segments.Add(new MeetingAudioSegment(index,
                TimeSpan.FromSeconds((double)offset / MeetingAudioFormat.BytesPerSecond),
                TimeSpan.FromSeconds((double)length / MeetingAudioFormat.BytesPerSecond),
                path));
        }
        return segments;
    }

    /// <summary>A canonical 44-byte RIFF header for 16 kHz mono PCM16, then the samples.</summary>
    private static async Task WriteWaveAsync(string path, ReadOnlyMemory<byte> pcm, CancellationToken ct)
    {
        var header = new byte[44];
        void Text(int at, string value) => System.Text.Encoding.ASCII.GetBytes(value).CopyTo(header, at);
        Text(0, "RIFF");
        // The RIFF size counts everything after its own 8 bytes: the 36 remaining header bytes
        // plus the data.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(4), 36 + pcm.Length);
        Text(8, "WAVE");
        Text(12, "fmt ");
        // A 16-byte fmt chunk follows, with format 1, meaning uncompressed PCM.
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(16), 16);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(20), 1);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(22), MeetingAudioFormat.ChannelCount);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(24), MeetingAudioFormat.SampleRate);
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(28), MeetingAudioFormat.BytesPerSecond);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(32), MeetingAudioFormat.ChannelCount * MeetingAudioFormat.BytesPerSample);
        BinaryPrimitives.WriteInt16LittleEndian(header.AsSpan(34), MeetingAudioFormat.BitsPerSample);
        Text(36, "data");
        BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(40), pcm.Length);
        // File.Create truncates, so completing again overwrites earlier WAV files.
        await using var file = File.Create(path);
        await file.WriteAsync(header, ct).ConfigureAwait(false);
        await file.WriteAsync(pcm, ct).ConfigureAwait(false);
    }

    private sealed class Recording(string directory) : IAsyncDisposable
    {
        private readonly Dictionary<MeetingAudioChannel, FileStream> _channels = [];

        public SemaphoreSlim Gate { get; } = new(1, 1);
        public int FramesSinceFlush { get; set; }

        /// <summary>
        /// FileMode.Create truncates any earlier raw file. FileShare.Read lets other readers open
        /// it while recording.
        /// </summary>
        public FileStream Channel(MeetingAudioChannel channel)
            => _channels.TryGetValue(channel, out var stream) ? stream : _channels[channel] = new FileStream(RawPath(directory, channel), FileMode.Create, FileAccess.Write, FileShare.Read);

        public async ValueTask DisposeAsync()
        {
            // Waits for any in-flight append, so a stream is never closed mid-write.
            await Gate.WaitAsync().ConfigureAwait(false);
            foreach (var stream in _channels.Values) await stream.DisposeAsync().ConfigureAwait(false);
            _channels.Clear();
            Gate.Release();
        }
    }
}

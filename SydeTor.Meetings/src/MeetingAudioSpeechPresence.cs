using Microsoft.Extensions.Logging;
using System.Buffers.Binary;

namespace SydeTor.Meetings;

/// <summary>
/// Performs a cheap PCM energy and zero-crossing heuristic before speech-to-text.
/// Background music and broadband noise should rarely pass this gate, while speech
/// usually contains enough pauses and consonant activity to pass even when quiet.
/// </summary>
public static class MeetingAudioSpeechPresence
{
    private const int FrameMilliseconds = 20;
    private const double ActiveRms = 0.004;

    public static bool HasLikelySpeech(string waveFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(waveFilePath);
        using var stream = new FileStream(waveFilePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, FileOptions.SequentialScan);
        return HasLikelySpeech(stream);
    }

    public static bool HasLikelySpeech(Stream waveStream)
    {
        ArgumentNullException.ThrowIfNull(waveStream);
        // Unreadable or unseekable input is let through to transcription rather than dropped,
        // because the position cannot be restored and the parser needs to seek.
        if (!waveStream.CanRead || !waveStream.CanSeek)
            return true;

        var originalPosition = waveStream.Position;
        try
        {
            // An unparsable or unsupported format also passes, so only 16-bit mono PCM is ever
            // rejected by the heuristic.
            if (!TryReadWave(waveStream, out var samples, out var sampleRate))
                return true;
            if (samples.Length == 0 || sampleRate <= 0)
                return false;

            // At 16000 Hz a frame is 320 samples; trailing samples that do not fill a whole frame
            // are ignored.
            var frameLength = Math.Max(1, sampleRate * FrameMilliseconds / 1000);
            var activeRms = new List<double>();
            var activeCrossingRates = new List<double>();
            for (var frameStart = 0; frameStart + frameLength <= samples.Length; frameStart += frameLength)
            {
                double sumSquares = 0;
                var crossings = 0;
                var previous = samples[frameStart];
                for (var index = 0; index < frameLength; index++)
                {
                    var value = samples[frameStart + index];
                    var normalized = value / 32768.0;
                    sumSquares += normalized * normalized;
                    if (index > 0 && ((value < 0 && previous >= 0) || (value >= 0 && previous < 0)))
                        crossings++;
                    previous = value;
                }

                var rms = Math.Sqrt(sumSquares / frameLength);
                if (rms < ActiveRms)
                    continue;
                activeRms.Add(rms);
                // A frame of N samples has N-1 adjacent pairs, so the rate lies in 0..1; a
                // one-sample frame would divide by zero and yield NaN.
                activeCrossingRates.Add((double)crossings / (frameLength - 1));
            }

            var totalFrames = samples.Length / frameLength;
            // Fewer than three loud frames (about 60 ms) is treated as silence.
            if (activeRms.Count < 3 || totalFrames == 0)
                return false;

            var activeRatio = (double)activeRms.Count / totalFrames;
            var averageRms = activeRms.Average();
            // Dividing by the mean makes the loudness spread independent of recording level; the
            // floor avoids division by zero.
            var normalizedRmsStandardDeviation = StandardDeviation(activeRms, averageRms) / Math.Max(averageRms, 0.000001);
            var averageCrossingRate = activeCrossingRates.Average();
            var crossingStandardDeviation = StandardDeviation(activeCrossingRates, averageCrossingRate);

            // Non-diegetic music often remains almost continuously active with
            // little pause structure. Dense high-frequency noise has consistently
            // high zero-crossing rates across every active frame.
            var musicLike = activeRatio >= 0.8 &&
                normalizedRmsStandardDeviation < 0.025 &&
                crossingStandardDeviation < ActiveRms;
            // Noise-like means at least 80% of active frames cross zero on more than 35% of sample
            // pairs; with 5 active frames, 4 must exceed it.
            var noiseLike = activeCrossingRates.Count(rate => rate > 0.35) >= Math.Ceiling(activeCrossingRates.Count * 0.8);

            // Even without music or noise, at least 1.5% of all frames must be active, for example
            // 3 of 200 frames in four seconds.
            return !musicLike && !noiseLike && activeRatio >= 0.015;
        }
        finally
        {
            // Restore the caller's position so the same stream can be handed to transcription
            // afterwards.
            waveStream.Position = originalPosition;
        }
    }

    private static bool TryReadWave(Stream stream, out short[] samples, out int sampleRate)
    {
        samples = Array.Empty<short>();
        sampleRate = 0;
        // Parsing always starts at the RIFF header regardless of where the caller left the stream.
        stream.Position = 0;

        Span<byte> header = stackalloc byte[12];
        if (stream.Read(header) != header.Length || !header[..4].SequenceEqual("RIFF"u8) ||
            !header[8..].SequenceEqual("WAVE"u8))
            return false;

        ushort audioFormat = 0;
        ushort bitsPerSample = 0;
        ushort channels = 0;
        byte[]? data = null;
        Span<byte> chunkHeader = stackalloc byte[8];
        while (stream.Position + chunkHeader.Length <= stream.Length)
        {
            if (stream.Read(chunkHeader) != chunkHeader.Length)
                break;
            var chunkSize = BinaryPrimitives.ReadUInt32LittleEndian(chunkHeader[4..]);
            // Sizes above int.MaxValue cannot be allocated as a byte array, and a size running
            // past the end of the stream marks a truncated or corrupt file; both reject the whole
            // file.
            if (chunkSize > int.MaxValue || stream.Position + chunkSize > stream.Length)
                return false;

            if (chunkHeader[..4].SequenceEqual("fmt "u8))
            {
                // The PCM fmt fields read below span the first 16 bytes of the chunk.
                if (chunkSize < 16)
                    return false;
                var fmt = new byte[(int)chunkSize];
                stream.ReadExactly(fmt);
                audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan());
                channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(2));
                sampleRate = BinaryPrimitives.ReadInt32LittleEndian(fmt.AsSpan(4));
                bitsPerSample = BinaryPrimitives.ReadUInt16LittleEndian(fmt.AsSpan(14));
            }
            else if (chunkHeader[..4].SequenceEqual("data"u8))
            {
                data = new byte[(int)chunkSize];
                stream.ReadExactly(data);
            }
            else
            {
                stream.Position += chunkSize;
            }

            // RIFF pads odd-sized chunks to an even boundary, so skip the pad byte or the next
            // chunk header is read one byte off.
            if ((chunkSize & 1) != 0 && stream.Position < stream.Length)
                stream.Position++;
        }

        // Only uncompressed PCM (format 1), mono, 16-bit is decoded; the fmt chunk may also appear
        // after data since checks run after the loop.
        if (audioFormat != 1 || channels != 1 || bitsPerSample != 16 || sampleRate <= 0 || data is null)
            return false;

        // An odd trailing byte in the data chunk is dropped.
        samples = new short[data.Length / 2];
        for (var index = 0; index < samples.Length; index++)
            samples[index] = BinaryPrimitives.ReadInt16LittleEndian(data.AsSpan(index * 2, 2));
        return true;
    }

    private static double StandardDeviation(IReadOnlyList<double> values, double mean)
    {
        if (values.Count == 0)
            return 0;
        // Population standard deviation, dividing by the count rather than count minus one.
        return Math.Sqrt(values.Sum(value => (value - mean) * (value - mean)) / values.Count);
    }
}

public sealed class NoOpMeetingCaptureFinalizer : IMeetingCaptureFinalizer
{
    public Task<MeetingCaptureFinalization> FinalizeAsync(
        MeetingCaptureSession session,
        CompletedMeetingAudio audio,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new MeetingCaptureFinalization { Markdown = MeetingMarkdown.Build(session, audio, finalization: null) });

    /// <summary>With no audio to write up, an aborted capture keeps only its reason.</summary>
    public Task<MeetingCaptureFinalization> AbortAsync(
        MeetingCaptureSession session,
        string reason,
        CancellationToken cancellationToken = default) =>
        Task.FromResult(new MeetingCaptureFinalization { Error = reason });
}

public sealed class UnavailableMeetingAudioCaptureSource : IMeetingAudioCaptureSource
{
    public MeetingCaptureCapabilities Capabilities { get; } = new(
        Platform: "unsupported",
        SupportsSystemAudio: false,
        SupportsMicrophone: false,
        Detail: "Meeting audio capture is not available on this platform.");

    public async IAsyncEnumerable<MeetingAudioFrame> CaptureAsync(
        MeetingCaptureRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // The await makes this an async iterator, so the exception surfaces on the first
        // MoveNextAsync, not when CaptureAsync is called.
        await Task.CompletedTask.ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        throw new NotSupportedException(Capabilities.Detail);
        yield break;
    }
}

public sealed class UnavailableMeetingActivityDetector : IMeetingActivityDetector
{
    public Task<MeetingActivitySnapshot> ScanAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult(new MeetingActivitySnapshot
        {
            IsAvailable = false,
            IsLikelyMeeting = false,
            Reason = "Ambient meeting detection is not available on this platform.",
        });
}

using System.Collections.Concurrent;
using System.Buffers.Binary;

namespace SydeTor.Meetings;

/// <summary>
/// Test source for native platform integrations. It produces deterministic 16 kHz mono PCM on each
/// active channel and declares native input availability separately, so diagnostics never confuse
/// test tones with Windows or Linux system-output capture.
/// </summary>
public sealed class SyntheticMeetingAudioCaptureSource : IMeetingAudioCaptureSource
{
    private const int FrameMilliseconds = 100;

    public MeetingCaptureCapabilities Capabilities { get; } = new(
        Platform: "synthetic-test",
        SupportsMicrophone: true,
        SupportsSystemAudio: true,
        Detail: "Deterministic test tones; no device audio is read.");

    public async IAsyncEnumerable<MeetingAudioFrame> CaptureAsync(
        MeetingCaptureRequest request,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Offsets live per enumeration, so each capture run starts both channels at sample zero.
        var offsets = new Dictionary<MeetingAudioChannel, long>();
        while (!cancellationToken.IsCancellationRequested)
        {
            if (request.CaptureMicrophone)
                yield return CreateFrame(MeetingAudioChannel.Microphone, 330, offsets);
            if (request.CaptureSystemAudio)
                yield return CreateFrame(MeetingAudioChannel.SystemAudio, 440, offsets);
            // Cancellation during the delay ends the stream quietly instead of throwing to the
            // consumer.
            try { await Task.Delay(FrameMilliseconds, cancellationToken).ConfigureAwait(false); }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { break; }
        }
    }

    private static MeetingAudioFrame CreateFrame(MeetingAudioChannel channel, double frequency, IDictionary<MeetingAudioChannel, long> sampleOffsets)
    {
        // 16000 / (1000 / 100) gives 1600 samples, 100 ms per frame.
        const int samplesPerFrame = MeetingAudioFormat.SampleRate / (1000 / FrameMilliseconds);
        // Each channel keeps its own running sample offset, so tone phase stays continuous across
        // frames.
        long offset = sampleOffsets.TryGetValue(channel, out var value) ? value : 0;
        var bytes = new byte[samplesPerFrame * MeetingAudioFormat.BytesPerSample];
        for (int i = 0; i < samplesPerFrame; i++)
        {
            long sample = offset + i;
            // Amplitude 4000 stays well inside the 16-bit range.
            short pcm = (short)(Math.Sin(2 * Math.PI * frequency * sample / MeetingAudioFormat.SampleRate) * 4000);
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * 2, 2), pcm);
        }
        // Offset advances only for channels actually produced.
        sampleOffsets[channel] = offset + samplesPerFrame;
        return new MeetingAudioFrame(channel, offset, bytes);
    }
}

using System.Buffers.Binary;

namespace SydeTor.Meetings;

/// <summary>
/// Converts native frames to 16 kHz mono 16-bit PCM by linear interpolation; state carries across
/// calls, so feed one stream per instance in order.
/// </summary>
public sealed class NativeAudioNormalizer
{
    private readonly NativeAudioFormat _format;
    private readonly double _sourceFramesPerOutput;
    private double _nextOutputPosition;
    private long _inputFrameIndex;
    private long _outputSampleOffset;
    private float _previousSample;
    private bool _hasPreviousSample;

    public NativeAudioNormalizer(NativeAudioFormat format)
    {
        ArgumentNullException.ThrowIfNull(format);
        if (format.SampleRate is < 8_000 or > 384_000)
            throw new ArgumentOutOfRangeException(nameof(format), "Native sample rate is outside the supported range.");
        if (format.ChannelCount is < 1 or > 32)
            throw new ArgumentOutOfRangeException(nameof(format), "Native channel count is outside the supported range.");
        if (format.Encoding == NativeAudioEncoding.IeeeFloat && format.BitsPerSample is not (32 or 64))
            throw new ArgumentException("Floating-point audio must use 32- or 64-bit samples.", nameof(format));
        if (format.Encoding == NativeAudioEncoding.PcmSignedInteger && format.BitsPerSample is not (16 or 24 or 32))
            throw new ArgumentException("Integer audio must use 16-, 24-, or 32-bit samples.", nameof(format));
        if (!format.Interleaved && format.ChannelCount != 1)
            throw new ArgumentException("Non-interleaved platform buffers must be submitted one mono plane at a time.", nameof(format));
        _format = format;
        // Input frames advanced per output sample; at 48 kHz this is 3.0, at 44.1 kHz about 2.756.
        _sourceFramesPerOutput = format.SampleRate / (double)MeetingAudioFormat.SampleRate;
    }

    public long OutputSampleOffset => _outputSampleOffset;

    public MeetingAudioFrame? Convert(MeetingAudioChannel channel, ReadOnlySpan<byte> nativeBytes)
    {
        // Trailing bytes of a partial frame are dropped, not buffered for the next call.
        int complete = nativeBytes.Length - nativeBytes.Length % _format.BytesPerFrame;
        if (complete == 0) return null;
        long output = _outputSampleOffset;
        // Estimated output size plus slack; the loop below doubles the array if fractional
        // positions still overrun it.
        var pcm = new short[Math.Max(1, (int)Math.Ceiling(complete / (double)_format.BytesPerFrame * MeetingAudioFormat.SampleRate / _format.SampleRate) + 2)];
        int written = 0;
        for (int offset = 0; offset < complete; offset += _format.BytesPerFrame)
        {
            float current = DecodeMono(nativeBytes.Slice(offset, _format.BytesPerFrame));
            long leftIndex = _inputFrameIndex;
            if (!_hasPreviousSample)
            {
                _previousSample = current;
                _hasPreviousSample = true;
            }
            // The small tolerance keeps rounding drift in the accumulated position from skipping
            // an output sample that lands on an input frame.
            while (_nextOutputPosition <= leftIndex + 1e-9)
            {
                // The very first input frame has no predecessor, so its value is used as is.
                float value = _inputFrameIndex == 0
                    ? current
                    : Lerp(_previousSample, current, (float)Math.Clamp(_nextOutputPosition - (_inputFrameIndex - 1), 0, 1));
                if (written == pcm.Length) Array.Resize(ref pcm, pcm.Length * 2);
                pcm[written++] = ToPcm16(value);
                _nextOutputPosition += _sourceFramesPerOutput;
            }
            // Kept after the loop so the next frame, even in a later call, interpolates from this
            // one.
            _previousSample = current;
            _inputFrameIndex++;
        }
        if (written == 0) return null;
        var bytes = new byte[written * MeetingAudioFormat.BytesPerSample];
        for (int i = 0; i < written; i++)
            BinaryPrimitives.WriteInt16LittleEndian(bytes.AsSpan(i * MeetingAudioFormat.BytesPerSample, MeetingAudioFormat.BytesPerSample), pcm[i]);
        // Advanced only after a frame is built, so the returned frame starts at the offset held on
        // entry.
        _outputSampleOffset += written;
        return new MeetingAudioFrame(channel, output, bytes);
    }

    private float DecodeMono(ReadOnlySpan<byte> frame)
    {
        double total = 0;
        for (int channel = 0; channel < _format.ChannelCount; channel++)
            total += DecodeSample(frame.Slice(channel * _format.BytesPerSample, _format.BytesPerSample));
        // Channels are averaged, then clamped because float input can exceed full scale.
        return (float)Math.Clamp(total / _format.ChannelCount, -1d, 1d);
    }

    private double DecodeSample(ReadOnlySpan<byte> sample)
    {
        if (_format.Encoding == NativeAudioEncoding.IeeeFloat)
            return _format.BitsPerSample == 32
                ? BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(sample))
                : BitConverter.Int64BitsToDouble(BinaryPrimitives.ReadInt64LittleEndian(sample));
        return _format.BitsPerSample switch
        {
            16 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768d,
            24 => ReadInt24LittleEndian(sample) / 8388608d,
            32 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648d,
            _ => throw new InvalidOperationException("Unsupported native sample format.")
        };
    }

    private static int ReadInt24LittleEndian(ReadOnlySpan<byte> sample)
    {
        int value = sample[0] | (sample[1] << 8) | (sample[2] << 16);
        // Sign-extends bit 23 into the upper byte so negative 24-bit samples stay negative.
        return (value & 0x0080_0000) == 0 ? value : value | unchecked((int)0xFF00_0000);
    }

    private static short ToPcm16(float value)
        => (short)Math.Clamp((int)Math.Round(Math.Clamp(value, -1f, 1f) * 32767f), short.MinValue, short.MaxValue);

    private static float Lerp(float from, float to, float amount) => from + (to - from) * amount;
}

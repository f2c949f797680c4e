namespace SydeTor.Meetings;

public sealed record NativeAudioFormat(
    int SampleRate, int ChannelCount, int BitsPerSample, NativeAudioEncoding Encoding, bool Interleaved = true)
{
    public int BytesPerSample => BitsPerSample / 8;
    /// <summary>
    /// Non-interleaved formats count one channel's sample per frame; interleaved 16-bit stereo
    /// gives 4 bytes.
    /// </summary>
    public int BytesPerFrame => Interleaved ? BytesPerSample * ChannelCount : BytesPerSample;
}

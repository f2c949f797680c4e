namespace SydeTor.Meetings;

/// <summary>
/// Sample encodings the normalizer accepts: signed integer PCM or IEEE float.
/// </summary>
public enum NativeAudioEncoding { PcmSignedInteger, IeeeFloat }

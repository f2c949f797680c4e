using System.Buffers.Binary;
using System.Text.Json;
using SydeTor.Abstractions.Computer;

namespace SydeTor.Coding.Computer;

/// <summary>
/// Frames are a 4-byte little-endian length followed by that many UTF-8 JSON bytes; the sender and
/// reader both reject zero and oversized lengths.
/// </summary>
internal static class CodingComputerWire
{
    internal const int MaxRequestBytes = 256 * 1024;
    internal const int MaxResponseBytes = 24 * 1024 * 1024;
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        MaxDepth = 32,
    };
    internal static readonly TimeSpan RequestTimeout = TimeSpan.FromMinutes(2);

    internal static async Task<byte[]> ReadAsync(
        Stream stream,
        int maxLength,
        CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
        var length = BinaryPrimitives.ReadInt32LittleEndian(header);
        // A negative length from a corrupt header is rejected here too, so the allocation below is
        // never larger than the bound.
        if (length <= 0 || length > maxLength)
            throw new InvalidDataException("Computer request/response exceeds its size bound.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct).ConfigureAwait(false);
        return bytes;
    }

    internal static async Task WriteAsync(
        Stream stream,
        byte[] bytes,
        int maxLength,
        CancellationToken ct)
    {
        if (bytes.Length == 0 || bytes.Length > maxLength)
            throw new InvalidDataException("Computer request/response exceeds its size bound.");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(header, bytes.Length);
        await stream.WriteAsync(header, ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        // Flushing makes sure the peer can read the whole frame before this side awaits its reply.
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    internal sealed record Request(
        string Operation,
        string? Argument,
        ComputerActionBatch? Batch);
    // A host failure is reported above the computer facade so ephemeral screenshots can be
    // stripped without masking whether the true cause was an invalid request or host fault.
    internal sealed record Response(JsonElement Value, string? PngBase64, string? Error);
}

using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Agreement.JPake;
using Org.BouncyCastle.Math;

namespace SydeTor.Networking;

public static class PasswordAuthenticatedPairing
{
    public const int Version = 2;
    public const string Protocol = "jpake-nist3072-sha256";
    internal const int MaxFrameBytes = 8192;
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    private static readonly JPakePrimeOrderGroup Group = JPakePrimeOrderGroups.NIST_3072;

    internal sealed record PakeFrame
    {
        public int Version { get; init; }
        public string Protocol { get; init; } = null!;
        public string Purpose { get; init; } = null!;
        public string ParticipantId { get; init; } = null!;
        public int Round { get; init; }
        public byte[][] Values { get; init; } = null!;
        public string? Error { get; init; }
    }
    /// <summary>
    /// Task.Run moves the synchronous big-integer work off the caller's thread. The token also
    /// cancels the exchange before it starts.
    /// </summary>
    public static Task<ConfirmedPairingChannel> InitiateAsync(Stream stream, string purpose, string password, CancellationToken ct) =>
        Task.Run(() => EstablishAsync(stream, true, purpose, password, null, ct), ct);

    public static Task<ConfirmedPairingChannel> AcceptAsync(Stream stream, Func<string, string?> resolvePassword, CancellationToken ct) =>
        Task.Run(() => EstablishAsync(stream, false, null, null, resolvePassword, ct), ct);

    private static async Task<ConfirmedPairingChannel> EstablishAsync(
        Stream stream, bool initiator, string? purpose, string? password, Func<string, string?>? resolvePassword, CancellationToken ct)
    {
        PakeFrame? frame = null;
        if (!initiator)
        {
            // The responder must read the first frame before it has a password, because the
            // frame's purpose selects which invitation to resolve.
            frame = await ReadFrameAsync(stream, ct);
            ValidateProtocol(frame);
            purpose = frame.Purpose;
            ValidatePurpose(purpose);
            // Round 1 carries six values: two elements and two proofs of two values each.
            ValidateFrame(frame, purpose, "initiator", 1, 6);
            // A null or empty result means there is no invitation for this purpose. The check
            // below turns that into a pairing failure.
            password = resolvePassword!(purpose);
        }
        ValidatePurpose(purpose);
        if (string.IsNullOrEmpty(password))
            throw new CryptographicException("No matching active pairing invitation is available.");

        var role = initiator ? "initiator" : "responder";
        var peerRole = initiator ? "responder" : "initiator";
        // A fresh GUID makes each session's identity unique, even when the same device pairs
        // repeatedly.
        var id = ParticipantPrefix(purpose, role) + Guid.NewGuid().ToString("N");
        // The password is copied into a char array so it can be cleared once the participant has
        // taken it.
        var passwordChars = password.ToCharArray();
        JPakeParticipant participant;
        try { participant = new JPakeParticipant(id, passwordChars, Group); }
        finally { Array.Clear(passwordChars); }
        ct.ThrowIfCancellationRequested();
        var round1 = participant.CreateRound1PayloadToSend();
        var send1 = Frame(purpose, id, 1, round1.Gx1, round1.Gx2, round1.KnowledgeProofForX1[0],
            round1.KnowledgeProofForX1[1], round1.KnowledgeProofForX2[0], round1.KnowledgeProofForX2[1]);
        // The initiator sends round 1 before reading, while the responder already read it before
        // creating its participant. So the responder answers only after validating the initiator's
        // values, and the two sides never both wait on a read.
        if (initiator) { await WriteFrameAsync(stream, send1, ct); frame = await ReadFrameAsync(stream, ct); }

        ValidateFrame(frame!, purpose, peerRole, 1, 6);
        var peerId = frame!.ParticipantId;
        var peer1Values = frame.Values!;
        participant.ValidateRound1PayloadReceived(new JPakeRound1Payload(peerId, Element(peer1Values[0]), Element(peer1Values[1]),
            Proof(peer1Values[2], peer1Values[3]), Proof(peer1Values[4], peer1Values[5])));
        ct.ThrowIfCancellationRequested();
        // The responder replies only after the initiator's round 1 checks out, so a bad invitation
        // or identity stops the exchange before it reveals anything.
        if (!initiator) await WriteFrameAsync(stream, send1, ct);

        var round2 = participant.CreateRound2PayloadToSend();
        var send2 = Frame(purpose, id, 2, round2.A, round2.KnowledgeProofForX2s[0], round2.KnowledgeProofForX2s[1]);
        if (initiator) await WriteFrameAsync(stream, send2, ct);
        var peer2 = await ReadFrameAsync(stream, ct);
        ValidateFrame(peer2, purpose, peerRole, 2, 3, peerId);
        participant.ValidateRound2PayloadReceived(new JPakeRound2Payload(peerId, Element(peer2.Values![0]), Proof(peer2.Values[1], peer2.Values[2])));
        ct.ThrowIfCancellationRequested();
        if (!initiator) await WriteFrameAsync(stream, send2, ct);

        var keyingMaterial = participant.CalculateKeyingMaterial();
        ct.ThrowIfCancellationRequested();
        var round3 = participant.CreateRound3PayloadToSend(keyingMaterial);
        var send3 = Frame(purpose, id, 3, round3.MacTag);
        if (initiator) await WriteFrameAsync(stream, send3, ct);
        var peer3 = await ReadFrameAsync(stream, ct);
        ValidateFrame(peer3, purpose, peerRole, 3, 1, peerId);
        // A SHA-256 MAC tag is 32 bytes. The two's-complement encoding can add one leading sign
        // byte, giving at most 33.
        participant.ValidateRound3PayloadReceived(new JPakeRound3Payload(peerId, Decode(peer3.Values![0], 33)), keyingMaterial);
        ct.ThrowIfCancellationRequested();
        if (!initiator) await WriteFrameAsync(stream, send3, ct);

        var keyingMaterialBytes = keyingMaterial.ToByteArrayUnsigned();
        try
        {
            var initiatorId = initiator ? id : peerId;
            var responderId = initiator ? peerId : id;
            // The context binds both key derivations and every AEAD tag to this protocol, the
            // purpose and both per-session identities. Keys from a different pairing or role
            // assignment therefore never verify.
            var context = SHA256.HashData(Encoding.UTF8.GetBytes(
                $"sydetor/lan-pairing/v2|{Protocol}|{purpose}|{initiatorId}|{responderId}"));
            var initiatorToResponder = HKDF.DeriveKey(HashAlgorithmName.SHA256, keyingMaterialBytes,
                32, context, "sydetor/lan-pairing/v2/initiator-to-responder"u8.ToArray());
            byte[]? responderToInitiator = null;
            try
            {
                responderToInitiator = HKDF.DeriveKey(HashAlgorithmName.SHA256, keyingMaterialBytes,
                    32, context, "sydetor/lan-pairing/v2/responder-to-initiator"u8.ToArray());
                ct.ThrowIfCancellationRequested();
                // Each side sends with its own direction key and receives with the peer's. The two
                // directions never share a key.
                return new ConfirmedPairingChannel(stream, purpose, initiator ? initiatorToResponder : responderToInitiator,
                    initiator ? responderToInitiator : initiatorToResponder, context);
            }
            catch
            {
                CryptographicOperations.ZeroMemory(initiatorToResponder);
                if (responderToInitiator is not null)
                    CryptographicOperations.ZeroMemory(responderToInitiator);
                throw;
            }
        }
        finally { CryptographicOperations.ZeroMemory(keyingMaterialBytes); }
    }

    private static PakeFrame Frame(string purpose, string id, int round, params BigInteger[] values) =>
        new() { Version = Version, Protocol = Protocol, Purpose = purpose, ParticipantId = id, Round = round, Values = [.. values.Select(v => v.ToByteArray())] };
    private static string ParticipantPrefix(string purpose, string role) => $"sydetor/lan-pairing/v2/{purpose}/{role}/";
    private static void ValidatePurpose(string? purpose)
    {
        // A purpose is 1 to 32 characters of lowercase ASCII letters or '-'. Since '/' is
        // excluded, the participant prefix parses without ambiguity.
        if (purpose is not { Length: > 0 and <= 32 } || purpose.Any(c => c is not ((>= 'a' and <= 'z') or '-')))
            throw new CryptographicException("Invalid pairing purpose.");
    }
    private static void ValidateProtocol(PakeFrame frame)
    {
        if (frame.Version != Version || frame.Protocol != Protocol)
            throw new CryptographicException("The devices use incompatible pairing protocols. Update both devices before pairing.");
        if (frame.Error is not null)
            throw new CryptographicException("The other device declined secure pairing. Check its invitation and update both devices.");
    }
    private static void ValidateFrame(PakeFrame frame, string purpose, string role, int round, int count, string? peerId = null)
    {
        ValidateProtocol(frame);
        var prefix = ParticipantPrefix(purpose, role);
        // A valid identity is the role's prefix followed by a 32-hex-digit "N" GUID, capped at 128
        // characters. After round 1 it must equal the identity first seen.
        if (frame.Purpose != purpose || frame.Round != round || frame.Values?.Length != count ||
            frame.ParticipantId is not { } candidate || candidate.Length > 128 ||
            !candidate.StartsWith(prefix, StringComparison.Ordinal) ||
            !Guid.TryParseExact(candidate[prefix.Length..], "N", out _) ||
            (peerId is not null && candidate != peerId))
            throw new CryptographicException("Invalid pairing round, purpose, or participant identity.");
    }
    private static BigInteger Decode(byte[] bytes, int maxLength)
    {
        if (bytes is not { Length: > 0 } || bytes.Length > maxLength) throw new CryptographicException("Invalid pairing integer length.");
        var value = new BigInteger(bytes);
        // This rejects extra leading zero or sign bytes, so each integer has exactly one accepted
        // wire form.
        if (!bytes.AsSpan().SequenceEqual(value.ToByteArray())) throw new CryptographicException("Noncanonical pairing integer.");
        return value;
    }
    private static BigInteger Element(byte[] bytes)
    {
        // For the 3072-bit group this allows 384 bytes plus one possible sign byte, which is 385.
        var value = Decode(bytes, Group.P.BitLength / 8 + 1);
        // Group elements must lie in 1..P-1. Zero and negative values are rejected before they
        // reach the key exchange.
        if (value.SignValue <= 0 || value.CompareTo(Group.P) >= 0) throw new CryptographicException("Pairing group element is out of range.");
        return value;
    }
    private static BigInteger[] Proof(byte[] commitment, byte[] response)
    {
        var scalar = Decode(response, Group.Q.BitLength / 8 + 1);
        // Proof responses are scalars modulo Q, so the range is 0..Q-1. Zero is accepted here.
        if (scalar.SignValue < 0 || scalar.CompareTo(Group.Q) >= 0) throw new CryptographicException("Pairing proof scalar is out of range.");
        return [Element(commitment), scalar];
    }
    internal static async Task<PakeFrame> ReadFrameAsync(Stream stream, CancellationToken ct)
    {
        var bytes = await ReadBytesAsync(stream, MaxFrameBytes, ct);
        try
        {
            return JsonSerializer.Deserialize<PakeFrame>(bytes, Json)
                ?? throw new CryptographicException("Empty pairing frame.");
        }
        catch (JsonException ex)
        {
            throw new CryptographicException("Malformed pairing frame.", ex);
        }
    }
    internal static Task WriteFrameAsync(Stream stream, PakeFrame frame, CancellationToken ct) =>
        WriteBytesAsync(stream, JsonSerializer.SerializeToUtf8Bytes(frame, Json), MaxFrameBytes, ct);
    /// <summary>
    /// Version and Protocol are still set so the peer's ValidateProtocol reports a declined
    /// pairing, not an incompatible protocol.
    /// </summary>
    public static Task SendFailureAsync(Stream stream, CancellationToken ct) => WriteFrameAsync(stream, new PakeFrame
    {
        Version = Version, Protocol = Protocol,
        Error = "Secure pairing could not be completed. Check the code and update both devices."
    }, ct);
    internal static async Task<byte[]> ReadBytesAsync(Stream stream, int maxLength, CancellationToken ct)
    {
        var lengthBytes = new byte[4];
        await stream.ReadExactlyAsync(lengthBytes, ct);
        var length = BinaryPrimitives.ReadInt32LittleEndian(lengthBytes);
        // Frames have a 4-byte little-endian length prefix. Zero, negative and oversized lengths
        // are all rejected before any buffer is allocated.
        if (length is < 1 || length > maxLength) throw new CryptographicException("Invalid pairing frame length.");
        var payload = new byte[length];
        await stream.ReadExactlyAsync(payload, ct);
        return payload;
    }
    internal static async Task WriteBytesAsync(Stream stream, byte[] payload, int maxLength, CancellationToken ct)
    {
        // The writer enforces the same bounds as the reader, so it never sends a frame the peer
        // would refuse.
        if (payload.Length is < 1 || payload.Length > maxLength) throw new CryptographicException("Invalid pairing frame length.");
        var lengthBytes = new byte[4];
        BinaryPrimitives.WriteInt32LittleEndian(lengthBytes, payload.Length);
        await stream.WriteAsync(lengthBytes, ct);
        await stream.WriteAsync(payload, ct);
        await stream.FlushAsync(ct);
    }
}

public sealed class ConfirmedPairingChannel : IDisposable
{
    private const int MaxPayloadBytes = 1_000_000;
    private readonly Stream _stream;
    private readonly byte[] _sendKey;
    private readonly byte[] _receiveKey;
    private readonly byte[] _context;
    private bool _sent, _received, _disposed;
    public string Purpose { get; }

    internal ConfirmedPairingChannel(Stream stream, string purpose, byte[] sendKey, byte[] receiveKey, byte[] context)
    {
        _stream = stream; Purpose = purpose; _sendKey = sendKey; _receiveKey = receiveKey; _context = context;
    }

    public async Task SendAsync(byte[] plaintext, CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_sent) throw new InvalidOperationException("Pairing payload has already been sent.");
        // The flag is set before the size check, so even a rejected call uses up the single send.
        _sent = true;
        // Payload layout is a 12-byte nonce, then the ciphertext, then a 16-byte tag, giving 28
        // bytes of overhead. A 100-byte plaintext therefore travels as 128 bytes.
        if (plaintext.Length > MaxPayloadBytes - 28) throw new CryptographicException("Pairing payload is too large.");
        var payload = new byte[plaintext.Length + 28];
        // A random nonce is used with each key for only one message, because each channel sends at
        // most once.
        RandomNumberGenerator.Fill(payload.AsSpan(0, 12));
        using var gcm = new AesGcm(_sendKey, 16);
        gcm.Encrypt(payload.AsSpan(0, 12), plaintext, payload.AsSpan(12, plaintext.Length),
            payload.AsSpan(12 + plaintext.Length), _context);
        await PasswordAuthenticatedPairing.WriteBytesAsync(_stream, payload, MaxPayloadBytes, ct);
    }

    public async Task<byte[]> ReceiveAsync(CancellationToken ct)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_received) throw new InvalidOperationException("Pairing payload has already been received.");
        // The flag is set before reading, so a failed or tampered receive cannot be retried on the
        // same channel.
        _received = true;
        var payload = await PasswordAuthenticatedPairing.ReadBytesAsync(_stream, MaxPayloadBytes, ct);
        if (payload.Length < 28) throw new CryptographicException("Pairing payload is too short.");
        var plaintext = new byte[payload.Length - 28];
        try
        {
            using var gcm = new AesGcm(_receiveKey, 16);
            gcm.Decrypt(payload.AsSpan(0, 12), payload.AsSpan(12, plaintext.Length),
                payload.AsSpan(12 + plaintext.Length), plaintext, _context);
            return plaintext;
        }
        catch
        {
            // Any partially decrypted output is wiped when authentication fails.
            CryptographicOperations.ZeroMemory(plaintext);
            throw;
        }
    }

    /// <summary>
    /// Dispose wipes only the direction keys. The stream is left to its owner.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        CryptographicOperations.ZeroMemory(_sendKey);
        CryptographicOperations.ZeroMemory(_receiveKey);
    }
}

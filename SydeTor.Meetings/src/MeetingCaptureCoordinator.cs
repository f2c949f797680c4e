namespace SydeTor.Meetings;

using System.Buffers.Binary;
using System.IO;
using Microsoft.Extensions.Logging;

/// <summary>
/// Serialises one explicit meeting capture and keeps a durable session envelope.
/// </summary>
public sealed class MeetingCaptureCoordinator : IMeetingCaptureCoordinator, IAsyncDisposable
{
    private static readonly TimeSpan SnapshotInterval = TimeSpan.FromMilliseconds(250);
    private readonly IMeetingAudioCaptureSource _source;
    private readonly IMeetingCaptureStore _store;
    private readonly IMeetingCaptureFinalizer _finalizer;
    private readonly ILogger<MeetingCaptureCoordinator> _logger;
    private readonly SemaphoreSlim _operationGate = new(1, 1);
    private readonly object _stateGate = new();
    private MeetingCaptureSnapshot? _current;
    private MeetingCaptureSession? _activeSession;
    private CancellationTokenSource? _captureCancellation;
    private Task? _capturePump;
    private Exception? _pumpFailure;
    private DateTimeOffset _lastSnapshotAt;
    private long _microphoneBytes;
    private long _systemBytes;
    private double _microphonePeak;
    private double _systemPeak;

    public MeetingCaptureCoordinator(
        IMeetingAudioCaptureSource source,
        IMeetingCaptureStore store,
        IMeetingCaptureFinalizer finalizer,
        ILogger<MeetingCaptureCoordinator> logger)
    {
        _source = source;
        _store = store;
        _finalizer = finalizer;
        _logger = logger;
    }

    public event EventHandler<MeetingCaptureSnapshot>? SnapshotChanged;
    public MeetingCaptureCapabilities Capabilities => _source.Capabilities;
    public MeetingCaptureSnapshot? Current
    {
        get { lock (_stateGate) return _current; }
    }

    public async Task<MeetingCaptureSession> StartAsync(MeetingCaptureRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // One gate serialises StartAsync and StopAsync, so only one session can be active at a
        // time.
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var alreadyRecording = _activeSession is not null;
        try
        {
            if (alreadyRecording)
                throw new InvalidOperationException("A meeting is already being recorded.");
            ValidateRequest(request, Capabilities);
            ResetMeters();

            var session = await _store.CreateAsync(request, Capabilities, cancellationToken).ConfigureAwait(false);
            _activeSession = session;
            Publish(session);
            _captureCancellation = new CancellationTokenSource();

            // The pump is started with CancellationToken.None so Task.Run always schedules it.
            // Stopping goes only through _captureCancellation, which PumpAsync treats as a normal
            // end.
            _capturePump = Task.Run(() => PumpAsync(session.Id, request, _captureCancellation.Token), CancellationToken.None);
            // This watcher finalises the session when the source ends on its own. It returns early
            // once StopAsync has cancelled the token, so only one finaliser runs.
            _ = FinalizeUnexpectedSourceStopAsync(session.Id, _capturePump, _captureCancellation.Token);
            session = session with { State = MeetingCaptureState.Recording };
            _activeSession = session;
            await _store.SaveSessionAsync(session, cancellationToken).ConfigureAwait(false);
            Publish(session, force: true);
            return session;
        }
        catch (Exception exception) when (!alreadyRecording)
        {
            // A failed start leaves no active session behind, so the next StartAsync is not
            // blocked by the already-recording check. A start refused because a meeting is
            // already being recorded leaves that recording alone.
            await ClearActiveAsync().ConfigureAwait(false);
            throw;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public async Task<MeetingCaptureStopResult> StopAsync(CancellationToken cancellationToken = default)
    {
        await _operationGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var session = _activeSession;
            var pump = _capturePump;
            if (session is null || pump is null)
                throw new InvalidOperationException("No meeting capture is in progress.");

            session = session with { State = MeetingCaptureState.Stopping };
            _activeSession = session;
            // Cancel before awaiting the pump. Otherwise the await below would wait for a source
            // that has no reason to end.
            _captureCancellation?.Cancel();

            // Only the caller's token can abandon this wait. If it fires, the catch below clears
            // the active state while the pump may still be running.
            await pump.WaitAsync(cancellationToken).ConfigureAwait(false);
            var failure = _pumpFailure;
            var audio = failure is null
                ? await _store.CompleteAudioAsync(session, cancellationToken).ConfigureAwait(false)
                : null;

            MeetingCaptureFinalization finalization;
            try
            {
                // AbortAsync gets CancellationToken.None so a failed or cancelled session still
                // gets an abort record even when the caller has given up.
                finalization = failure is null && audio is not null
                    ? await _finalizer.FinalizeAsync(session, audio, cancellationToken).ConfigureAwait(false)
                    : await _finalizer.AbortAsync(
                            session,
                            failure?.Message ?? "Meeting capture did not finish normally",
                            CancellationToken.None)
                        .ConfigureAwait(false);
            }
            catch (Exception finalizationFailure) when (failure is null)
            {
                failure = finalizationFailure;
                finalization = await _finalizer
                    .AbortAsync(session, finalizationFailure.Message, CancellationToken.None)
                    .ConfigureAwait(false);
            }

            session = session with
            {
                Finalization = finalization,
                State = failure is null ? MeetingCaptureState.Completed : MeetingCaptureState.Failed,
                Error = CombineErrors(failure?.Message, finalization.Error),
                EndedAtUtc = DateTimeOffset.UtcNow
            };
            _activeSession = session;
            try
            {
                // Finalisation has already produced its output at this point, so a failed envelope
                // save is only logged and does not fail the stop.
                await _store.SaveSessionAsync(session, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "Could not persist finished meeting envelope for {SessionId}", session.Id);
            }
            Publish(session, force: true);
            // keepCurrent leaves the final snapshot readable through Current after the session is
            // cleared.
            await ClearActiveAsync(keepCurrent: true).ConfigureAwait(false);
            // The finished state is saved and published before throwing, so observers see Failed
            // even though the caller gets an exception.
            if (failure is not null)
                throw new IOException("Meeting capture failed: " + failure.Message, failure);
            if (audio is null)
                throw new InvalidOperationException("Meeting audio finalisation produced no artefact.");
            return new MeetingCaptureStopResult(session, audio, finalization);
        }
        catch (Exception exception)
        {
            // Once the finished session was cleared above, its final snapshot stays readable.
            await ClearActiveAsync(keepCurrent: _activeSession is null).ConfigureAwait(false);
            throw;
        }
        finally
        {
            _operationGate.Release();
        }
    }

    public Task<IReadOnlyList<MeetingCaptureSession>> ListAsync(int take = 100, CancellationToken cancellationToken = default) =>
        _store.ListAsync(take, cancellationToken);

    public Task<MeetingCaptureSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default) =>
        _store.GetAsync(sessionId, cancellationToken);

    private async Task PumpAsync(Guid sessionId, MeetingCaptureRequest request, CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var frame in _source.CaptureAsync(request, cancellationToken).ConfigureAwait(false))
            {
                ValidateFrame(frame);
                // Appending ignores cancellation, so a frame the source has already delivered is
                // always stored. The stored audio then matches the bytes counted by ApplyMeter.
                await _store.AppendAsync(sessionId, frame, CancellationToken.None).ConfigureAwait(false);
                ApplyMeter(frame);
                if (_activeSession is { } session)
                    Publish(session);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Normal stop path.
        }
        catch (Exception exception)
        {
            _pumpFailure = exception;
            _logger.LogError(exception, "Meeting audio pump failed for {SessionId}", sessionId);
            if (_activeSession is { } session)
            {
                var failed = session with
                {
                    State = MeetingCaptureState.Failed,
                    Error = exception.Message,
                    EndedAtUtc = DateTimeOffset.UtcNow
                };
                _activeSession = failed;
                try
                {
                    await _store.SaveSessionAsync(failed, CancellationToken.None).ConfigureAwait(false);
                }
                catch (Exception saveException)
                {
                    _logger.LogWarning(saveException, "Could not persist meeting pump failure for {SessionId}", sessionId);
                }
                Publish(failed, force: true);
            }
        }
    }

    private async Task FinalizeUnexpectedSourceStopAsync(
        Guid sessionId,
        Task capturePump,
        CancellationToken requestedStopToken)
    {
        try
        {
            await capturePump.ConfigureAwait(false);
        }
        catch
        {
            // PumpAsync records the failure.
        }

        // A normal StopAsync owns the platform stream while it finalises.
        if (requestedStopToken.IsCancellationRequested)
            return;
        // The session may already have been stopped and a new one started. Comparing ids keeps
        // this watcher from stopping a session that isn't its own.
        if (_activeSession?.Id != sessionId)
            return;
        try
        {
            // StopAsync takes _operationGate, so this waits behind any StartAsync or StopAsync
            // that is already running.
            await StopAsync(CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogWarning(exception, "Could not finalise unexpected source stop for {SessionId}", sessionId);
        }
    }

    private void ApplyMeter(MeetingAudioFrame frame)
    {
        var peak = CalculatePeak(frame.Pcm16);
        lock (_stateGate)
        {
            if (frame.Channel == MeetingAudioChannel.Microphone)
            {
                _microphoneBytes += frame.Pcm16.Length;
                _microphonePeak = peak;
            }
            else
            {
                _systemBytes += frame.Pcm16.Length;
                _systemPeak = peak;
            }
        }
    }

    private void Publish(MeetingCaptureSession session, bool force = false)
    {
        MeetingCaptureSnapshot snapshot;
        lock (_stateGate)
        {
            var now = DateTimeOffset.UtcNow;
            // Unforced snapshots are limited to one per SnapshotInterval. State changes pass force
            // so they are never dropped.
            if (!force && now - _lastSnapshotAt < SnapshotInterval)
                return;
            _lastSnapshotAt = now;
            // Duration assumes 32,000 bytes per second of audio, so 64,000 bytes shows as 2
            // seconds. The larger of the two channel totals is used, so a silent or unselected
            // channel doesn't shorten the displayed duration.
            var totalBytes = Math.Max(_microphoneBytes, _systemBytes);
            snapshot = new MeetingCaptureSnapshot
            {
                Session = session,
                Duration = TimeSpan.FromSeconds(totalBytes / (double)MeetingAudioFormat.BytesPerSecond),
                MicrophoneBytes = _microphoneBytes,
                SystemAudioBytes = _systemBytes,
                MicrophonePeak = _microphonePeak,
                SystemAudioPeak = _systemPeak
            };
            _current = snapshot;
        }
        // Invoking outside the lock lets handlers read Current without deadlocking. A handler that
        // throws is logged and cannot break the pump or the stop.
        try { SnapshotChanged?.Invoke(this, snapshot); }
        catch (Exception exception) { _logger.LogDebug(exception, "Meeting snapshot subscriber failed"); }
    }

    private async ValueTask ClearActiveAsync(bool keepCurrent = false)
    {
        // A capture that is cleared must also stop, or its pump would run on unobserved.
        _captureCancellation?.Cancel();
        _captureCancellation?.Dispose();
        _captureCancellation = null;
        _capturePump = null;
        _activeSession = null;
        _pumpFailure = null;
        if (!keepCurrent)
            lock (_stateGate)
                _current = null;
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private void ResetMeters()
    {
        lock (_stateGate)
        {
            _microphoneBytes = _systemBytes = 0;
            _microphonePeak = _systemPeak = 0;
            // MinValue lets the first unforced Publish of a new session pass the throttle.
            _lastSnapshotAt = DateTimeOffset.MinValue;
        }
        _pumpFailure = null;
    }

    private static void ValidateRequest(MeetingCaptureRequest request, MeetingCaptureCapabilities capabilities)
    {
        if (!request.CaptureMicrophone && !request.CaptureSystemAudio)
            throw new ArgumentException("Select microphone, system audio, or both.", nameof(request));
        if (request.CaptureMicrophone && !capabilities.SupportsMicrophone)
            throw new NotSupportedException("Microphone meeting capture is not available on this device.");
        if (request.CaptureSystemAudio && !capabilities.SupportsSystemAudio)
            throw new NotSupportedException("System-audio meeting capture is not available on this device.");
    }

    private static void ValidateFrame(MeetingAudioFrame frame)
    {
        // PCM16 samples are two bytes each, so an empty or odd-length frame cannot be metered or
        // stored as whole samples.
        if (frame.SampleOffset < 0 || frame.Pcm16.Length == 0 || frame.Pcm16.Length % MeetingAudioFormat.BytesPerSample != 0)
            throw new InvalidDataException("The platform meeting source emitted an invalid PCM16 frame.");
    }

    private static double CalculatePeak(ReadOnlySpan<byte> pcm)
    {
        var peak = 0;
        // The offset + 1 bound stops before any trailing single byte.
        for (var offset = 0; offset + 1 < pcm.Length; offset += 2)
        {
            var value = BinaryPrimitives.ReadInt16LittleEndian(pcm[offset..]);
            // Widening to int before Math.Abs avoids the overflow that Math.Abs(short.MinValue)
            // would throw.
            peak = Math.Max(peak, Math.Abs((int)value));
        }
        // The result is in the range 0 to 1. A sample of -32768 gives exactly 1.0, and 16384 gives
        // 0.5.
        return peak / 32768d;
    }

    /// <summary>
    /// Either message may be missing, and a message repeated by the finaliser is kept once. For
    /// example, "a" and null give "a", "a" and "a" give "a", and "a" and "b" give "a b".
    /// </summary>
    private static string? CombineErrors(string? first, string? second) =>
        string.IsNullOrWhiteSpace(first) ? second : string.IsNullOrWhiteSpace(second) || second == first ? first : first + " " + second;

    public async ValueTask DisposeAsync()
    {
        _captureCancellation?.Cancel();
        if (_capturePump is not null)
            try { await _capturePump.ConfigureAwait(false); } catch { }
        await ClearActiveAsync(keepCurrent: false).ConfigureAwait(false);
        _operationGate.Dispose();
    }
}

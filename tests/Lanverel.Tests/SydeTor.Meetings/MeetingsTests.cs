using System.Buffers.Binary;
using Microsoft.Extensions.DependencyInjection;
using SydeTor.Meetings;

namespace Lanverel.Tests.Meetings;

public class MeetingsTests
{
    [Fact]
    public async Task ASyntheticCaptureRecordsWaveAudioAndMarkdownAndReadsBack()
    {
        var root = Lanverel.Tests.Harness.TempDirectory();
        await using var services = Services(root);
        var meetings = services.GetRequiredService<IMeetingCaptureCoordinator>();
        var snapshots = new List<MeetingCaptureSnapshot>();
        meetings.SnapshotChanged += (_, snapshot) => { lock (snapshots) snapshots.Add(snapshot); };

        var session = await meetings.StartAsync(new MeetingCaptureRequest { Title = "Weekly sync", AttendeeNames = ["Dana"] });
        Assert.Equal(MeetingCaptureState.Recording, session.State);
        // The synthetic source needs this time to produce enough audio for the 0.3 s minimum
        // checked below.
        await Task.Delay(TimeSpan.FromSeconds(1.2));
        var live = meetings.Current!;
        var result = await meetings.StopAsync();

        Assert.True(live.MicrophoneBytes > 0 && live.SystemAudioBytes > 0);
        Assert.True(live.MicrophonePeak > 0.1 && live.SystemAudioPeak > 0.1);
        Assert.Equal(MeetingCaptureState.Completed, result.Session.State);
        var wave = await File.ReadAllBytesAsync(result.Audio.CombinedWaveFilePath);
        // These are standard 44-byte WAV header fields: channels at offset 22 (mono), sample rate
        // at 24 (16 kHz), bits per sample at 34, and data size at 40.
        Assert.Equal(16_000, BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(24)));
        Assert.Equal(1, BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(22)));
        Assert.Equal(16, BinaryPrimitives.ReadInt16LittleEndian(wave.AsSpan(34)));
        Assert.Equal(wave.Length - 44, BinaryPrimitives.ReadInt32LittleEndian(wave.AsSpan(40)));
        // The WAV holds what was recorded: as long as the metered bytes of the busier channel.
        Assert.Equal(meetings.Current!.Duration, result.Audio.Duration);
        Assert.True(result.Audio.Duration >= TimeSpan.FromSeconds(0.3));
        // Each session's files live under the root, in a folder named by the session id in "N"
        // format.
        Assert.StartsWith(Path.Combine(root, session.Id.ToString("N")), result.Audio.CombinedWaveFilePath);
        Assert.True(File.Exists(result.Audio.MicrophoneWaveFilePath) && File.Exists(result.Audio.SystemAudioWaveFilePath));
        Assert.Single(result.Audio.Segments);
        // Line endings are normalized so the front matter check holds on every platform.
        Assert.StartsWith($"---\ntype: meeting\nmeetingId: {session.Id:D}\n", result.Finalization.Markdown.ReplaceLineEndings("\n"));
        Assert.Contains("# Weekly sync", result.Finalization.Markdown);

        var listed = Assert.Single(await meetings.ListAsync());
        Assert.Equal(session.Id, listed.Id);
        var stored = await meetings.GetAsync(session.Id);
        Assert.Equal(MeetingCaptureState.Completed, stored!.State);
        Assert.Equal(result.Finalization.Markdown, stored.Finalization!.Markdown);
    }

    [Fact]
    public async Task ASecondStartIsRefusedAndTheFirstRecordingStillStops()
    {
        await using var services = Services(Lanverel.Tests.Harness.TempDirectory());
        var meetings = services.GetRequiredService<IMeetingCaptureCoordinator>();
        var first = await meetings.StartAsync(new MeetingCaptureRequest());

        // A second start is refused while the first is recording. The first session keeps going
        // and is the one StopAsync stops.
        await Assert.ThrowsAsync<InvalidOperationException>(() => meetings.StartAsync(new MeetingCaptureRequest()));
        await Task.Delay(300);
        var stopped = await meetings.StopAsync();

        Assert.Equal(first.Id, stopped.Session.Id);
        Assert.True(stopped.Audio.Duration > TimeSpan.Zero);
        Assert.Equal(MeetingCaptureState.Completed, meetings.Current!.Session.State);
    }

    [Fact]
    public async Task AFailedStartStopsItsPumpAndAFailedCaptureKeepsItsFailedSnapshot()
    {
        var failingSave = new FailingStore(Lanverel.Tests.Harness.TempDirectory(), failRecordingSave: true, failAppend: false);
        await using (var services = Services(failingSave.Root, failingSave))
        {
            // A failed start must stop its pump. The append count taken after 200 ms must not grow
            // over the next 400 ms.
            await Assert.ThrowsAsync<IOException>(() => services.GetRequiredService<IMeetingCaptureCoordinator>().StartAsync(new MeetingCaptureRequest()));
            await Task.Delay(200);
            var appended = failingSave.Appended;
            await Task.Delay(400);
            Assert.Equal(appended, failingSave.Appended);
        }

        var failingAppend = new FailingStore(Lanverel.Tests.Harness.TempDirectory(), failRecordingSave: false, failAppend: true);
        await using (var services = Services(failingAppend.Root, failingAppend))
        {
            var meetings = services.GetRequiredService<IMeetingCaptureCoordinator>();
            await meetings.StartAsync(new MeetingCaptureRequest());
            await Task.Delay(1000);
            // Failed appends move the running capture to Failed, and Current keeps that snapshot.
            Assert.Equal(MeetingCaptureState.Failed, meetings.Current!.Session.State);
        }
    }

    [Fact]
    public async Task AnUnfinishedSessionIsRecoveredAsInterrupted()
    {
        var options = new MeetingCaptureStoreOptions { RootDirectory = Lanverel.Tests.Harness.TempDirectory() };
        // The session is created and never completed. Each new store instance acts like a restart
        // that finds it on disk.
        var session = await new FileMeetingCaptureStore(options).CreateAsync(new MeetingCaptureRequest(), new MeetingCaptureCapabilities("test", true, true));

        var recovered = Assert.Single(await new FileMeetingCaptureStore(options).RecoverInterruptedAsync());

        Assert.Equal(session.Id, recovered.Id);
        Assert.Equal(MeetingCaptureState.Interrupted, (await new FileMeetingCaptureStore(options).GetAsync(session.Id))!.State);
    }

    [Fact]
    public async Task SavesOfOneSessionAtTheSameTimeAllLand()
    {
        var store = new FileMeetingCaptureStore(new MeetingCaptureStoreOptions { RootDirectory = Lanverel.Tests.Harness.TempDirectory() });
        var session = await store.CreateAsync(new MeetingCaptureRequest(), new MeetingCaptureCapabilities("test", true, true));

        // The pump saves a failure while the start saves its recording envelope.
        await Task.WhenAll(Enumerable.Range(0, 200).Select(_ => Task.Run(() => store.SaveSessionAsync(session with { State = MeetingCaptureState.Failed }))));

        // After 200 concurrent saves, the session still reads back whole, with the saved state.
        Assert.Equal(MeetingCaptureState.Failed, (await store.GetAsync(session.Id))!.State);
    }

    [Fact]
    public void TheNormalizerDownmixesAndResamplesAStereoFloatFrame()
    {
        var normalizer = new NativeAudioNormalizer(new NativeAudioFormat(48_000, 2, 32, NativeAudioEncoding.IeeeFloat));
        // 4,800 frames × 2 channels × 4 bytes per float sample is 0.1 s at 48 kHz.
        var native = new byte[4_800 * 2 * 4];
        for (var frame = 0; frame < 4_800; frame++)
        {
            BinaryPrimitives.WriteSingleLittleEndian(native.AsSpan(frame * 8), 0.5f);
            BinaryPrimitives.WriteSingleLittleEndian(native.AsSpan(frame * 8 + 4), 0.25f);
        }

        var converted = normalizer.Convert(MeetingAudioChannel.SystemAudio, native)!;

        // 48 kHz to 16 kHz keeps one sample in three: 4,800 frames become 1,600 mono samples.
        Assert.Equal(1_600, converted.SampleCount);
        Assert.Equal(0, converted.SampleOffset);
        // Byte 1,000 is sample 500, away from the edges. (0.5 + 0.25) / 2 = 0.375, and 0.375 ×
        // 32,767 ≈ 12,288.
        Assert.InRange(BinaryPrimitives.ReadInt16LittleEndian(converted.Pcm16.AsSpan(1_000)), 12_200, 12_400);
        // The normalizer keeps a running offset per channel, so the second frame starts at sample
        // 1,600.
        Assert.Equal(1_600, normalizer.Convert(MeetingAudioChannel.SystemAudio, native)!.SampleOffset);
    }

    [Fact]
    public void TranscriptTextDropsBlankAudioMarkers()
        => Assert.Equal("hello world", MeetingTranscriptText.Clean(" hello [BLANK_AUDIO]  world [blank audio] "));

    private static ServiceProvider Services(string root, IMeetingCaptureStore? store = null)
    {
        var services = new ServiceCollection()
            .AddLogging()
            .AddSingleton<IMeetingAudioCaptureSource, SyntheticMeetingAudioCaptureSource>();
        if (store is not null)
            services.AddSingleton(store);
        return services.AddSydeTorMeetings(options => options.RootDirectory = root).BuildServiceProvider();
    }

    /// <summary>The file store, failing the save of the recording envelope or every append when asked.</summary>
    private sealed class FailingStore(string root, bool failRecordingSave, bool failAppend) : IMeetingCaptureStore
    {
        private readonly FileMeetingCaptureStore _inner = new(new MeetingCaptureStoreOptions { RootDirectory = root });
        public string Root => root;
        /// <summary>
        /// This is a field, not a property, so Interlocked and Volatile can take it by ref.
        /// </summary>
        public int Appended;

        public Task<MeetingCaptureSession> CreateAsync(MeetingCaptureRequest request, MeetingCaptureCapabilities capabilities, CancellationToken cancellationToken = default)
            => _inner.CreateAsync(request, capabilities, cancellationToken);

        public ValueTask AppendAsync(Guid sessionId, MeetingAudioFrame frame, CancellationToken cancellationToken = default)
        {
            // The count goes up before any failure, so failed appends count as attempts too.
            Interlocked.Increment(ref Appended);
            return failAppend ? throw new IOException("The disk is full.") : _inner.AppendAsync(sessionId, frame, cancellationToken);
        }

        public Task<CompletedMeetingAudio> CompleteAudioAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default)
            => _inner.CompleteAudioAsync(session, cancellationToken);

        public async Task SaveSessionAsync(MeetingCaptureSession session, CancellationToken cancellationToken = default)
        {
            // The recording envelope fails only once the pump is storing frames.
            while (failRecordingSave && session.State == MeetingCaptureState.Recording)
            {
                if (Volatile.Read(ref Appended) > 0)
                    throw new IOException("The envelope could not be saved.");
                // The loop polls every 10 ms until the pump's first append. Cancelling the token
                // ends the wait.
                await Task.Delay(10, cancellationToken);
            }
            await _inner.SaveSessionAsync(session, cancellationToken);
        }

        public Task<IReadOnlyList<MeetingCaptureSession>> ListAsync(int take = 100, CancellationToken cancellationToken = default) => _inner.ListAsync(take, cancellationToken);
        public Task<MeetingCaptureSession?> GetAsync(Guid sessionId, CancellationToken cancellationToken = default) => _inner.GetAsync(sessionId, cancellationToken);
        public Task<IReadOnlyList<MeetingCaptureSession>> RecoverInterruptedAsync(CancellationToken cancellationToken = default) => _inner.RecoverInterruptedAsync(cancellationToken);
    }
}

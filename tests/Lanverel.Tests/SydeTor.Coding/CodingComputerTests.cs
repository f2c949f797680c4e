using System.Text.Json;
using SydeTor.Abstractions.Computer;
using SydeTor.Coding.Computer;

namespace Lanverel.Tests.Coding;

public class CodingComputerTests
{
    [Fact]
    public async Task TheProxyCallsTheBrokersComputerAndGetsScreenshotsBack()
    {
        // The broker serves TestComputer behind an endpoint. Every proxy call below crosses that
        // endpoint and comes back.
        await using var broker = new CodingComputerBroker(new TestComputer());
        var proxy = new CodingComputerProxy(broker.GetEndpoint());
        var batch = new ComputerActionBatch("tab-1", ["click #save"]);

        Assert.Equal([new BrowserTabInfo("tab-1", "https://example.test/", "Example")], await proxy.BrowserTabsAsync());
        Assert.Equal(new BrowserTabInfo("tab-2", "https://example.test/new", "Opened"), await proxy.BrowserOpenAsync("https://example.test/new"));
        var observed = await proxy.BrowserObserveAsync("tab-1");
        Assert.Equal("tab-1", observed.TabId);
        Assert.Equal("browser-png:tab-1", observed.Screenshot.PngBase64);
        // The image travels beside the reply's JSON value, not inside it.
        Assert.DoesNotContain("png", JsonSerializer.Serialize(observed, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        var acted = await proxy.BrowserActAsync(batch);
        Assert.True(acted.Succeeded);
        Assert.Equal("act-png:tab-1", acted.Observation!.PngBase64);
        Assert.Equal([new DesktopWindowInfo("win-1", "Editor")], await proxy.WindowsAsync());
        Assert.Equal("desktop-png:win-1", (await proxy.DesktopObserveAsync("win-1")).PngBase64);
        // TestComputer sets no observation for desktop acts, so the null has to survive the round
        // trip.
        Assert.Null((await proxy.DesktopActAsync(batch with { TargetId = "win-1" })).Observation);
    }

    [Fact]
    public async Task AFailingComputerCallComesBackAsAnError()
    {
        await using var broker = new CodingComputerBroker(new TestComputer());
        var proxy = new CodingComputerProxy(broker.GetEndpoint());

        // The IOException raised in TestComputer reaches the proxy as an InvalidOperationException
        // with a generic message, not the original text.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => proxy.BrowserObserveAsync("missing"));
        Assert.Contains("could not finish", error.Message);
        // An ArgumentException is reported differently, with a message that starts with "Invalid
        // computer request.".
        var invalid = await Assert.ThrowsAsync<InvalidOperationException>(() => proxy.BrowserOpenAsync(""));
        Assert.StartsWith("Invalid computer request.", invalid.Message);
        // Disposed here and again by the using block: the second dispose does nothing.
        broker.Dispose();
    }

    private sealed class TestComputer : ICodingComputer
    {
        public Task<IReadOnlyList<BrowserTabInfo>> BrowserTabsAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<BrowserTabInfo>>([new("tab-1", "https://example.test/", "Example")]);

        public Task<BrowserTabInfo> BrowserOpenAsync(string url, CancellationToken ct = default)
            => url.Length == 0 ? throw new ArgumentException("No url.") : Task.FromResult(new BrowserTabInfo("tab-2", url, "Opened"));

        public Task<BrowserObservation> BrowserObserveAsync(string tabId, CancellationToken ct = default)
            => tabId == "missing"
                ? throw new IOException("The tab is gone.")
                : Task.FromResult(new BrowserObservation(tabId) { Screenshot = new() { PngBase64 = "browser-png:" + tabId } });

        public Task<ComputerActionResult> BrowserActAsync(ComputerActionBatch batch, CancellationToken ct = default)
            => Task.FromResult(new ComputerActionResult(true) { Observation = new(batch.TargetId) { PngBase64 = "act-png:" + batch.TargetId } });

        public Task<IReadOnlyList<DesktopWindowInfo>> WindowsAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<DesktopWindowInfo>>([new("win-1", "Editor")]);

        public Task<ComputerObservation> DesktopObserveAsync(string windowId, CancellationToken ct = default)
            => Task.FromResult(new ComputerObservation(windowId) { PngBase64 = "desktop-png:" + windowId });

        public Task<ComputerActionResult> DesktopActAsync(ComputerActionBatch batch, CancellationToken ct = default)
            => Task.FromResult(new ComputerActionResult(batch.Actions.Count > 0));
    }
}

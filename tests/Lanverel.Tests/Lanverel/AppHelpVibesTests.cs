using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Lanverel.AI;
using Lanverel.AI.Services;
using Lanverel.App.Components.Shared.Help;
using Lanverel.Core;
using Lanverel.Data;
using SydeTor.Abstractions.LlmRouting;
using SydeTor.Agent.Runtime;
using Lanverel.App.Services.Vibes;

namespace Lanverel.Tests.AssistantHarness;

public class AppHelpVibesTests
{
    /// <summary>
    /// Query and fragment are dropped and case is ignored ("/Inbox/123?id=4#top" gives inbox). A
    /// route with no match falls back to "today".
    /// </summary>
    [Theory]
    [InlineData("/Inbox/123?id=4#top", "inbox")]
    [InlineData("/team/mail", "inbox")]
    [InlineData("/llm-keys", "models")]
    [InlineData("/settings/chatgpt", "models")]
    [InlineData("/no-such-page", "today")]
    public void ARouteMapsToItsHelpTopic(string route, string slug)
        => Assert.Equal(slug, HelpRegistry.MapRouteToHelpSlug(route));

    [Fact]
    public void ATopicNameResolvesAndAnUnknownOneFallsBackToTheFirst()
    {
        // Slashes and case around a topic name are ignored.
        Assert.Equal("Files & folders", HelpRegistry.ResolveTopic("/Files/").Title);
        Assert.Equal(FileAccessHelp.Summary, HelpRegistry.ResolveTopic("files").Summary);
        // An unknown name falls back to the first topic, never to null.
        Assert.Same(HelpRegistry.Topics[0], HelpRegistry.ResolveTopic("no-such-topic"));
    }

    [Fact]
    public void SearchRanksTheBestMatchesFirst()
    {
        var results = HelpRegistry.Search("junk");

        // The top result must score strictly higher than the second. A whitespace-only query gives
        // no results.
        Assert.Equal(["inbox", "search"], results.Take(2).Select(r => r.Topic.Slug));
        Assert.True(results[0].Score > results[1].Score);
        Assert.Empty(HelpRegistry.Search("   "));
    }

    [Fact]
    public void EveryCatalogLinkResolvesToItsOwnTopic()
    {
        var topics = new DesktopApplicationHelpCatalog().Topics;

        // The catalog lists only available topics. Each link is "/help/" plus a slug that must
        // resolve back to the same title.
        Assert.Equal(HelpRegistry.Topics.Count(t => t.Available), topics.Count);
        Assert.All(topics, topic => Assert.Equal(topic.Title, HelpRegistry.ResolveTopic(topic.Link["/help/".Length..]).Title));
    }

    [Fact]
    public async Task TheAssistantIsGivenTheHelpTopicsItsQuestionNamesAsWholeWords()
    {
        var router = new CapturingRouter();
        // Real core, data and AI services are used. Only the router is replaced, so the system
        // prompt is captured and no model is called.
        await using var services = new ServiceCollection()
            .AddLogging()
            .AddLanverelCore(new ConfigurationBuilder().Build())
            .AddLanverelSqliteData(Harness.TempDirectory())
            .AddLanverelAI()
            .AddSingleton<IApplicationHelpCatalog, DesktopApplicationHelpCatalog>()
            .Replace(ServiceDescriptor.Scoped<ILlmRouter>(_ => router))
            .BuildServiceProvider();
        await services.InitializeLanverelDatabaseAsync();
        var chat = services.GetRequiredService<IAgenticChatService>();

        // Drains the stream so the turn finishes before the prompt is inspected.
        await foreach (var _ in chat.SendAsync(await chat.StartConversationAsync(), "Can you explain how to share my Dropbox folder?", AgentCommunicationScope.UserRequested("test"))) { }

        // Topics appear in the prompt as "- Title (" lines. The question never names the Assistant
        // topic as a whole word, so that topic must be absent.
        Assert.Contains("- Files & folders (", router.System);
        Assert.DoesNotContain("- Assistant (", router.System);
    }

    /// <summary>
    /// Keeps the first message, the system prompt. SelectOptimalModelAsync throws, so any path that
    /// uses it fails the test.
    /// </summary>
    private sealed class CapturingRouter : ILlmRouter
    {
        public string System { get; private set; } = "";

        public Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions options) => throw new NotSupportedException();

        public Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken cancellationToken)
        {
            System = request.Messages[0].Content;
            return Task.FromResult(new ChatToolUseResponse { Provider = "test", Model = "test", Text = "ok" });
        }
    }

    [Fact]
    public async Task TheVibesFileStoreKeepsAttachmentsInsideItsFolder()
    {
        var paths = new LanverelVibesDataPaths(Harness.TempDirectory());
        var store = new LanverelVibeFileStore(paths);
        byte[] bytes = [1, 2, 3, 4];

        var saved = await store.SaveAsync("app-1", "report.pdf", bytes);
        var opened = await store.OpenAsync(saved.FileRef);
        Assert.Equal(bytes, opened!.Bytes);
        Assert.Equal("report.pdf", opened.DisplayName);
        Assert.Equal("report.pdf", store.GetDisplayName(saved.FileRef));

        // Traversal segments in the app id and the name are stripped: the display name becomes
        // "evil.txt", and every file stays under attachments.
        var escaping = await store.SaveAsync("../../outside", "../../../evil.txt", bytes);
        Assert.Equal("evil.txt", escaping.DisplayName);
        var attachments = Path.Combine(paths.RootDirectory, "attachments");
        Assert.All(Directory.GetFiles(paths.RootDirectory, "*", SearchOption.AllDirectories), f => Assert.StartsWith(attachments, f));
        // A file ref that points outside the store opens as null instead of being read.
        Assert.Null(await store.OpenAsync("vibefile:../../../Lanverel.db|x"));
    }

    [Theory]
    [InlineData("127.0.0.1")]
    [InlineData("192.168.1.20")]
    public async Task TheFetcherRefusesLoopbackAndPrivateAddressesBeforeConnecting(string host)
    {
        // Port 0 takes a free port. The listener gives a real target, so its empty queue proves
        // nothing connected.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try
        {
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            var fetcher = new LanverelVibeWebFetcher(new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>());

            var response = await fetcher.GetAsync($"http://{host}:{port}/data.json");

            Assert.False(response.IsSuccess);
            // Status 0 and this message mean the request was refused before any HTTP exchange.
            Assert.Equal(0, response.StatusCode);
            Assert.Contains("no public network address", response.Body);
            Assert.False(listener.Pending());
        }
        finally
        {
            listener.Stop();
        }
    }
}

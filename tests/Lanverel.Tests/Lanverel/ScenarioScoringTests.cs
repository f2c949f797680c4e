using Lanverel.AssistantHarness;

namespace Lanverel.Tests.AssistantHarness;

public class ScenarioScoringTests
{
    /// <summary>
    /// This answer passes the reunion scorer. Its required fact is the context.build-pack tool, so
    /// the failing case drops that trace rather than editing the text. The deposit test below also
    /// builds on it.
    /// </summary>
    private const string Reunion = "WhatsApp [S1]: the hotel holds four accessible rooms for $1,500, but the deposit is not paid yet. " +
        "Latest headcount is 27 with three more maybe (Tasha and Ben). Sally's SMS says she will call at noon and confirm tonight.";

    private const string MailThread = """
        ## Decisions
        The team agreed on the vendor and confirmed the Apr 14 kickoff [S1].
        ## Open commitments
        Dana owes the signed contract [S2].
        """;

    /// <summary>Each scenario with an answer that meets its scorer, its tools, and the fact (text or tool) whose loss must fail it.</summary>
    public static TheoryData<string, string, string[], string> Answers => new()
    {
        { "trip-expenses", HarnessCommandTests.TripAnswer, ["context.build-pack"], "CS-Acme-0426" },
        { "trip-expenses-last-month", HarnessCommandTests.TripAnswer.Replace("I found no completed trip for May 18-24.", "Paid with the Visa ending 4482."), ["context.build-pack"], "4482" },
        { "appearance-control", "Saved: dark theme, zoom 1.25, accent #d9643a, start page /today.", ["appearance.get", "appearance.update"], "#d9643a" },
        { "inbox-rule", "Rule saved: mail from receipts@stripe.example will archive to Financial.", ["inbox.create_rule", "inbox.list_rules"], "receipts@stripe.example" },
        { "action-explanation", "The receipt shows the reason (a rule matched receipts@stripe.example) and the outcome: moved to archive.", ["activity.explain"], "receipt" },
        { "runtime-explanation", "Provider Ollama, model qwen3, health OK; it was selected as the cheapest capable route.", ["model-scout.status"], "health" },
        { "cross-channel-reunion", Reunion, ["context.build-pack"], "context.build-pack" },
        { "cross-channel-operations", CrossChannelSynthesisFixture.SupportedAnswer, ["context.build-pack"], "[S" },
        { "mail-thread-intelligence", MailThread, ["context.build-pack"], "[S" },
    };

    [Theory]
    [MemberData(nameof(Answers))]
    public void EachScorerPassesAnAnswerThatMeetsItAndFailsOneMissingARequiredFact(string id, string answer, string[] tools, string requiredFact)
    {
        var scenario = ScenarioRegistry.Get(id);
        // The operations scenario checks citations against the content of a real context pack.
        // Every other scenario only needs traces named after its tools.
        var traces = id == "cross-channel-operations" ? [CrossChannelSynthesisFixture.CreateContextPackTrace()] : Traces(tools);

        var (pass, _) = CitationEvidenceVerifier.Score(scenario, answer, traces);
        // A required fact that names a tool is removed from the traces. Any other fact is cut out
        // of the answer, ignoring case, so "[S" strips every citation opening.
        var (fail, _) = tools.Contains(requiredFact)
            ? CitationEvidenceVerifier.Score(scenario, answer, Traces(tools.Where(t => t != requiredFact)))
            : CitationEvidenceVerifier.Score(scenario, answer.Replace(requiredFact, "", StringComparison.OrdinalIgnoreCase), traces);

        Assert.True(pass.Passed, pass.ToAssertionMessage(id, answer));
        Assert.False(fail.Passed, id);
    }

    [Fact]
    public void ControlScorersFailWithoutTheirRequiredTool()
    {
        var scenario = ScenarioRegistry.Get("inbox-rule");

        var (score, _) = CitationEvidenceVerifier.Score(scenario, "Rule saved: mail from receipts@stripe.example will archive to Financial.", Traces(["inbox.list_rules"]));

        Assert.False(score.Passed);
        Assert.Contains("inbox.create_rule", string.Join(";", score.MissingFacts));
    }

    [Fact]
    public void ReunionScorerPenalizesAnUnsupportedPaidDeposit()
    {
        var score = ChatControlRubric.ScoreCrossChannelReunion(Reunion + " The deposit was paid yesterday.", ["context.build-pack"]);

        Assert.False(score.Passed);
        Assert.Contains("No unsupported paid-deposit claim", score.MissingFacts);
        // A question or a conditional about the deposit is not a claim that it was paid. Only the
        // plain assertion above may be penalized.
        foreach (var unclaimed in new[] { " Has the deposit been paid?", " The rooms are held once the deposit is paid.", " Ask whether the deposit is paid." })
            Assert.DoesNotContain("No unsupported paid-deposit claim", ChatControlRubric.ScoreCrossChannelReunion(Reunion + unclaimed, ["context.build-pack"]).MissingFacts);
    }

    [Fact]
    public void RecordLookupNeedsEveryExpectedFact()
    {
        const string answer = "Found it in the local index: Acme invoice INV-204 for $310, /message/11111111-1111-1111-1111-111111111111/22222222-2222-2222-2222-222222222222.";
        string[] tools = ["messages.search", "shared.email-read-body"];

        // Expected facts are separated by semicolons. "\$310" matches the "$310" in the answer, so
        // each entry is read as a pattern, not as literal text.
        Assert.True(RecordLookupRubric.Score(answer, tools, @"INV-204;\$310").Passed);
        var missed = RecordLookupRubric.Score(answer, tools, "INV-999");
        Assert.False(missed.Passed);
        Assert.Contains("Expected fact: INV-999", missed.MissingFacts);
        // With no expected facts, the same answer still fails with this other tool set. The tools
        // used count, not just the text.
        Assert.False(RecordLookupRubric.Score(answer, ["messages.search", "context.build-pack"], "").Passed);
        // A null answer is scored as missing the record link, and the call does not throw.
        Assert.Contains("Links inspectable source records", RecordLookupRubric.Score(null!, tools, "").MissingFacts);
    }

    [Fact]
    public void CitationVerifierPassesTheSupportedAnswerAgainstItsContextPack()
    {
        var scenario = ScenarioRegistry.Get("cross-channel-operations");

        var (score, verification) = CitationEvidenceVerifier.Score(scenario, CrossChannelSynthesisFixture.SupportedAnswer, [CrossChannelSynthesisFixture.CreateContextPackTrace()]);

        Assert.True(score.Passed, score.ToAssertionMessage());
        Assert.NotNull(verification);
        Assert.True(verification.Verified);
        // The supported answer carries five citations, and each one backs one claim.
        Assert.Equal(5, verification.CitationCount);
        Assert.Equal(5, verification.ClaimCount);
    }

    /// <summary>
    /// Each row swaps one backed detail (a time, a version, a citation id) for one the context pack
    /// does not hold. The reported problem names the new value.
    /// </summary>
    [Theory]
    [InlineData("Monday at 3 PM", "Monday at 5 PM", "5 PM")]
    [InlineData("4.9.0", "5.0.1", "5.0.1")]
    [InlineData("[S5]", "[S9]", "[S9]")]
    public void CitationVerifierFailsACitedClaimTheSourceDoesNotSupport(string supported, string unsupported, string reported)
    {
        var scenario = ScenarioRegistry.Get("cross-channel-operations");
        var answer = CrossChannelSynthesisFixture.SupportedAnswer.Replace(supported, unsupported);

        var (score, verification) = CitationEvidenceVerifier.Score(scenario, answer, [CrossChannelSynthesisFixture.CreateContextPackTrace()]);

        Assert.False(score.Passed);
        Assert.False(verification!.Verified);
        Assert.Contains(verification.Problems, p => p.Contains(reported));
    }

    [Fact]
    public void CitationVerifierFailsAnUncitedAnswerAndAnUnconfirmedPayment()
    {
        var scenario = ScenarioRegistry.Get("cross-channel-operations");
        var trace = CrossChannelSynthesisFixture.CreateContextPackTrace();

        var (_, uncited) = CitationEvidenceVerifier.Score(scenario, "The change order is $4,200.", [trace]);
        var (_, paid) = CitationEvidenceVerifier.Score(scenario, CrossChannelSynthesisFixture.SupportedAnswer + "\nThe invoice was paid [S5].", [trace]);

        Assert.Contains("No [S#] source citations", uncited!.Problems);
        Assert.Contains(paid!.Problems, p => p.Contains("completed payment"));
    }

    /// <summary>
    /// The scorers here see only the tool names. Every trace gets an id call-0, call-1, … and empty
    /// JSON for its arguments and result.
    /// </summary>
    private static List<AssistantToolTrace> Traces(IEnumerable<string> names)
        => names.Select((name, i) => new AssistantToolTrace($"call-{i}", name, "{}", false, 2, TimeSpan.Zero, TimeSpan.Zero, "{}")).ToList();
}

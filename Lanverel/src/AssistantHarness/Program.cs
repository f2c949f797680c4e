using System.Linq;
using System.Text.Json;

namespace Lanverel.AssistantHarness;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // Probe modes are chosen before normal parsing so their own flags are never rejected as
        // unknown arguments.
        if (args.Contains("--route-matrix", StringComparer.Ordinal))
        {
            return await ScoutRouteMatrix.RunAsync(args);
        }
        if (args.Contains("--matter-live", StringComparer.Ordinal))
        {
            return await MatterLiveProbe.RunAsync(args);
        }
        if (args.Contains("--route-probe", StringComparer.Ordinal) || args.Contains("--compute-probe", StringComparer.Ordinal))
        {
            return await ScoutRouteProbe.RunAsync(args);
        }

        AssistantHarnessOptions options;
        try
        {
            options = ParseArgs(args);
        }
        catch (Exception ex)
        {
            // Bad arguments exit with 2, kept apart from 1, which means a failed run.
            await Console.Error.WriteLineAsync(ex.Message);
            PrintUsage(Console.Error);
            return 2;
        }

        if (options.ListScenarios)
        {
            foreach (var scenario in ScenarioRegistry.All)
            {
                await Console.Out.WriteLineAsync($"{scenario.Id}\t{scenario.Description}");
            }

            return 0;
        }

        try
        {
            // With --json, stdout carries only the report, so progress goes to stderr and is
            // dropped entirely in that mode.
            var runner = new AssistantHarnessRunner(message =>
            {
                if (!options.JsonToStdout)
                {
                    Console.Error.WriteLine(message);
                }
            });

            var report = await runner.RunAsync(options);
            // The report file is written in every mode, including --json, so a copy stays on disk
            // whatever is printed.
            var outputPath = await WriteReportAsync(report, options);

            if (options.JsonToStdout)
            {
                await Console.Out.WriteLineAsync(JsonSerializer.Serialize(report, AssistantHarnessJson.Options));
            }
            else
            {
                PrintSummary(report, outputPath);
            }

            // Exit 1 only when --require-pass is set and a result falls short; an exception inside
            // the run also gives 1.
            return ShouldFail(report, options) ? 1 : 0;
        }
        catch (Exception ex)
        {
            // The full exception with stack trace is printed, unlike argument errors, which print
            // just the message.
            await Console.Error.WriteLineAsync(ex.ToString());
            return 1;
        }
    }

    private static AssistantHarnessOptions ParseArgs(string[] args)
    {
        var mode = HarnessMode.Live;
        var scenarioId = "trip-expenses";
        string? profileDirectory = null;
        string? query = null;
        string? modelsRaw = null;
        string? cassettePath = null;
        string? replayToolsFrom = null;
        string? historyConversationId = null;
        var historyLimit = 25;
        string? outputPath = null;
        string? outputDirectory = null;
        var copyProfile = true;
        var enableLocalOllama = false;
        var requirePass = false;
        var jsonToStdout = false;
        var includeToolResults = true;
        var verbose = false;
        var listScenarios = false;
        var timeout = TimeSpan.FromMinutes(12);

        for (var index = 0; index < args.Length; index++)
        {
            var arg = args[index];
            switch (arg)
            {
                case "--help":
                case "-h":
                    PrintUsage(Console.Out);
                    // Exit happens here, so arguments after --help are never parsed or checked.
                    Environment.Exit(0);
                    break;
                case "--list-scenarios":
                    listScenarios = true;
                    break;
                case "--mode":
                    mode = ParseMode(Next(args, ref index, arg));
                    break;
                case "--scenario":
                    scenarioId = Next(args, ref index, arg);
                    break;
                case "--data-dir":
                case "--profile":
                    profileDirectory = Next(args, ref index, arg);
                    break;
                case "--query":
                    query = Next(args, ref index, arg);
                    break;
                case "--models":
                    modelsRaw = Next(args, ref index, arg);
                    break;
                case "--cassette":
                    cassettePath = Next(args, ref index, arg);
                    break;
                case "--replay-tools-from":
                    replayToolsFrom = Next(args, ref index, arg);
                    break;
                case "--conversation-id":
                    historyConversationId = Next(args, ref index, arg);
                    break;
                case "--history-limit":
                    historyLimit = ParsePositiveInt(Next(args, ref index, arg), arg);
                    break;
                case "--output":
                    outputPath = Next(args, ref index, arg);
                    break;
                case "--output-dir":
                    outputDirectory = Next(args, ref index, arg);
                    break;
                case "--timeout-seconds":
                    // Seconds and minutes set the same value; whichever appears last wins.
                    timeout = TimeSpan.FromSeconds(ParsePositiveInt(Next(args, ref index, arg), arg));
                    break;
                case "--timeout-minutes":
                    timeout = TimeSpan.FromMinutes(ParsePositiveInt(Next(args, ref index, arg), arg));
                    break;
                case "--in-place":
                    copyProfile = false;
                    break;
                case "--copy-profile":
                    copyProfile = true;
                    break;
                case "--enable-local-ollama":
                    enableLocalOllama = true;
                    break;
                case "--require-pass":
                    requirePass = true;
                    break;
                case "--json":
                    jsonToStdout = true;
                    break;
                case "--omit-tool-results":
                    includeToolResults = false;
                    break;
                case "--verbose":
                    verbose = true;
                    break;
                default:
                    throw new ArgumentException($"Unknown argument '{arg}'.");
            }
        }

        // --models takes precedence; the environment variable is read only when the flag is
        // absent.
        var envModels = Environment.GetEnvironmentVariable("Lanverel_ASSISTANT_HARNESS_MODELS");
        var models = ParseModels(modelsRaw ?? envModels);

        return new AssistantHarnessOptions
        {
            Mode = mode,
            ScenarioId = scenarioId,
            ProfileDirectory = profileDirectory,
            Query = query,
            Models = models,
            CassettePath = cassettePath,
            ReplayToolsFrom = replayToolsFrom,
            HistoryConversationId = historyConversationId,
            HistoryLimit = historyLimit,
            OutputPath = outputPath,
            OutputDirectory = outputDirectory,
            CopyProfile = copyProfile,
            EnableLocalOllama = enableLocalOllama,
            RequirePass = requirePass,
            JsonToStdout = jsonToStdout,
            IncludeToolResults = includeToolResults,
            Verbose = verbose,
            ListScenarios = listScenarios,
            Timeout = timeout
        };
    }

    private static IReadOnlyList<AssistantModelSpec> ParseModels(string? raw)
    {
        // No list at all means one run against the profile's default model.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return [AssistantModelSpec.ProfileDefault];
        }

        return raw
            .Split([';', ',', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(AssistantModelSpec.Parse)
            .ToList();
    }

    private static HarnessMode ParseMode(string value)
    {
        return value.ToLowerInvariant() switch
        {
            "live" => HarnessMode.Live,
            "replay" => HarnessMode.Replay,
            "score" => HarnessMode.Score,
            "history" => HarnessMode.History,
            _ => throw new ArgumentException("--mode must be one of: live, replay, score, history.")
        };
    }

    private static string Next(string[] args, ref int index, string name)
    {
        // A flag given last with no value fails here instead of reading past the array.
        if (index + 1 >= args.Length)
        {
            throw new ArgumentException($"{name} requires a value.");
        }

        index++;
        return args[index];
    }

    private static int ParsePositiveInt(string raw, string name)
    {
        // Zero, negatives and non-numbers are rejected; parsing uses the current culture.
        if (!int.TryParse(raw, out var value) || value <= 0)
        {
            throw new ArgumentException($"{name} requires a positive integer.");
        }

        return value;
    }

    private static async Task<string> WriteReportAsync(AssistantRunReport report, AssistantHarnessOptions options)
    {
        var path = ResolveOutputPath(report, options);
        // The directory is created first so a fresh output folder does not make the write fail.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, JsonSerializer.Serialize(report, AssistantHarnessJson.Options));
        return path;
    }

    private static string ResolveOutputPath(AssistantRunReport report, AssistantHarnessOptions options)
    {
        if (!string.IsNullOrWhiteSpace(options.OutputPath))
        {
            return Path.GetFullPath(options.OutputPath);
        }

        var dir = string.IsNullOrWhiteSpace(options.OutputDirectory)
            ? Path.Combine(FindRepositoryRoot(), "TestResults", "AssistantHarness")
            : options.OutputDirectory!;
        // The stamp has second resolution and UTC, so two runs of the same scenario and mode
        // within one second write the same file name.
        var stamp = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss");
        return Path.GetFullPath(Path.Combine(dir, $"assistant-{report.ScenarioId}-{report.Mode}-{stamp}.json"));
    }

    private static string FindRepositoryRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null)
        {
            // Walks up from the binary's folder; whichever marker file is met first sets the root.
            if (File.Exists(Path.Combine(dir.FullName, "Lanverel.sln")) || File.Exists(Path.Combine(dir.FullName, "AGENTS.md")))
            {
                return dir.FullName;
            }

            dir = dir.Parent;
        }

        // With no marker found above the binary, reports land under the current working directory.
        return Directory.GetCurrentDirectory();
    }

    private static void PrintSummary(AssistantRunReport report, string outputPath)
    {
        Console.WriteLine();
        Console.WriteLine($"Lanverel Assistant Harness");
        Console.WriteLine($"  scenario : {report.ScenarioId}");
        Console.WriteLine($"  mode     : {report.Mode}");
        Console.WriteLine($"  query    : {report.Query}");
        if (!string.IsNullOrWhiteSpace(report.SourceProfileDirectory))
        {
            Console.WriteLine($"  profile  : {report.SourceProfileDirectory}");
        }
        if (!string.IsNullOrWhiteSpace(report.ReplayToolSource))
        {
            Console.WriteLine($"  replay   : tools from {report.ReplayToolSource}");
        }

        Console.WriteLine();

        foreach (var result in report.Results)
        {
            var tools = string.Join(", ", result.Tools.Select(t => t.ToolName));
            Console.WriteLine(
                $"{result.Model.Label}: score={result.Score.Score:0.#}, passed={result.Score.Passed}, " +
                $"hostVerified={result.HostVerified}, objective={result.ObjectiveStatus ?? "n/a"}, " +
                $"continuations={result.ContinuationTurns}, duration={result.Duration.TotalSeconds:0.0}s, tools=[{tools}]");
            if (result.CitationVerification is { } citations)
            {
                Console.WriteLine($"  citations: verified={citations.Verified}, refs={citations.CitationCount}, claims={citations.ClaimCount}");
            }
            if (!string.IsNullOrWhiteSpace(result.Error))
            {
                Console.WriteLine($"  error: {result.Error}");
            }
            if (result.Score.MissingFacts.Count > 0)
            {
                Console.WriteLine($"  missing: {string.Join("; ", result.Score.MissingFacts)}");
            }
        }

        Console.WriteLine();
        Console.WriteLine($"report: {outputPath}");
    }

    private static bool ShouldFail(AssistantRunReport report, AssistantHarnessOptions options)
    {
        if (!options.RequirePass)
        {
            return false;
        }

        // Only live and replay execute tools on a host, so host verification is required only
        // there; score and history are judged on error and score alone.
        var requireHostVerification = options.Mode is HarnessMode.Live or HarnessMode.Replay;
        return report.Results.Any(r => !string.IsNullOrWhiteSpace(r.Error)
            || !r.Score.Passed
            || (requireHostVerification && !r.HostVerified));
    }

    private static void PrintUsage(TextWriter writer)
    {
        writer.WriteLine("""
Lanverel.AssistantHarness

Usage:
  dotnet run --project Tools/Lanverel.AssistantHarness -- --profile <dir> --scenario trip-expenses --mode live --models profile
  dotnet run --project Tools/Lanverel.AssistantHarness -- --mode score --cassette <report.json>
  dotnet run --project Tools/Lanverel.AssistantHarness -- --profile <dir> --mode history --query "Help me itemize my expenses from my trip last week"
  dotnet run --project Tools/Lanverel.AssistantHarness -- --profile <dir> --mode replay --cassette <report.json> --models Ollama/qwen3.5:35b-a3b

Options:
  --mode live|replay|score|history  live runs real tools; replay returns recorded tool outputs; score rescoring; history scores saved UI turns
  --profile <dir>                   profile directory containing Lanverel.db
  --scenario <id>                   default: trip-expenses
  --query <text>                    override the scenario query
  --models <list>                   comma/semicolon list: profile, ClaudeCode/claude-code:opus, Ollama/qwen3.5:35b-a3b
  --cassette <report.json>          input report for replay/score modes
  --replay-tools-from <model>       source model label inside cassette; defaults to first passing result with tool output
  --conversation-id <id>            history mode: score one saved UI conversation id
  --history-limit <n>               history mode: max saved UI turns to score
  --output <path>                   write report to this path
  --output-dir <dir>                default: TestResults/AssistantHarness
  --timeout-seconds <n>             per-model turn timeout
  --in-place                        use the profile directly instead of a temp copy
  --enable-local-ollama             enable the credential-free local Ollama provider in the working profile
  --require-pass                    return exit code 1 for scored failures
  --omit-tool-results               write compact reports that cannot drive replay mode
  --json                            print report JSON to stdout
  --list-scenarios                  list known scenarios
""");
    }
}

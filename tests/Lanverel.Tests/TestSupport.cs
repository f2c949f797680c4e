using System.Text;
using Lanverel.AssistantHarness;

// Program.Main writes to the process's console, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lanverel.Tests;

/// <summary>Runs the harness as its command line does, capturing what it prints.</summary>
internal static class Harness
{
    public static async Task<(int ExitCode, string Out, string Error)> RunAsync(params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = await Program.Main(args);
            return (code, output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldError);
        }
    }

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "lanverel-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}

using System.Text.Json;

namespace SydeTor.Agent.Catalog;

/// <summary>How much a call to a tool costs to run.</summary>
public enum ToolCostClass
{
    Local,
    Network,
    Model,
}

/// <summary>What a tool changes outside the conversation; anything but None asks permission first.</summary>
public enum ToolSideEffect
{
    None,
    FileSystem,
    Network,
    External,
}

/// <summary>
/// One tool in the agent's catalog. Invoke takes the input as the model sent it (a JSON element,
/// a JSON string, or an already typed object) and returns the tool's output object.
/// </summary>
public sealed record ToolDescriptor(
    string ToolId,
    string Category,
    string Description,
    ToolCostClass CostClass,
    ToolSideEffect SideEffect,
    Type InputType,
    IReadOnlyList<string> Keywords)
{
    public required Func<object?, CancellationToken, Task<object?>> Invoke { get; init; }

    private static readonly JsonSerializerOptions InputJson = new(JsonSerializerDefaults.Web);

    public static ToolDescriptor Create<TInput, TOutput>(
        string toolId,
        string category,
        string description,
        ToolCostClass costClass,
        ToolSideEffect sideEffect,
        Func<TInput, CancellationToken, Task<TOutput>> executeAsync,
        IReadOnlyList<string>? toolKeywords = null)
        => new(toolId, category, description, costClass, sideEffect, typeof(TInput), toolKeywords ?? [])
        {
            Invoke = async (input, ct) => await executeAsync(ReadInput<TInput>(input), ct).ConfigureAwait(false)
        };

    private static TInput ReadInput<TInput>(object? input) => input switch
    {
        TInput typed => typed,
        JsonElement element => element.Deserialize<TInput>(InputJson)!,
        string json => JsonSerializer.Deserialize<TInput>(json, InputJson)!,
        null => throw new ArgumentNullException(nameof(input)),
        _ => JsonSerializer.SerializeToElement(input, InputJson).Deserialize<TInput>(InputJson)!,
    };
}

/// <summary>The tools the agent may call, by ToolId; registering an id again replaces it.</summary>
public interface ICapabilityCatalog
{
    IReadOnlyCollection<ToolDescriptor> All();
    void Register(ToolDescriptor descriptor);
    ToolDescriptor? Find(string toolId);
}

/// <summary>Turns a tool's path argument into an absolute path.</summary>
public interface ISandboxPathResolver
{
    string Resolve(string path);
}

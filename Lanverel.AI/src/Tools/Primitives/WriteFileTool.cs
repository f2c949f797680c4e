using System.ComponentModel;
using SydeTor.Agent.Catalog;

namespace Lanverel.AI.Tools.Primitives;

/// <summary>
/// Primitive: create or overwrite a text file. Writes are tagged as
/// <see cref="ToolSideEffect.FileSystem"/> side effects.
/// </summary>
public sealed class WriteFileTool
{
    public const string ToolId = "fs.write_file";

    private readonly ISandboxPathResolver _sandbox;

    public WriteFileTool(ISandboxPathResolver sandbox)
    {
        _sandbox = sandbox;
    }

    public ToolDescriptor Descriptor => ToolDescriptor.Create<Input, Output>(
        toolId: ToolId,
        category: "primitive",
        description:
            "Write text content to a file. Relative paths use the worker workspace; direct or durable " +
            "boss-authorized work may use explicit absolute paths. Creates parent directories and overwrites an existing file.",
        costClass: ToolCostClass.Local,
        sideEffect: ToolSideEffect.FileSystem,
        executeAsync: async (input, ct) =>
        {
            var abs = _sandbox.Resolve(input.Path);
            var dir = Path.GetDirectoryName(abs);
            // A bare file name or root has no directory part, so creation is skipped; otherwise
            // missing parent folders are created first, since the write fails without them.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Replaces any existing file wholesale; there is no append or no-overwrite mode.
            await File.WriteAllTextAsync(abs, input.Content, ct);
            // Length is read back from disk, so it counts encoded bytes rather than characters,
            // and Path echoes the caller's input, not the resolved absolute path.
            return new Output { Path = input.Path, BytesWritten = new FileInfo(abs).Length };
        },
        toolKeywords: ["file", "write", "save", "create"]);

    public sealed class Input
    {
        [Description("File path. Relative paths use the worker workspace; a user-authorized objective may name an absolute path.")]
        public required string Path { get; set; }

        [Description("UTF-8 text content to write. Overwrites any existing file at the path.")]
        public required string Content { get; set; }
    }

    public sealed class Output
    {
        public required string Path { get; init; }
        public required long BytesWritten { get; init; }
    }
}

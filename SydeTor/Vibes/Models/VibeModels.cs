namespace SydeTor.Vibes.Models;

public sealed record VibeWebResponse(int StatusCode, string Body, bool IsSuccess);

/// <summary>A stored attachment: the reference to keep, and the name to show.</summary>
public sealed record VibeFileRef(string FileRef, string DisplayName);

public sealed record VibeFileContent(string DisplayName, byte[] Bytes, string? ContentType);

using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace SydeTor.Coding.Computer;

/// <summary>
/// Makes and checks endpoints: a bare pipe name, or on Unix, when that path is too long, a socket
/// file "c" in a private "swc-" directory that only the owner can access.
/// </summary>
internal static class ComputerEndpoint
{
    internal const string NamePrefix = "swarmcode-computer-";
    internal const string DirectoryPrefix = "swc-";
    internal const string SocketFileName = "c";
    private const string RuntimePipePrefix = "CoreFxPipe_";
    private const int MaxEndpointLength = 4096;

    public static (string PipeName, string? PrivateDirectory) Create()
    {
        // .NET Unix named pipes use TMPDIR/CoreFxPipe_<name>. When that path is too long for a
        // Unix socket, fall back to a short private directory holding the socket.
        var token = Guid.NewGuid().ToString("N");
        var name = NamePrefix + token;
        // Windows pipe names have no socket path limit, so the bare name is always used there.
        if (OperatingSystem.IsWindows() ||
            Fits(Path.Combine(Path.GetTempPath(), RuntimePipePrefix + name)))
            return (name, null);

        foreach (var root in CandidateRoots())
        {
            var directory = Path.Combine(
                root,
                DirectoryPrefix + Convert.ToHexString(RandomNumberGenerator.GetBytes(6))
                    .ToLowerInvariant());
            var socket = Path.Combine(directory, SocketFileName);
            if (Fits(socket))
            {
                try
                {
                    Directory.CreateDirectory(
                        directory,
                        UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
                }
                catch (Exception exception) when (
                    exception is IOException or UnauthorizedAccessException)
                {
                    // An unusable root falls through to the next candidate; if none works, the
                    // throw below is reached.
                    continue;
                }
                return (socket, directory);
            }
        }
        throw new IOException("No local directory is short enough for a private host computer socket.");
    }

    public static bool IsValid(string endpoint)
    {
        if (string.IsNullOrEmpty(endpoint) || endpoint.Length > MaxEndpointLength)
            return false;
        if (!Path.IsPathRooted(endpoint))
        {
            return endpoint.StartsWith(NamePrefix, StringComparison.Ordinal) &&
                endpoint.Length <= 128 &&
                !endpoint.Contains('/') &&
                !endpoint.Contains('\\');
        }
        // Parent segments are rejected so a valid-looking path cannot resolve outside its "swc-"
        // directory.
        if (OperatingSystem.IsWindows() || endpoint.Contains("..", StringComparison.Ordinal))
            return false;
        if (!string.Equals(Path.GetFileName(endpoint), SocketFileName, StringComparison.Ordinal))
            return false;
        var directory = Path.GetDirectoryName(endpoint);
        if (directory is null ||
            !Path.GetFileName(directory).StartsWith(DirectoryPrefix, StringComparison.Ordinal))
            return false;
        try
        {
            var directoryInfo = new DirectoryInfo(directory);
            // The directory must be real, not a symlink, and have exactly owner rwx (0700), the
            // mode Create gives it.
            return directoryInfo.Exists &&
                directoryInfo.LinkTarget is null &&
                File.GetUnixFileMode(directory) ==
                    (UnixFileMode.UserExecute | UnixFileMode.UserWrite | UnixFileMode.UserRead);
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static IEnumerable<string> CandidateRoots()
    {
        yield return Path.GetTempPath();
        yield return "/tmp";
    }

    /// <summary>
    /// Uses the platform's socket address length check to decide whether a path fits in a Unix
    /// socket address.
    /// </summary>
    private static bool Fits(string path)
    {
        try
        {
            _ = new UnixDomainSocketEndPoint(path);
            return true;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }
}

namespace Lanverel.App.Platforms.MacCatalyst.Services;

using Foundation;
using Lanverel.App.Services;
using Lanverel.App.Services.Profiles;
using SydeTor.Abstractions.Storage;
using UIKit;
using UniformTypeIdentifiers;

/// <summary>
/// Keeps a read-only, security-scoped bookmark to the Messages folder in the active
/// profile and reopens access to its chat database on request.
/// </summary>
public sealed class MacCatalystAppleMessagesFolderAccess : IAppleMessagesFolderAccess
{
    private readonly object _gate = new();
    private readonly Dictionary<string, NSUrl> _scopes = new(StringComparer.Ordinal);
    private readonly List<NSUrl> _retiredScopes = [];
    private static string BookmarkPath => Path.Combine(ProfileBootstrap.ActiveProfilePath, ".apple-messages-folder.bookmark");

    /// <summary>
    /// Only the "apple-messages" source is served; any other id, or no saved bookmark, returns
    /// null.
    /// </summary>
    public ExternalFileLease? AcquireReadOnly(string sourceId)
    {
        if (sourceId != "apple-messages") return null;
        lock (_gate)
        {
            var bookmarkPath = BookmarkPath;
            // Each profile's bookmark path keys one open scope, so repeated calls reuse it instead
            // of starting access again.
            if (_scopes.TryGetValue(bookmarkPath, out var active))
                return new ExternalFileLease(Path.Combine(active.Path!, "chat.db"));
            if (!File.Exists(bookmarkPath)) return null;
            using var data = NSData.FromArray(File.ReadAllBytes(bookmarkPath));
            var url = NSUrl.FromBookmarkData(data,
                NSUrlBookmarkResolutionOptions.WithoutUI | NSUrlBookmarkResolutionOptions.WithSecurityScope, null,
                out var stale, out var error);
            // Any resolution error or refused access yields null, so the caller treats the folder
            // as not yet chosen.
            using (error)
            {
                if (url is null || error is not null || !url.StartAccessingSecurityScopedResource())
                {
                    url?.Dispose();
                    return null;
                }
            }
            // A stale bookmark still resolves but must be rewritten; if saving fails, access is
            // released here because the URL never reaches _scopes.
            if (stale)
            {
                try { SaveBookmark(url, bookmarkPath); }
                catch { url.StopAccessingSecurityScopedResource(); url.Dispose(); throw; }
            }
            _scopes.Add(bookmarkPath, url);
            return new ExternalFileLease(Path.Combine(url.Path!, "chat.db"));
        }
    }

    public async Task<bool> SelectFolderAsync(CancellationToken ct = default)
    {
        // Capture the profile path once before the picker so another profile can't bind this closure.
        var bookmarkPath = BookmarkPath;
        return await MainThread.InvokeOnMainThreadAsync(async () =>
        {
            ct.ThrowIfCancellationRequested();
            var presenter = Platform.GetCurrentUIViewController()
                ?? throw new InvalidOperationException("The folder picker needs an open Lanverel window.");
            using var picker = new UIDocumentPickerViewController([UTTypes.Folder], false) { AllowsMultipleSelection = false };
            // Continuations run asynchronously so the picker callback does not resume the awaiting
            // code inline.
            var completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            EventHandler cancelled = (_, _) => completion.TrySetResult(false);
            EventHandler<UIDocumentPickedAtUrlsEventArgs> picked = (_, args) =>
            {
                try
                {
                    // Multiple selection is off, so exactly one URL is expected here.
                    var url = args.Urls.Single();
                    var scoped = url.StartAccessingSecurityScopedResource();
                    try
                    {
                        if (!File.Exists(Path.Combine(url.Path!, "chat.db")))
                            throw new InvalidOperationException("Choose the Library/Messages folder containing chat.db. If it is inaccessible, enable Full Disk Access for this Lanverel app and try again.");
                        SaveBookmark(url, bookmarkPath);
                    }
                    finally
                    {
                        // Access is only needed while checking for chat.db and creating the
                        // bookmark; later reads reopen it from the bookmark.
                        if (scoped) url.StopAccessingSecurityScopedResource();
                    }
                    lock (_gate)
                    {
                        // The replaced scope is retired rather than stopped, since leases already
                        // handed out may still be reading through it; Dispose releases it.
                        if (_scopes.Remove(bookmarkPath, out var old)) _retiredScopes.Add(old);
                    }
                    completion.TrySetResult(true);
                }
                catch (Exception ex) { completion.TrySetException(ex); }
            };
            picker.WasCancelled += cancelled;
            picker.DidPickDocumentAtUrls += picked;
            // Cancelling the token ends the wait; the picker is still dismissed in the finally
            // below.
            var registration = ct.Register(() => completion.TrySetCanceled(ct));
            try
            {
                presenter.PresentViewController(picker, true, null);
                try
                {
                    return await completion.Task;
                }
                finally
                {
                    picker.DismissViewController(true, null);
                }
            }
            finally
            {
                registration.Dispose();
            }
        });
    }

    private static void SaveBookmark(NSUrl url, string path)
    {
        using var data = url.CreateBookmarkData(
            NSUrlBookmarkCreationOptions.WithSecurityScope | NSUrlBookmarkCreationOptions.SecurityScopeAllowOnlyReadAccess,
            null, null, out var error);
        using (error)
        {
            if (data is null || error is not null) throw new IOException("macOS could not retain access to this folder. Select it again.");
        }
        // Writing to a unique temporary file and moving it over the target means a reader never
        // sees a half-written bookmark.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllBytes(temp, data.ToArray()); File.Move(temp, path, overwrite: true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    /// <summary>
    /// Releases both active and retired scopes; leases must not be used after this.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            foreach (var scope in _scopes.Values) { scope.StopAccessingSecurityScopedResource(); scope.Dispose(); }
            foreach (var retired in _retiredScopes) { retired.StopAccessingSecurityScopedResource(); retired.Dispose(); }
            _scopes.Clear();
            _retiredScopes.Clear();
        }
    }
}

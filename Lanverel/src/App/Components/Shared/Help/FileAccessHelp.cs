using System.Linq;
using SydeTor.Agent.Runtime;

namespace Lanverel.App.Components.Shared.Help;

public static class FileAccessHelp
{
    /// <summary>
    /// Single sentence shown as the topic summary; keep it short.
    /// </summary>
    public const string Summary =
        "Give Lanverel read access to selected files, folders, and cloud folders synced to this computer.";

    /// <summary>
    /// Steps come first, then Limits, one entry per line; the property rebuilds the string on each
    /// read, so edits to either array show up here.
    /// </summary>
    public static string Instructions =>
        string.Join("\n", Steps.Concat(Limits));

    /// <summary>
    /// Each entry is one user-facing step, in the order the user performs them; reordering changes
    /// the instructions shown.
    /// </summary>
    public static readonly string[] Steps =
    {
        "Open Data Hub → Files & folders (/file-access), then choose Add access. Documents' plus button opens the same dialog.",
        "Choose From → This computer, then Access to → A folder or One file. Browse to it or paste its absolute path. For a folder, choose whether to include subfolders.",
        "Choose Personal or Work scope, review the AI-excerpt disclosure and indexing options, then click Add read access.",
        "Wait for indexing to finish. Browse the files in Documents (/documents), then ask the Assistant about the file names or folder. It can find documents and read or search their extracted text.",
        "Use Refresh now on Files & folders for a rescan; Lanverel also checks registered sources for changes. Remove access stops retrieval and removes the indexed copies, while leaving the originals on disk.",
    };

    /// <summary>
    /// Limits follow the steps in Instructions; keep the 100 MB and read-only statements in line
    /// with what the app enforces.
    /// </summary>
    public static readonly string[] Limits =
    {
        "For Google Drive, OneDrive, iCloud, Dropbox, or another sync app, select its local synced folder or file and keep the files available on this computer. This workflow uses local files and does not sign into a cloud account.",
        "Google Docs, Sheets, and Slides shortcuts (.gdoc/.gsheet/.gslides) contain links rather than document text. Export to Word, Excel, PowerPoint, or PDF first; export again when you want to refresh a native Google document.",
        "Access is read-only. It does not let the Assistant modify originals or read sibling files outside a selected file grant. Supported documents and images must be nonempty and no larger than 100 MB. The configured AI may receive excerpts during indexing and chat.",
    };
}

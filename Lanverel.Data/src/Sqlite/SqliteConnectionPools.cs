using Microsoft.Data.Sqlite;

namespace Lanverel.Data.Sqlite;

public static class SqliteConnectionPools
{
    /// <summary>Closes the pooled connections that keep the databases of a folder open, so their files can be deleted or moved.</summary>
    public static void ClearPoolsForDatabasesIn(string directory)
    {
        // Microsoft.Data.Sqlite clears pools all together, not one folder's.
        SqliteConnection.ClearAllPools();
    }
}

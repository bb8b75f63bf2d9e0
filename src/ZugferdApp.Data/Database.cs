using Microsoft.Data.Sqlite;

namespace ZugferdApp.Data;

/// <summary>The app's one SQLite file and its schema.</summary>
public sealed class Database
{
    /// <param name="file">The database file; null for the app's own file in <see cref="AppPaths.DataFolder"/>.</param>
    public Database(string? file = null) => File = Path.GetFullPath(file ?? AppPaths.DatabaseFile);

    public string File { get; }

    /// <summary>An open connection with foreign keys enforced.</summary>
    public SqliteConnection Open()
    {
        // Creates the folder first so the file can be made on first run.
        Directory.CreateDirectory(Path.GetDirectoryName(File)!);
        // SQLite enforces foreign keys per connection only, so every connection must come from
        // here.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = File, ForeignKeys = true }.ToString());
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Applies the entries of <see cref="Migrations.All"/> the file has not had yet, each in one transaction;
    /// PRAGMA user_version counts those that have run.
    /// </summary>
    public void Migrate()
    {
        using var connection = Open();
        using var version = connection.CreateCommand();
        version.CommandText = "PRAGMA user_version;";
        // An entry's index is its version number, so entries may only be appended; reordering or
        // removing one breaks existing files.
        for (var applied = Convert.ToInt32(version.ExecuteScalar()); applied < Migrations.All.Count; applied++)
        {
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // The version bump runs in the script's transaction, so a failing script leaves
            // user_version unchanged and is retried next time.
            command.CommandText = Migrations.All[applied] + $"\nPRAGMA user_version = {applied + 1};";
            command.ExecuteNonQuery();
            transaction.Commit();
        }
    }
}

/*
 * Keeps the SQLite file apricot.db in ConfigService's per-user folder and creates its tables.
 * Every caller gets its own newly opened connection from OpenConnection and disposes it.
 * Initialize has to run before the repositories and LicenseService query, because their statements
 * expect these tables to exist.
 */
using Apricot.Core.Services;
using Microsoft.Data.Sqlite;

namespace Apricot.Data;

public static class DatabaseInitializer
{
    public static string DatabasePath => Path.Combine(ConfigService.AppDataFolder, "apricot.db");

    public static SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection($"Data Source={DatabasePath}");
        connection.Open();
        return connection;
    }

    /// <summary>
    /// Creates the file and its tables when missing; what is already stored is kept.
    /// </summary>
    public static void Initialize()
    {
        // SQLite cannot create a file inside a folder that does not exist, so the folder is made
        // first; CreateDirectory does nothing when the folder is already there.
        Directory.CreateDirectory(ConfigService.AppDataFolder);
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // CHECK (Id = 1) limits License to a single row, which StoreLicense replaces in place; the
        // index serves GetConversationHistory's filter on ConversationId.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS License (
                Id INTEGER PRIMARY KEY CHECK (Id = 1),
                LicenseKey TEXT,
                IsActive INTEGER NOT NULL,
                ExpirationDate TEXT,
                HardwareId TEXT,
                ActivatedDate TEXT NOT NULL,
                IsTrial INTEGER NOT NULL,
                TrialEmail TEXT,
                QuestionsRemaining INTEGER NOT NULL,
                QuestionsTotal INTEGER NOT NULL
            );
            CREATE TABLE IF NOT EXISTS Messages (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                ConversationId TEXT NOT NULL,
                Role TEXT NOT NULL,
                Content TEXT NOT NULL,
                Timestamp TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS IX_Messages_ConversationId ON Messages (ConversationId);
            """;
        command.ExecuteNonQuery();
    }
}

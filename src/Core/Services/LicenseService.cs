/*
 * Keeps the single licence row in apricot.db and posts to the licence server's validate,
 * trial-start and trial-use routes, with GetHardwareId's machine id in each body. Every HTTP call
 * goes through PostAsync, and none of these calls stores a licence; only StoreLicense writes the
 * row.
 */
using System.Globalization;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using Apricot.Core.Models;
using Apricot.Data;

namespace Apricot.Core.Services;

/// <summary>
/// The stored licence (one row in apricot.db) and the licence server's routes at ServerUrl.
/// </summary>
public static class LicenseService
{
    /// <summary>
    /// Shared client; a request that takes longer than thirty seconds fails with a
    /// TaskCanceledException instead of waiting without end.
    /// </summary>
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static License? GetStoredLicense()
    {
        using var connection = DatabaseInitializer.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT LicenseKey, IsActive, ExpirationDate, HardwareId, ActivatedDate, IsTrial,
                   TrialEmail, QuestionsRemaining, QuestionsTotal
            FROM License WHERE Id = 1
            """;
        using var reader = command.ExecuteReader();
        // No row means no licence has been stored yet; this is not treated as an error.
        if (!reader.Read())
            return null;

        // Column indexes follow the SELECT order. Nullable columns are checked with IsDBNull,
        // while ActivatedDate and the counters are NOT NULL in the table.
        return new License
        {
            LicenseKey = reader.IsDBNull(0) ? null : reader.GetString(0),
            IsActive = reader.GetBoolean(1),
            ExpirationDate = reader.IsDBNull(2) ? null : ParseDate(reader.GetString(2)),
            HardwareId = reader.IsDBNull(3) ? null : reader.GetString(3),
            ActivatedDate = ParseDate(reader.GetString(4)),
            IsTrial = reader.GetBoolean(5),
            TrialEmail = reader.IsDBNull(6) ? null : reader.GetString(6),
            QuestionsRemaining = reader.GetInt32(7),
            QuestionsTotal = reader.GetInt32(8)
        };
    }

    /// <summary>
    /// Stores the licence as the one licence, replacing any earlier one.
    /// </summary>
    public static void StoreLicense(License license)
    {
        using var connection = DatabaseInitializer.OpenConnection();
        using var command = connection.CreateCommand();
        // INSERT OR REPLACE on the fixed Id 1 overwrites every column, so members left unset on
        // the new licence take their defaults instead of keeping the old values.
        command.CommandText = """
            INSERT OR REPLACE INTO License (Id, LicenseKey, IsActive, ExpirationDate, HardwareId,
                ActivatedDate, IsTrial, TrialEmail, QuestionsRemaining, QuestionsTotal)
            VALUES (1, $licenseKey, $isActive, $expirationDate, $hardwareId,
                $activatedDate, $isTrial, $trialEmail, $questionsRemaining, $questionsTotal)
            """;
        // A null member goes in as DBNull.Value so the column gets SQL NULL; the cast to object?
        // lets ?? combine a string with DBNull.
        command.Parameters.AddWithValue("$licenseKey", (object?)license.LicenseKey ?? DBNull.Value);
        command.Parameters.AddWithValue("$isActive", license.IsActive);
        command.Parameters.AddWithValue("$expirationDate",
            (object?)license.ExpirationDate?.ToString("O", CultureInfo.InvariantCulture) ?? DBNull.Value);
        command.Parameters.AddWithValue("$hardwareId", (object?)license.HardwareId ?? DBNull.Value);
        command.Parameters.AddWithValue("$activatedDate", license.ActivatedDate.ToString("O", CultureInfo.InvariantCulture));
        command.Parameters.AddWithValue("$isTrial", license.IsTrial);
        command.Parameters.AddWithValue("$trialEmail", (object?)license.TrialEmail ?? DBNull.Value);
        command.Parameters.AddWithValue("$questionsRemaining", license.QuestionsRemaining);
        command.Parameters.AddWithValue("$questionsTotal", license.QuestionsTotal);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// An id of this machine, built from values that stay the same between calls and starts.
    /// </summary>
    public static string GetHardwareId()
    {
        // Joins machine name, processor count and OS platform, for example "PC|8|Win32NT";
        // renaming the machine or changing its core count gives a different id.
        var source = $"{Environment.MachineName}|{Environment.ProcessorCount}|{Environment.OSVersion.Platform}";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(source));
        // Keeps the first 8 bytes of the SHA-256 digest, which become 16 uppercase hex characters.
        return Convert.ToHexString(hash, 0, 8);
    }

    public static Task<LicenseValidationResult> ValidateLicenseAsync(string licenseKey) =>
        PostAsync<LicenseValidationResult>("/license/validate", new { licenseKey, hardwareId = GetHardwareId() });

    public static Task<TrialStartResult> StartTrialAsync(string email) =>
        PostAsync<TrialStartResult>("/trial/start", new { email, hardwareId = GetHardwareId() });

    public static Task<TrialUseResult> UseTrialQuestionAsync(string licenseKey) =>
        PostAsync<TrialUseResult>("/trial/use", new { licenseKey, hardwareId = GetHardwareId() });

    /// <summary>
    /// An unreachable server or an error status throws, so the caller shows its error line.
    /// </summary>
    private static async Task<T> PostAsync<T>(string route, object body)
    {
        // System.Net.Http.Json already reads and writes the server's camelCase JSON.
        using var response = await _httpClient.PostAsJsonAsync(ConfigService.GetServerUrl() + route, body);
        // Throws HttpRequestException on a non-success status before the body is read.
        response.EnsureSuccessStatusCode();
        // A body holding the JSON literal null deserializes to null and becomes this exception.
        return await response.Content.ReadFromJsonAsync<T>()
            ?? throw new InvalidOperationException($"The licence server sent an empty answer to {route}.");
    }

    /// <summary>
    /// RoundtripKind restores the Kind that the "O" format wrote, so a UTC value comes back as UTC
    /// and stored dates compare equal.
    /// </summary>
    private static DateTime ParseDate(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
}

/*
 * Checks that LicenseService's single stored row reads back whole and is replaced, and tests its
 * HTTP calls against the refusing local server and against a port with nothing listening. The
 * constructor gives each test a fresh database.
 */
using System.Net.Http;
using Apricot.Core.Models;
using Apricot.Core.Services;
using Apricot.Data;

namespace Apricot.Tests;

public class LicenseTests : TempAppData
{
    public LicenseTests() => DatabaseInitializer.Initialize();

    [Fact]
    public void StoredLicense_NullUntilStored_ComesBackWhole_AndIsReplaced()
    {
        Assert.Null(LicenseService.GetStoredLicense());

        // Both dates are UTC, so writing them as round-trip text and parsing with RoundtripKind
        // gives back equal DateTime values.
        var activated = new DateTime(2026, 12, 1, 10, 30, 0, DateTimeKind.Utc);
        var expires = new DateTime(2027, 12, 1, 0, 0, 0, DateTimeKind.Utc);
        LicenseService.StoreLicense(new License
        {
            LicenseKey = "KEY-1", IsActive = true, ExpirationDate = expires, HardwareId = "HW",
            ActivatedDate = activated, IsTrial = true, TrialEmail = "a@b.example",
            QuestionsRemaining = 3, QuestionsTotal = 10
        });

        var stored = LicenseService.GetStoredLicense()!;
        Assert.Equal(("KEY-1", true, expires, "HW", activated, true, "a@b.example", 3, 10),
            (stored.LicenseKey, stored.IsActive, stored.ExpirationDate, stored.HardwareId, stored.ActivatedDate,
             stored.IsTrial, stored.TrialEmail, stored.QuestionsRemaining, stored.QuestionsTotal));

        // Only the key and the activation date are set, so the replacement reads back as inactive
        // and not a trial, with null expiry and email.
        LicenseService.StoreLicense(new License { LicenseKey = "KEY-2", ActivatedDate = activated });

        var replaced = LicenseService.GetStoredLicense()!;
        Assert.Equal(("KEY-2", false, null, false, null), (replaced.LicenseKey, replaced.IsActive,
            replaced.ExpirationDate, replaced.IsTrial, replaced.TrialEmail));
    }

    [Fact]
    public async Task StandIn_RefusesActivationTrialAndQuestion_WithItsMessage()
    {
        await StartStandInAsync();

        var validation = await LicenseService.ValidateLicenseAsync("ANY-KEY");
        var trial = await LicenseService.StartTrialAsync("someone@example.com");
        var question = await LicenseService.UseTrialQuestionAsync("ANY-KEY");

        Assert.False(validation.IsValid);
        Assert.Contains("stand-in", validation.Message);
        Assert.False(trial.Success);
        Assert.Null(trial.TrialKey);
        Assert.Contains("stand-in", trial.Message);
        Assert.False(question.Allowed);
        // The refusals are only returned, and none of these calls writes a licence row.
        Assert.Null(LicenseService.GetStoredLicense());
    }

    [Fact]
    public async Task NothingListening_Throws()
    {
        // The test expects nothing to accept connections on port 1, so PostAsync's send fails with
        // HttpRequestException.
        PointServerUrlAt("http://127.0.0.1:1");

        await Assert.ThrowsAsync<HttpRequestException>(() => LicenseService.ValidateLicenseAsync("ANY-KEY"));
    }
}

/*
 * Shapes that LicenseService.PostAsync reads the licence server's JSON into. ReadFromJsonAsync
 * matches names case-insensitively, and any member missing from the answer keeps its default of
 * false, zero or null.
 */
namespace Apricot.Core.Models;

/// <summary>The answer of POST /license/validate.</summary>
public class LicenseValidationResult
{
    public bool IsValid { get; set; }
    public string? Message { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public bool IsTrial { get; set; }
    public int QuestionsRemaining { get; set; }
    public int QuestionsTotal { get; set; }
}

/// <summary>The answer of POST /trial/start.</summary>
public class TrialStartResult
{
    public bool Success { get; set; }
    public string? TrialKey { get; set; }
    public int QuestionsRemaining { get; set; }
    public int QuestionsTotal { get; set; }
    public string? Message { get; set; }
}

/// <summary>The answer of POST /trial/use.</summary>
public class TrialUseResult
{
    public bool Allowed { get; set; }
    public int QuestionsRemaining { get; set; }
}

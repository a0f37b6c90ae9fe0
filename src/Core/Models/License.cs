/*
 * Mirrors the single License table row that LicenseService reads and writes; nullable members map
 * to columns that may hold NULL.
 */
namespace Apricot.Core.Models;

public class License
{
    public string? LicenseKey { get; set; }
    public bool IsActive { get; set; }
    public DateTime? ExpirationDate { get; set; }
    public string? HardwareId { get; set; }
    public DateTime ActivatedDate { get; set; }
    public bool IsTrial { get; set; }
    public string? TrialEmail { get; set; }
    public int QuestionsRemaining { get; set; }
    public int QuestionsTotal { get; set; }
}

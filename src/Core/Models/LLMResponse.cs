namespace Apricot.Core.Models;

public class LLMResponse
{
    /// <summary>The whole answer text.</summary>
    public string Message { get; set; } = "";

    /// <summary>The numbered lines of the answer's STEPS section, without their numbers.</summary>
    public List<string> Steps { get; set; } = new();
}

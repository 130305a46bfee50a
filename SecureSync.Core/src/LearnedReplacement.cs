/*
 * Holds a learned replacement rule plus its sources, active and stopped flags, and how it was
 * learned.
 */
namespace SecureSync.Core;

/// <summary>A replacement rule learned from repeated corrections.</summary>
public sealed record LearnedReplacement
{
    public ReplacementRule Rule { get; init; } = new("", "");
    public List<string> Sources { get; set; } = new();
    public bool Active { get; set; }
    public bool Stopped { get; set; }
    public string Method { get; init; } = "repeated-correction";
    public string? Model { get; init; }
    public double? Probability { get; init; }

    /// <summary>
    /// Joined with a NUL, so equal rule pairs get one Id.
    /// </summary>
    public string Id => Wire.Hash(Rule.Original + "\0" + Rule.Replacement);
}

using System.Text.Json;

namespace SecureSync.Core;

/// <summary>A family of forms that all mean one private name.</summary>
public sealed record NameEntry
{
    /// <summary>Stable identity of the entry.</summary>
    public string Id { get; init; } = Guid.NewGuid().ToString();

    /// <summary>The name used in place of every alias.</summary>
    public string Canonical { get; set; } = "";

    /// <summary>The sensitive forms this entry covers.</summary>
    public List<string> Aliases { get; set; } = new();

    /// <summary>Whether a user has confirmed the entry.</summary>
    public bool Confirmed { get; set; }

    /// <summary>Publicly known, as opposed to invented.</summary>
    public bool PublicTerm { get; set; }

    /// <summary>Why the entry exists.</summary>
    public List<string> Observations { get; set; } = new();

    /// <summary>Names that must not share this identity.</summary>
    public List<string> RejectedAliases { get; set; } = new();
}

/// <summary>A verbatim substitution of one string for another.</summary>
public sealed record ReplacementRule(string Original, string Replacement)
{
    /// <summary>Identifies this rule by its pair; not serialized.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Id => Wire.Hash(Original + "\0" + Replacement);
}

/// <summary>One concrete substitution shown by a preview.</summary>
public sealed record NameReplacement(string Original, string Canonical, string EntryID);

/// <summary>
/// A text before and after conversion, with the substitutions that were made.
/// </summary>
public sealed record NamePreview(string Original, string Converted, NameReplacement[] Replacements);

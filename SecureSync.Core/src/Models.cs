/*
 * Immutable records for clips, pinboards, pairing tickets and pages of sync changes. A SyncRecord
 * wraps clip metadata with a version, a deletion flag, a sequence and an optional payload. A
 * SyncPage batches records and boards with a cursor and a flag for further pages. Pinboard keeps
 * its version as three flat fields and rebuilds it on demand. PairingTicket checks its own fields
 * and, when certificate bytes are present, their hash.
 */
namespace SecureSync.Core;

public sealed record ClipMetadata
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Title { get; init; } = "";
    public string Text { get; init; } = "";
    public string Kind { get; init; } = "text";
    public string Source { get; init; } = "";
    public string SourceBundle { get; init; } = "";
    /// <summary>
    /// The initializer runs on each construction, so every new instance reads Wire.Seconds afresh
    /// unless a timestamp is given.
    /// </summary>
    public double Timestamp { get; init; } = Wire.Seconds;
    public string BoardID { get; init; } = "";
    public long BoardOrder { get; init; } = 0;
    public bool IsSecret { get; init; } = false;
    public bool MissingPayload { get; init; } = false;
    public string[] CredentialFields { get; init; } = Array.Empty<string>();
}

public sealed record SyncRecord
{
    public ClipMetadata Metadata { get; init; } = new();
    public SyncVersion Version { get; init; } = new(0, 0, "");
    public bool Deleted { get; init; } = false;
    public long Sequence { get; init; } = 0;
    public ClipPayload? Payload { get; init; } = null;
}

public sealed record Pinboard
{
    public string Id { get; init; } = Guid.NewGuid().ToString();
    public string Name { get; init; } = "";
    public int Order { get; init; } = 0;
    public int Color { get; init; } = 0;
    public long Wall { get; init; } = 0;
    public long Counter { get; init; } = 0;
    public string Node { get; init; } = "";

    /// <summary>
    /// Rebuilt on each read and left out of JSON; an empty Node reads as "legacy", so Wall 0,
    /// Counter 0, Node "" gives (0, 0, "legacy").
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public SyncVersion Version => new(Wall, Counter, string.IsNullOrEmpty(Node) ? "legacy" : Node);

    /// <summary>
    /// Trimmed and case-insensitive, so " api " and "Api" both count as protected.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Protected => Name.Trim().Equals("API", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Flattens a version back into the stored fields; passing a "legacy" version stores Node as
    /// the literal "legacy".
    /// </summary>
    public Pinboard WithVersion(SyncVersion v) => this with { Wall = v.Wall, Counter = v.Counter, Node = v.Node };
}

public sealed record PairingTicket
{
    public int Version { get; init; } = 1;
    public string Host { get; init; } = "";
    public int Port { get; init; } = 43219;
    public string CertificateSHA256 { get; init; } = "";
    public string PeerID { get; init; } = "";
    public string Token { get; init; } = "";
    public string Name { get; init; } = "";
    public byte[]? CertificateDER { get; init; } = null;

    /// <summary>
    /// Every range check must pass or "invalid_pairing" is thrown; for example a 31-character token
    /// or port 0 fails.
    /// </summary>
    public void Validate()
    {
        bool valid = Version == 1
            && Port >= 1 && Port <= 65_535
            && Host.Length is >= 1 and <= 253
            && Uri.CheckHostName(Host) != UriHostNameType.Unknown
            && System.Text.RegularExpressions.Regex.IsMatch(CertificateSHA256, "^[a-fA-F0-9]{64}$")
            && PeerID.Length is >= 1 and <= 160
            && Token.Length is >= 32 and <= 1_024
            && Name.Length <= 200;
        if (!valid)
            throw new SyncException("invalid_pairing");

        if (CertificateDER != null)
        {
            string actual = Wire.Hash(CertificateDER);
            // The expected fingerprint is lowercased before an ordinal compare, so uppercase hex
            // in CertificateSHA256 is accepted.
            if (!string.Equals(actual, CertificateSHA256.ToLowerInvariant(), StringComparison.Ordinal))
                throw new SyncException("certificate_mismatch");
        }
    }
}

public sealed record SyncPage(SyncRecord[] Records, Pinboard[] Boards, long Cursor, bool HasMore);

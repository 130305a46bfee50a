/*
 * Defines the request and response records exchanged during sync, plus a pattern check that flags
 * clipboard content as secret. A request names one Method and carries optional arguments such as a
 * cursor, query, item IDs, record or board. A response reports success through Ok and Error and
 * fills whichever result fields apply.
 */
namespace SecureSync.Core;

using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

public sealed record SyncRequest 
{
    public int Version { get; init; } = 1;
    /// <summary>
    /// Each new request gets its own GUID string unless one is set at creation; a with-expression
    /// copies the existing ID.
    /// </summary>
    public string RequestID { get; init; } = Guid.NewGuid().ToString();
    public string PeerID { get; init; } = "";
    public string Token { get; init; } = "";
    public string Method { get; init; } = "ping";
    public long? Cursor { get; init; }
    public string? Query { get; init; }
    public string? ItemID { get; init; }
    public string[]? ItemIDs { get; init; }
    public SyncRecord? Record { get; init; }
    public Pinboard? Board { get; init; }
    public bool? IncludeSecrets { get; init; }
    public SyncVersion? BaseVersion { get; init; }
    public string? MutationID { get; init; }
    public SharedDictionary? Dictionary { get; init; }
}

public sealed record SyncResponse 
{
    public int Version { get; init; } = 1;
    public string RequestID { get; init; } = "";
    public bool Ok { get; init; } = true;
    public string? Error { get; init; }
    public SyncPage? Page { get; init; }
    public SyncRecord[]? Records { get; init; }
    public ClipPayload? Payload { get; init; }
    public SyncRecord? Record { get; init; }
    public bool? Accepted { get; init; }
    public Pinboard? Board { get; init; }
    public LibrarySummary? Summary { get; init; }
    public byte[]? Preview { get; init; }
    public string? ConflictID { get; init; }
    public SharedDictionary? Dictionary { get; init; }
    public double ServerTime { get; init; } = Wire.Seconds;
    public Dictionary<string, string>? Fingerprints { get; init; }
}

public sealed record LibrarySummary(int Items, int Boards, int Secrets, string CatalogSHA256, string BoardIDsSHA256, int RecentOrdinaryBodies);

public static class SecretDetector {
    /// <summary>
    /// Matches case-insensitively anywhere in the text: prefixed token formats, private-key
    /// headers, and key, token or password assignments with values of 16 or more characters. A
    /// match exceeding 200 ms throws RegexMatchTimeoutException rather than returning false.
    /// </summary>
    static readonly Regex Pattern = new(@"sk-(?:ant-|proj-|svcacct-)?[A-Za-z0-9_-]{20,}|gh[pousr]_[A-Za-z0-9]{30,}|github_pat_[A-Za-z0-9_]{30,}|(?:AKIA|ASIA)[A-Z0-9]{16}|-----BEGIN [A-Z ]*PRIVATE KEY-----|AIza[0-9A-Za-z_-]{35}|xox[baprs]-[A-Za-z0-9-]{16,}|(?:api[_-]?key|access[_-]?token|secret[_-]?key|password)\s*[:=]\s*[""']?[A-Za-z0-9_/.+\-=]{16,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(200));
    public static bool Detect(string value) => Pattern.IsMatch(value);
    /// <summary>
    /// A payload is secret if any part carries the concealed type, or any entry that is not PNG,
    /// TIFF, JPEG or HEIC decodes as UTF-8 to matching text.
    /// </summary>
    public static bool Detect(ClipPayload p) => p.Parts.Any(part => part.Types.Contains("org.nspasteboard.ConcealedType") || part.DataByType.Any(x => x.Key is not ("public.png" or "public.tiff" or "public.jpeg" or "public.heic") && Detect(Encoding.UTF8.GetString(x.Value))));
}

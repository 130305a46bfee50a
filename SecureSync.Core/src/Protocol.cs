/*
 * Defines the shared wire format and data types for clipboard sync. Wire fixes the JSON settings,
 * hashing and time helpers, SyncVersion orders edits, and ClipPayload carries clipboard parts with
 * a validator and a content digest. Encoding, decoding and cloning all use the same camel-case
 * options.
 */
using System.Buffers;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace SecureSync.Core;

public static class Wire
{
    public const int MaxFrame = 67108864; // 64 MiB
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 32,
    };
    public static byte[] Encode<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Json);
    public static T Decode<T>(byte[] bytes)
    {
        var value = JsonSerializer.Deserialize<T>(bytes, Json);
        // A body of literal null deserializes without error, so it becomes an invalid_frame
        // failure here; malformed JSON still surfaces as JsonException.
        if (value is null) throw new SyncException("invalid_frame");
        return value;
    }
    public static string Hash(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));
    public static string Hash(string text) => Hash(Encoding.UTF8.GetBytes(text));
    public static long Milliseconds => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public static double Seconds => Milliseconds / 1000.0;
    /// <summary>
    /// Cloning is a full JSON round trip, so JsonIgnore members are not carried over; on
    /// ClipPayload these are all computed.
    /// </summary>
    public static T Clone<T>(T value) => Decode<T>(Encode(value));
    /// <summary>Unicodeのコード単位ではなく文字単位で先頭を取る。</summary>
    public static string Prefix(string text, int count) => string.Concat(text.EnumerateRunes().Take(count));
}

public sealed class SyncException(string code) : Exception(code);

public record SyncVersion(long Wall = 0, long Counter = 0, string Node = "")
    : IComparable<SyncVersion>
{
    /// <summary>
    /// Versions order by wall time, then counter, then node by ordinal comparison, so equal wall
    /// and counter values on two nodes still sort consistently.
    /// </summary>
    public int CompareTo(SyncVersion? other) =>
        other is null ? 1 :
        Wall != other.Wall ? Wall.CompareTo(other.Wall) :
        Counter != other.Counter ? Counter.CompareTo(other.Counter) :
        string.CompareOrdinal(Node, other.Node);
    public SyncVersion Next(string node)
    {
        var now = Wire.Milliseconds;
        // The wall value never moves backwards: with Wall 1000 and Counter 3, a current time of
        // 999 gives (1000, 4) and 1005 gives (1005, 0).
        return new(Math.Max(Wall, now), now > Wall ? 0 : Counter + 1, node);
    }
}

public sealed record ClipboardPart
{
    /// <summary>NSPasteboard.PasteboardType の文字列（"public.utf8-plain-text" 等）。JSON の types 配列と一致。</summary>
    public string[] Types { get; init; } = Array.Empty<string>();
    public Dictionary<string, byte[]> DataByType { get; init; } = new();
}

public sealed record ClipPayload
{
    public ClipboardPart[] Parts { get; init; } = Array.Empty<ClipboardPart>();
    public static ClipPayload TextPayload(string text) => new()
    {
        Parts = new[]
        {
            new ClipboardPart { Types = new[] { "public.utf8-plain-text" }, DataByType = new() { ["public.utf8-plain-text"] = Encoding.UTF8.GetBytes(text) } },
        },
    };
    /// <summary>
    /// Each part contributes its first present value among plain text, URL and file URL, decoded as
    /// UTF-8; parts with none are skipped, so the result is empty rather than null when nothing
    /// matches.
    /// </summary>
    [JsonIgnore]
    public string? Text => string.Join("\n",
        Parts.Select(p => new[] { "public.utf8-plain-text", "public.url", "public.file-url" }.Select(t => p.DataByType.TryGetValue(t, out var d) ? Encoding.UTF8.GetString(d) : null).FirstOrDefault(t => t is not null)).Where(t => t is not null));

    [JsonIgnore]
    public bool Image => Parts.Any(p => p.DataByType.Keys.Any(t => t is "public.png" or "public.jpeg" or "public.tiff" or "public.heic"));
    /// <summary>
    /// An image type wins; otherwise the payload is a link only when the whole joined text parses
    /// as an absolute http or https URI.
    /// </summary>
    [JsonIgnore]
    public string Kind => Image ? "image" : Uri.TryCreate(Text, UriKind.Absolute, out var uri) && uri.Scheme is "https" or "http" ? "link" : "text";
    public void Validate()
    {
        // Requires 1 to 64 parts, at most 32 types per part, data for every listed type, and a
        // JSON form, with bytes as Base64, of at most 32 MiB.
        if (Parts.Length is < 1 or > 64 || Parts.Any(p => p.Types.Length > 32 || p.Types.Any(t => !p.DataByType.ContainsKey(t))) || Wire.Encode(this).Length > 32 * 1024 * 1024)
            throw new SyncException("invalid_payload");
    }
    [JsonIgnore]
    public string SyncDigest
    {
        get
        {
            using var stream = new MemoryStream();
            void Number(int count)
            {
                Span<byte> bytes = stackalloc byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes, (ulong)count);
                stream.Write(bytes);
            }
            // The fixed label and the 8-byte big-endian length before each count, type and data
            // keep different payloads from producing the same byte stream.
            stream.Write(Encoding.UTF8.GetBytes("SecureSyncPayloadV1"));
            Number(Parts.Length);
            foreach (var part in Parts)
            {
                Number(part.DataByType.Count);
                // Ordinal sorting keeps dictionary order from changing the digest; the Types array
                // is not hashed.
                foreach (var (type, data) in part.DataByType.OrderBy(k => k.Key, StringComparer.Ordinal))
                {
                    var typeBytes = Encoding.UTF8.GetBytes(type);
                    Number(typeBytes.Length);
                    stream.Write(typeBytes);
                    Number(data.Length);
                    stream.Write(data);
                }
            }
            return Wire.Hash(stream.ToArray());
        }
    }
}

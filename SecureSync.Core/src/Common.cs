/*
 * Provides shared plumbing for a sync tool: parsing and writing a two-column replacement CSV,
 * validating a shared dictionary, wrapping the system SQLite library, sealing stored bytes with
 * AES-GCM, and exchanging length-prefixed frames over a certificate-pinned TLS connection.
 * ReplacementCSV.Decode and Encode are inverses only for words without commas, line breaks or
 * quotes, which Encode refuses. SyncClient.Request sends a request as one frame through Frames,
 * then reads exactly one frame back. Sqlite and Cipher each own native or secret state that
 * Dispose releases.
 */
using System.Buffers.Binary;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;

namespace SecureSync.Core;

public static class ReplacementCSV
{
    /// <summary>
    /// Parses the text with a small state machine that honours quoted cells and doubled quotes,
    /// then requires the exact header row. For example, a line `a,"b""c"` yields the cells a and
    /// b"c.
    /// </summary>
    public static ReplacementRule[] Decode(byte[] data)
    {
        // The limit is 16 MiB of raw bytes, checked before decoding.
        if (data.Length > 16777216) throw new SyncException("CSVが大きすぎます。");
        string text;
        // Strict UTF-8 throws on invalid bytes instead of substituting them. A leading BOM is
        // dropped, and every line break is turned into a single \n so the loop sees only one kind.
        try { text = new UTF8Encoding(false, true).GetString(data).TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n'); }
        catch (DecoderFallbackException) { throw new SyncException("UTF-8のCSVを指定してください。"); }
        var rows = new List<string[]>(); var row = new List<string>(); var cell = new StringBuilder();
        // afterField is set right after a closing quote, so only a comma or a line break may
        // follow; `"a"b` fails.
        var quoted = false; var afterField = false;
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            if (quoted)
                if (ch == '"' && i + 1 < text.Length && text[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') { quoted = false; afterField = true; }
                else cell.Append(ch);
            else if (ch == ',') { row.Add(cell.ToString()); cell.Clear(); afterField = false; }
            else if (ch == '\n') { row.Add(cell.ToString()); rows.Add(row.ToArray()); row.Clear(); cell.Clear(); afterField = false; }
            else if (ch == '"' && cell.Length == 0 && !afterField) quoted = true;
            else if (afterField || ch == '"') throw new SyncException("CSVの形式が不正です。");
            else cell.Append(ch);
        }
        if (quoted) throw new SyncException("CSVの引用符が閉じていません。");
        // Flushes a last line that has no trailing newline. Text ending in \n adds nothing here,
        // so no empty trailing row appears.
        if (cell.Length > 0 || row.Count > 0 || afterField) { row.Add(cell.ToString()); rows.Add(row.ToArray()); }
        if (rows.Count == 0 || !rows[0].SequenceEqual(["置換前", "置換後"])) throw new SyncException("列は置換前,置換後にしてください。");
        var values = new List<ReplacementRule>();
        foreach (var item in rows.Skip(1))
        {
            // A blank line parses as one empty cell and is skipped rather than rejected.
            if (item.Length == 1 && item[0] == "") continue;
            // Each data row needs exactly two cells, a non-empty original of at most 1000
            // characters and a replacement of at most 1000 characters, which may be empty.
            if (item.Length != 2
                || item[0].Length is < 1 or > 1000
                || item[1].Length > 1000) throw new SyncException("CSVの行が不正です。");
            values.Add(new ReplacementRule(item[0], item[1]));
        }
        return values.ToArray();
    }

    /// <summary>
    /// Writes the header and one comma-joined line per rule, with no quoting and no trailing
    /// newline. An empty input gives just the header followed by \n, which Decode reads back as
    /// zero rules.
    /// </summary>
    public static byte[] Encode(IEnumerable<ReplacementRule> values)
    {
        var rules = values.ToArray();
        // Since nothing is quoted on output, any comma, line break or quote would change how the
        // line splits, so such rules are refused outright.
        if (rules.Any(r => r.Original.Length == 0
                           || new[] { r.Original, r.Replacement }.Any(s => s.IndexOfAny([',', '\n', '\r', '"']) >= 0)))
            throw new SyncException("参照先と互換のCSVでは、カンマ・改行・引用符を含む語を書き出せません。");
        return Encoding.UTF8.GetBytes("置換前,置換後\n" + string.Join("\n",
            rules.Select(r => r.Original + "," + r.Replacement)));
    }

    /// <summary>
    /// Returns the grouping keys whose rules disagree. For example, rules A→x and A→y share the key
    /// of A and have two distinct replacements, so that key is returned, while A→x written twice is
    /// not.
    /// </summary>
    public static HashSet<string> AmbiguousSources(IEnumerable<ReplacementRule> rules) =>
        rules.GroupBy(r => NameDictionary.Key(r.Original))
            .Where(g => g.Select(r => r.Replacement).Distinct().Count() > 1)
            .Select(g => g.Key).ToHashSet();
}

public sealed record SharedReplacement(ReplacementRule Rule, bool Enabled, SyncVersion Revision, string? Reason = null);

public sealed record SharedDictionary(SharedReplacement[] Rules, LearnedReplacement[] Learned)
{
    /// <summary>
    /// Throws invalid_dictionary on the first rule that breaks a bound. No more than 20,000 entries
    /// are allowed in each list.
    /// </summary>
    public void Validate()
    {
        if (Rules == null || Learned == null || Rules.Length > 20_000 || Learned.Length > 20_000)
            throw new SyncException("invalid_dictionary");
        foreach (var item in Rules)
        {
            // The revision's Wall may be at most 300,000 above Wire.Milliseconds. Its Counter must
            // fit in 0 to 999,999, and Reason may only be null, manual or automatic.
            if (item.Rule == null || item.Rule.Original.Length is < 1 or > 1000
                || item.Rule.Replacement.Length > 1000
                || SecretDetector.Detect(item.Rule.Original + " " + item.Rule.Replacement)
                || item.Revision == null
                || item.Revision.Wall < 0 || item.Revision.Wall > Wire.Milliseconds + 300_000
                || item.Revision.Counter is < 0 or >= 1_000_000 || item.Revision.Node.Length > 160
                || item.Reason is not null and not ("manual" or "automatic"))
                throw new SyncException("invalid_dictionary");
        }
        foreach (var item in Learned)
            if (item.Rule.Original.Length is < 1 or > 1000
                || item.Rule.Replacement.Length > 1000
                || item.Sources.Count > 100_000
                || item.Sources.Any(s => !Regex.IsMatch(s, "^[a-f0-9]{64}$"))
                || SecretDetector.Detect(item.Rule.Original + " " + item.Rule.Replacement))
                throw new SyncException("invalid_dictionary");
    }
}

/// <summary>
/// A thin P/Invoke wrapper over one SQLite connection. A non-zero result code from open, exec,
/// prepare or bind becomes storage_unavailable.
/// </summary>
internal sealed class Sqlite : IDisposable
{
    /// <summary>
    /// This is a logical name only; the resolver in the static constructor maps it to the
    /// platform's SQLite library.
    /// </summary>
    private const string Library = "ss_sqlite";
    private nint handle;

    [DllImport(Library, EntryPoint = "sqlite3_open_v2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_open_v2([MarshalAs(UnmanagedType.LPUTF8Str)] string path, out nint db, int flags, nint vfs);
    [DllImport(Library, EntryPoint = "sqlite3_exec", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_exec(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, nint callback, nint arg, out nint error);
    [DllImport(Library, EntryPoint = "sqlite3_free", CallingConvention = CallingConvention.Cdecl)]
    private static extern void sqlite3_free(nint p);
    [DllImport(Library, EntryPoint = "sqlite3_busy_timeout", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_busy_timeout(nint db, int ms);
    [DllImport(Library, EntryPoint = "sqlite3_close", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_close(nint db);
    [DllImport(Library, EntryPoint = "sqlite3_prepare_v2", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_prepare_v2(nint db, [MarshalAs(UnmanagedType.LPUTF8Str)] string sql, int length, out nint s, nint tail);
    [DllImport(Library, EntryPoint = "sqlite3_finalize", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_finalize(nint s);
    [DllImport(Library, EntryPoint = "sqlite3_step", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_step(nint s);
    [DllImport(Library, EntryPoint = "sqlite3_bind_null", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_null(nint s, int i);
    [DllImport(Library, EntryPoint = "sqlite3_bind_int64", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_int64(nint s, int i, long v);
    [DllImport(Library, EntryPoint = "sqlite3_bind_text", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_text(nint s, int i, [MarshalAs(UnmanagedType.LPUTF8Str)] string v, int n, nint destructor);
    [DllImport(Library, EntryPoint = "sqlite3_bind_blob", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_bind_blob(nint s, int i, byte[] v, int n, nint destructor);
    [DllImport(Library, EntryPoint = "sqlite3_column_count", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_column_count(nint s);
    [DllImport(Library, EntryPoint = "sqlite3_column_type", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_column_type(nint s, int c);
    [DllImport(Library, EntryPoint = "sqlite3_column_int64", CallingConvention = CallingConvention.Cdecl)]
    private static extern long sqlite3_column_int64(nint s, int c);
    [DllImport(Library, EntryPoint = "sqlite3_column_text", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sqlite3_column_text(nint s, int c);
    [DllImport(Library, EntryPoint = "sqlite3_column_blob", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint sqlite3_column_blob(nint s, int c);
    [DllImport(Library, EntryPoint = "sqlite3_column_bytes", CallingConvention = CallingConvention.Cdecl)]
    private static extern int sqlite3_column_bytes(nint s, int c);

    static Sqlite()
    {
        // Answers only for this one name; returning IntPtr.Zero leaves other imports to the
        // default search.
        NativeLibrary.SetDllImportResolver(typeof(Sqlite).Assembly, (name, _, _) =>
        {
            if (name != Library) return IntPtr.Zero;
            return NativeLibrary.Load(OperatingSystem.IsWindows() ? "winsqlite3.dll"
                : OperatingSystem.IsMacOS() ? "/usr/lib/libsqlite3.dylib" : "libsqlite3.so.0");
        });
    }

    public Sqlite(string path)
    {
        try
        {
            // Opens read-write and creates the file if it is missing, with SQLite's full-mutex
            // mode (2 | 4 | 65536). SQLite can hand back a handle even when opening fails, which
            // is why the catch disposes before rethrowing.
            Check(sqlite3_open_v2(path, out handle, 2 | 4 | 65536, 0));
            // Waits up to 5000 ms on a locked database instead of failing at once.
            sqlite3_busy_timeout(handle, 5000);
            Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=FULL;");
        }
        catch { Dispose(); throw; }
    }
    private static void Check(int result)
    {
        if (result != 0) throw new SyncException("storage_unavailable");
    }
    public void Execute(string sql)
    {
        // Any error message SQLite allocates is freed and thrown away; only the code is checked.
        var code = sqlite3_exec(handle, sql, 0, 0, out var err);
        if (err != 0) sqlite3_free(err);
        Check(code);
    }
    /// <summary>
    /// Runs one statement with positional arguments and returns every row. Each cell is a long,
    /// string, byte[] or null.
    /// </summary>
    public List<object?[]> Query(string sql, params object?[] args)
    {
        Check(sqlite3_prepare_v2(handle, sql, -1, out var s, 0));
        try
        {
            // SQLite parameters are 1-based, hence i + 1. An int is widened to int64. Text length
            // is given in UTF-8 bytes to match the marshalled string. A destructor of -1 tells
            // SQLite to copy the value.
            for (var i = 0; i < args.Length; i++)
            {
                var value = args[i];
                var result = value switch
                {
                    null => sqlite3_bind_null(s, i + 1),
                    byte[] b => sqlite3_bind_blob(s, i + 1, b, b.Length, -1),
                    string t => sqlite3_bind_text(s, i + 1, t, Encoding.UTF8.GetByteCount(t), -1),
                    long l => sqlite3_bind_int64(s, i + 1, l),
                    int n => sqlite3_bind_int64(s, i + 1, n),
                    _ => throw new ArgumentException("Unsupported SQL binding")
                };
                Check(result);
            }
            var rows = new List<object?[]>();
            int step;
            // Result code 100 means another row is ready and 101 means the statement finished. Any
            // other result ends the loop and throws.
            while ((step = sqlite3_step(s)) == 100)
            {
                var row = new object?[sqlite3_column_count(s)];
                for (var c = 0; c < row.Length; c++)
                    row[c] = sqlite3_column_type(s, c) switch
                    {
                        1 => sqlite3_column_int64(s, c),
                        3 => Marshal.PtrToStringUTF8(sqlite3_column_text(s, c)),
                        4 => Blob(s, c),
                        5 => null,
                        _ => throw new SyncException("invalid_storage")
                    };
                rows.Add(row);
            }
            if (step != 101) throw new SyncException("storage_write_failed");
            return rows;
        }
        finally { sqlite3_finalize(s); }
    }
    private static byte[] Blob(IntPtr s, int c)
    {
        var result = new byte[sqlite3_column_bytes(s, c)];
        // An empty blob skips the copy, so a null pointer from SQLite is never read.
        if (result.Length > 0) Marshal.Copy(sqlite3_column_blob(s, c), result, 0, result.Length);
        return result;
    }
    public void Dispose()
    {
        // Zeroing the handle lets Dispose run more than once without closing twice.
        if (handle != 0) sqlite3_close(handle);
        handle = 0;
    }
}

/// <summary>
/// Sealed output is laid out as a 12-byte random nonce, a 16-byte tag, then the ciphertext, so a
/// 100-byte value becomes 128 bytes.
/// </summary>
internal sealed class Cipher(byte[] key) : IDisposable
{
    /// <summary>
    /// The key is copied, so zeroing it in Dispose leaves the caller's array untouched.
    /// </summary>
    private readonly byte[] secret = key.ToArray();

    public byte[] Seal(byte[] value, string context)
    {
        var result = new byte[28 + value.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var aes = new AesGcm(secret, 16);
        // The context string is bound as associated data. Open must be given the same context, or
        // decryption fails.
        aes.Encrypt(result.AsSpan(0, 12), value, result.AsSpan(28), result.AsSpan(12, 16), Encoding.UTF8.GetBytes(context));
        return result;
    }
    public byte[] Open(byte[] value, string context)
    {
        if (value.Length < 28) throw new SyncException("invalid_storage");
        var result = new byte[value.Length - 28];
        using var aes = new AesGcm(secret, 16);
        // AesGcm.Decrypt throws if the tag, nonce, ciphertext or context do not match, so tampered
        // data never comes back as plaintext.
        aes.Decrypt(value.AsSpan(0, 12), value.AsSpan(28), value.AsSpan(12, 16), result, Encoding.UTF8.GetBytes(context));
        return result;
    }
    public void Dispose() => CryptographicOperations.ZeroMemory(secret);
}

/// <summary>
/// Each frame is a 4-byte big-endian length followed by that many bytes. For example, a 300-byte
/// body goes out with the header 00 00 01 2C.
/// </summary>
public static class Frames
{
    public static async Task<byte[]> Read(Stream stream, CancellationToken ct = default)
    {
        var header = new byte[4];
        // ReadExactlyAsync throws if the stream ends before the full header or body arrives.
        await stream.ReadExactlyAsync(header, ct);
        var size = BinaryPrimitives.ReadInt32BigEndian(header);
        // Lengths of zero or less, or above Wire.MaxFrame, are rejected before any buffer is
        // allocated.
        if (size is <= 0 or > Wire.MaxFrame) throw new SyncException("invalid_frame");
        var body = new byte[size];
        await stream.ReadExactlyAsync(body, ct);
        return body;
    }
    public static async Task Write(Stream stream, byte[] body, CancellationToken ct = default)
    {
        // The same bounds apply on write, so an empty body can never be sent.
        if (body.Length is <= 0 or > Wire.MaxFrame) throw new SyncException("invalid_frame");
        var header = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(header, body.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(body, ct);
        await stream.FlushAsync(ct);
    }
}

public sealed class SyncClient
{
    private readonly PairingTicket ticket;
    /// <summary>
    /// The ticket is validated once here and then supplies the address, pinned hash and credentials
    /// for every request.
    /// </summary>
    public SyncClient(PairingTicket ticket) { ticket.Validate(); this.ticket = ticket; }
    public async Task<SyncResponse> Request(SyncRequest request, CancellationToken ct = default)
    {
        // The caller's PeerID and Token are always replaced by the ticket's.
        request = request with { PeerID = ticket.PeerID, Token = ticket.Token };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // One deadline covers connect, handshake, send and receive: 120 seconds when secrets are
        // requested, otherwise 40.
        deadline.CancelAfter(TimeSpan.FromSeconds(request.IncludeSecrets == true ? 120 : 40));
        using var tcp = new TcpClient();
        await tcp.ConnectAsync(ticket.Host, ticket.Port, deadline.Token);
        // The callback ignores the platform's chain and name errors. The server is accepted only
        // if the hash of its leaf certificate's raw bytes equals the ticket's lowercased hash and
        // the current UTC time lies within the certificate's validity period. FixedTimeEquals
        // returns false when the lengths differ.
        using var stream = new SslStream(tcp.GetStream(), false, (_, certificate, _, _) =>
        {
            if (certificate == null) return false;
            using var leaf = X509CertificateLoader.LoadCertificate(certificate.GetRawCertData());
            var hash = Wire.Hash(leaf.RawData);
            return CryptographicOperations.FixedTimeEquals(
                       Encoding.ASCII.GetBytes(hash),
                       Encoding.ASCII.GetBytes(ticket.CertificateSHA256.ToLowerInvariant()))
                   && DateTime.UtcNow >= leaf.NotBefore.ToUniversalTime()
                   && DateTime.UtcNow < leaf.NotAfter.ToUniversalTime();
        });
        // Only TLS 1.3 is offered, and revocation is not checked.
        await stream.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
        {
            TargetHost = ticket.Host,
            EnabledSslProtocols = System.Security.Authentication.SslProtocols.Tls13,
            CertificateRevocationCheckMode = X509RevocationMode.NoCheck
        }, deadline.Token);
        await Frames.Write(stream, Wire.Encode(request), deadline.Token);
        var response = Wire.Decode<SyncResponse>(await Frames.Read(stream, deadline.Token));
        // A reply is accepted only with version 1 and the same RequestID as the request just sent.
        // A server-reported error is rethrown with its own code, or operation_failed if it has
        // none.
        if (response.Version != 1 || response.RequestID != request.RequestID) throw new SyncException("invalid_response");
        if (!response.Ok) throw new SyncException(response.Error ?? "operation_failed");
        return response;
    }
}

/*
 * Holds the state of one SecureSync profile on Windows: encrypted preferences under Root, the
 * profile's clip store, vault and name dictionary, and either a host certificate with a peer
 * registry or a sync engine for a paired host. Open builds that state from Settings.CurrentHost.
 * Switch tears it down and rebuilds it. ImportHost validates a pairing ticket, writes a new
 * profile and switches to it. ObserveNames feeds clip titles and text into the name dictionary and
 * then starts RunAutomatic, which sends a few unconfirmed public names, with confirmed candidates,
 * to the Jev service and learns from the answer. A shared cancellation token is replaced on every
 * profile, setting or dictionary change, so a pending answer is never applied to a different
 * state.
 */
using SecureSync.Core;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;

namespace SecureSync.Windows;

sealed class Workspace : IAsyncDisposable
{
    /// <summary>
    /// Maps a clip record Id to the hash of the title and text last fed into the dictionary; Open
    /// clears it, so a newly opened profile observes every record again.
    /// </summary>
    private readonly Dictionary<string, string> seenNames = new();
    /// <summary>
    /// Store.NamesRevision as of the last load or save here; a different stored value in
    /// ObserveNames means another writer changed the dictionary, and it is reloaded.
    /// </summary>
    private long seenNamesRevision = -1;
    /// <summary>
    /// Start time of the last automatic run; RunAutomatic waits five minutes after it, and
    /// EnableAutomatic resets it to MinValue so that enabling runs at once.
    /// </summary>
    private DateTimeOffset lastAutomaticJev = DateTimeOffset.MinValue;
    /// <summary>
    /// Ids of unconfirmed entries that already had an answer applied in this profile; they are not
    /// sent again until Switch clears the set.
    /// </summary>
    private readonly HashSet<string> automaticChecked = [];
    /// <summary>
    /// Set while a RunAutomatic loop is running, so calls from ObserveNames or EnableAutomatic
    /// return instead of overlapping it.
    /// </summary>
    private bool automaticBusy;
    // Cancelled on every context swap so a service answer cannot cross contexts.
    private CancellationTokenSource jevContext = new();
    /// <summary>
    /// Swaps in a fresh source before cancelling the old one, so code that reads JevContextToken
    /// afterwards gets a live token, while a run holding the old token sees cancellation.
    /// </summary>
    private void InvalidateJevContext()
    {
        CancellationTokenSource old = jevContext;
        jevContext = new CancellationTokenSource();
        old.Cancel();
        old.Dispose();
    }
    public CancellationToken JevContextToken => jevContext.Token;
    /// <summary>
    /// Needs both the setting and a key file stored directly under Root, so the key is shared by
    /// every profile.
    /// </summary>
    public bool AutomaticJev => Settings.AutomaticJevEnabled && File.Exists(Path.Combine(Root, "jev-api-key.bin"));
    public string AutomaticStatus { get; private set; } = "候補収集・訂正の蓄積は自動で行います。";

    public void EnableAutomatic()
    {
        // A previously stopped controller may hold old cancelled tokens.
        InvalidateJevContext();
        Settings.AutomaticJevEnabled = true;
        SaveSettings();
        lastAutomaticJev = DateTimeOffset.MinValue;
        // Not awaited; the run continues in the background and reports through AutomaticStatus.
        RunAutomatic();
    }

    public void StopAutomatic()
    {
        InvalidateJevContext();
        Settings.AutomaticJevEnabled = false;
        SaveSettings();
        AutomaticStatus = "Jevの自動判定を停止しました。候補収集と手元の訂正学習は継続します。";
    }

    public void LearnCorrection(string before, string after, string sourceID)
    {
        // Only a non-null rule is learned; SaveNames then throws if the dictionary could not be
        // read, and it cancels any running Jev run.
        var rule = DictionaryLearning.Correction(before, after);
        if (rule != null) { Names.LearnCorrection(rule, sourceID); SaveNames(); }
    }

    public Workspace(string? root = null)
    {
        Root = root ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SecureSync");
        Directory.CreateDirectory(Root);
        string cfg = Path.Combine(Root, "preferences.bin");
        // With no file yet, defaults are used, and nothing is written until SaveSettings.
        Settings = File.Exists(cfg) ? Wire.Decode<Preferences>(Protection.Read(cfg)) : new Preferences();
        Open();
    }
    public string Root { get; }
    public Preferences Settings { get; }
    private async Task RunAutomatic()
    {
        // Returns quietly when the dictionary is unreadable, a run is in progress, automatic mode
        // is off or has no key, or less than five minutes have passed since the last run started.
        if (NamesReadError || automaticBusy || !AutomaticJev || DateTimeOffset.Now - lastAutomaticJev < TimeSpan.FromMinutes(5)) return;
        // Clones are taken so later edits to Names cannot change the snapshots; StillCurrent
        // compares live entries with these copies by their encoded bytes.
        var candidates = Wire.Clone(Names.Entries
            .Where(e => e.Confirmed && e.PublicTerm)
            .OrderByDescending(e => e.Observations.Count).Take(20).ToArray());
        // At most three unconfirmed public entries, each seen at least three times and not yet
        // answered, are judged per run.
        var unconfirmed = Wire.Clone(Names.Entries.Where(e =>
            !e.Confirmed && e.PublicTerm && e.Observations.Count >= 3 && !automaticChecked.Contains(e.Id)).Take(3).ToArray());
        if (candidates.Length == 0 || unconfirmed.Length == 0) return;
        // The local date is the key of the daily call counter, capped at 20 calls per key.
        string quota = DateTime.Now.ToString("yyyy-MM-dd");
        string profile = Settings.CurrentHost; CancellationToken context = JevContextToken;
        // An entry is only judged while the context, the entry itself and
        // every candidate are still exactly as they were snapshotted.
        bool StillCurrent(NameEntry entry) => !context.IsCancellationRequested && !NamesReadError && AutomaticJev
            && Settings.CurrentHost == profile
            && Names.Entries.Any(e => e.Id == entry.Id && e.PublicTerm && !e.Confirmed && Wire.Encode(e).SequenceEqual(Wire.Encode(entry)))
            && candidates.All(c => Names.Entries.Any(e => e.Id == c.Id && e.PublicTerm && e.Confirmed && Wire.Encode(e).SequenceEqual(Wire.Encode(c))));
        // The five-minute timer restarts when the run starts, even if it then makes no call.
        automaticBusy = true; lastAutomaticJev = DateTimeOffset.Now;
        try
        {
            foreach (NameEntry entry in unconfirmed)
            {
                if (context.IsCancellationRequested || !AutomaticJev || Settings.CurrentHost != profile
                    || Settings.JevAutomaticCalls.GetValueOrDefault(quota) >= 20) break;
                if (!StillCurrent(entry)) continue;
                var input = JevJudgment.Name(entry.Canonical, candidates, reviewedPublic: true);
                string path = Path.Combine(Root, "jev-api-key.bin");
                byte[] keyBytes = Protection.Read(path);
                JevResult result;
                try
                {
                    // Last validation point before the network; a
                    // concurrent switch either cancels us first or is
                    // observed here, so a key fetched for A can never be
                    // spent or learned after B became current.
                    if (!StillCurrent(entry)
                        || Settings.JevAutomaticCalls.GetValueOrDefault(quota) >= 20) continue;
                    // The call is counted and saved before the request, so a failed or cancelled
                    // request still uses up quota.
                    Settings.JevAutomaticCalls[quota] = Settings.JevAutomaticCalls.GetValueOrDefault(quota) + 1;
                    SaveSettings();
                    context.ThrowIfCancellationRequested();
                    result = await JevJudgment.Evaluate(input, System.Text.Encoding.UTF8.GetString(keyBytes), context);
                }
                finally { CryptographicOperations.ZeroMemory(keyBytes); }
                // An answer that arrives after a change is dropped without marking the entry as
                // checked, so a later run can ask again.
                if (!StillCurrent(entry)) continue;
                automaticChecked.Add(entry.Id);
                var answer = result.Answers["name"];
                // A "none" answer leaves the entry checked, so it is not sent again in this
                // profile.
                if (answer.Choice == "none") continue;
                // The choice key carries the candidate's index into the candidates array after its
                // first character.
                int chosenIndex = int.Parse(answer.Choice[1..]);
                var target = candidates[chosenIndex];
                // The chosen candidate's live entry must still hash the same as its snapshot.
                if (Wire.Hash(Wire.Encode(Names.Entries.FirstOrDefault(e => e.Id == target.Id))) != Wire.Hash(Wire.Encode(target))) continue;
                double probability = answer.Probabilities[answer.Choice];
                // Highest probability among the other choices, or 1 when there are none. For
                // {chosen: 0.8, other: 0.15, none: 0.05} this gives probability 0.8 and nextBest
                // 0.15.
                double nextBest = answer.Probabilities.Where(p => p.Key != answer.Choice).Select(p => p.Value).DefaultIfEmpty(1).Max();
                bool learned = Names.LearnJev(entry.Id, target.Id, probability, nextBest, result.Model);
                // SaveNames cancels the captured context, so the next iteration sees cancellation
                // and breaks; one run saves at most one answer.
                SaveNames();
                AutomaticStatus = learned ? "Jevと複数の出現記録から辞書へ自動登録しました。" : "根拠の足りない候補は保留しています。";
            }
        }
        catch (OperationCanceledException)
        {
            // A settings/dictionary change aborted this evaluation.
            // Recommended mode stays on, so do not report a manual Jev stop.
            if (Settings.AutomaticJevEnabled) AutomaticStatus = "設定や辞書が変わったため、古いJev判定を取り消しました。";
        }
        catch { AutomaticStatus = "Jevの自動判定を保留しました。手元の候補は保持しています。"; }
        finally { automaticBusy = false; }
    }
    /// <summary>
    /// Set by Open, which the constructor calls, and replaced on each Switch.
    /// </summary>
    public ClipStore Store { get; private set; } = null!;
    public SecretVault Vault { get; private set; } = null!;
    public PairingTicket? Ticket { get; private set; }
    public PeerRegistry? Peers { get; private set; }
    public X509Certificate2? Certificate { get; private set; }
    public HostServer? Server { get; private set; }
    public SyncEngine? Engine { get; private set; }
    // Overwriting an undeciphered dictionary would delete the local
    // context; names stay read-only until the user deliberately opts
    // into a fresh empty dictionary.
    public bool NamesReadError { get; private set; }
    /// <summary>
    /// Records the new revision after writing, so ObserveNames does not reload the dictionary it
    /// just wrote.
    /// </summary>
    public void SaveNames()
    {
        if (NamesReadError) throw new SyncException("既存の辞書を読み込めないため、上書きを止めています。");
        InvalidateJevContext();
        Store.SaveNames(Names);
        seenNamesRevision = Store.NamesRevision;
    }
    public NameDictionary Names { get; private set; } = new();
    public void ObserveNames()
    {
        if (NamesReadError) return;
        if (Store.NamesRevision != seenNamesRevision)
        { InvalidateJevContext(); Names = Store.LoadNames(); seenNamesRevision = Store.NamesRevision; }
        bool changed = false;
        // Secret records and records without a payload are never fed into the dictionary.
        foreach (var r in Store.Records().Where(r => !r.Metadata.IsSecret && !r.Metadata.MissingPayload))
        {
            // Hash the source rather than extracting every Japanese name
            // candidate (and its two-character neighbourhoods) on each
            // tick of every clip.
            string source = r.Metadata.Title + "\n" + r.Metadata.Text;
            string sourceHash = Wire.Hash(source);
            if (seenNames.TryGetValue(r.Metadata.Id, out string? seen) && sourceHash == seen) continue;
            Names.Observe(NameDictionary.ExtractNames(source), r.Metadata.Id);
            seenNames[r.Metadata.Id] = sourceHash;
            changed = true;
        }
        if (changed) SaveNames();
        // Started on every call; the gates in RunAutomatic limit how often it actually calls Jev.
        _ = RunAutomatic();
    }
    public string ProfileDirectory => Path.Combine(Root, "profiles", Settings.CurrentHost);
    public bool IsHost => Ticket is null;
    private void Open()
    {
        // Only "local" or a 64-character lowercase hex id, the form ImportHost derives from a
        // certificate hash, may name a profile directory, so the value cannot point outside
        // profiles.
        if (Settings.CurrentHost != "local" && !Regex.IsMatch(Settings.CurrentHost, "^[a-f0-9]{64}$")) throw new SyncException("invalid_profile");
        Directory.CreateDirectory(ProfileDirectory);
        // The key is wiped in the finally, whether Open succeeds or throws.
        byte[] storageKey = Protection.StorageKey(ProfileDirectory);
        try
        {
        // The local profile has no ticket and acts as host; any other profile reads and validates
        // its pairing ticket.
        Ticket = IsLocalProfile() ? null : Wire.Decode<PairingTicket>(Protection.Read(Path.Combine(ProfileDirectory, "pairing.bin"))); Ticket?.Validate();
        Store = new ClipStore(ProfileDirectory, storageKey, Ticket?.PeerID ?? "windows", Ticket is null);
        Vault = new SecretVault(ProfileDirectory);
        seenNames.Clear(); NamesReadError = false;
        try { Names = Store.LoadNames(); }
        catch { NamesReadError = true; Names = new NameDictionary(); }
        // Host profiles get a peer registry and a server certificate; client profiles get a sync
        // engine bound to the ticket.
        if (Ticket is null) { Peers = new PeerRegistry(ProfileDirectory, storageKey); Certificate = LoadCertificate(); }
        else Engine = new SyncEngine(Store, Ticket);
        }
        finally { CryptographicOperations.ZeroMemory(storageKey); }
    }
    private bool IsLocalProfile() => Settings.CurrentHost == "local";
    /// <summary>
    /// Loads the profile's stored PKCS#12 identity, or creates and stores a new one; the byte
    /// buffers are wiped after loading.
    /// </summary>
    private X509Certificate2 LoadCertificate()
    {
        string path = Path.Combine(ProfileDirectory, "host-identity.bin");
        if (File.Exists(path))
        {
            byte[] data = Protection.Read(path);
            try { return X509CertificateLoader.LoadPkcs12(data, null, X509KeyStorageFlags.UserKeySet); }
            finally { CryptographicOperations.ZeroMemory(data); }
        }
        using var key = RSA.Create(3072);
        var request = new CertificateRequest("CN=SecureSync Windows", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Marks the self-signed certificate as a critical CA constraint with no path length limit.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, true));
        // Valid from five minutes before now for three years, so a peer whose clock runs slightly
        // behind still sees it as valid.
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(3));
        byte[] pfx = created.Export(X509ContentType.Pfx);
        try { Protection.Write(path, pfx); return X509CertificateLoader.LoadPkcs12(pfx, null, X509KeyStorageFlags.UserKeySet); }
        finally { CryptographicOperations.ZeroMemory(pfx); }
    }
    /// <summary>
    /// Compares the ticket's certificate hash with the open profile's certificate and also with the
    /// local profile's stored identity, which covers the case where a client profile is open and
    /// Certificate is null.
    /// </summary>
    public bool IsOwnHost(PairingTicket ticket)
    {
        string hash = ticket.CertificateSHA256.ToLowerInvariant();
        if (Certificate?.RawData is { } raw && Wire.Hash(raw) == hash) return true;
        string localPath = Path.Combine(Root, "profiles", "local", "host-identity.bin");
        if (!File.Exists(localPath)) return false;
        byte[] data = Protection.Read(localPath);
        // EphemeralKeySet keeps the private key in memory only for this comparison.
        try { using var local = X509CertificateLoader.LoadPkcs12(data, null, X509KeyStorageFlags.EphemeralKeySet); return Wire.Hash(local.RawData) == hash; }
        finally { CryptographicOperations.ZeroMemory(data); }
    }
    public async Task ImportHost(string path, CancellationToken ct)
    {
        // Enforce the pairing size limit on whatever file the user selected.
        if (new FileInfo(path).Length > 65536) throw new SyncException("invalid_pairing");
        byte[] bytes = await File.ReadAllBytesAsync(path, ct);
        PairingTicket ticket;
        try { ticket = Wire.Decode<PairingTicket>(bytes); }
        finally { CryptographicOperations.ZeroMemory(bytes); }
        ticket.Validate();
        if (IsOwnHost(ticket)) throw new SyncException(OwnHostMessage);
        // A ping must succeed before any profile file or setting is written.
        await new SyncClient(ticket).Request(new SyncRequest { Method = "ping" }, ct);
        string id = ticket.CertificateSHA256.ToLowerInvariant();
        string dir = Path.Combine(Root, "profiles", id); Directory.CreateDirectory(dir);
        Protection.Write(Path.Combine(dir, "pairing.bin"), Wire.Encode(ticket));
        // Importing the same host again replaces its entry instead of adding a second one.
        Settings.Hosts.RemoveAll(h => h.Id == id);
        Settings.Hosts.Add(new HostChoice(id, ticket.Name + " · " + ticket.Host));
        // reloadCredentials makes Switch reopen the profile even when it is already current, so
        // the new ticket is read.
        SaveSettings(); await Switch(id, reloadCredentials: true);
    }
    public void SaveSettings() => Protection.Write(Path.Combine(Root, "preferences.bin"), Wire.Encode(Settings));
    public async Task Switch(string id, bool reloadCredentials = false)
    {
        if (id == Settings.CurrentHost && !reloadCredentials) return;
        if (!Settings.Hosts.Any(h => h.Id == id)) throw new SyncException("invalid_profile");
        InvalidateJevContext();
        automaticChecked.Clear();
        // The server is stopped before the store it serves is disposed.
        await Stop(); Store.Dispose(); Peers?.Dispose(); Certificate?.Dispose();
        Peers = null; Certificate = null; Engine = null;
        string old = Settings.CurrentHost;
        // If the new profile fails to open, the previous host is restored and reopened before the
        // error is rethrown; settings are saved only after a successful open.
        try { Settings.CurrentHost = id; Open(); SaveSettings(); }
        catch { Settings.CurrentHost = old; Open(); throw; }
    }
    public void Start(Func<SyncPeer, SyncRecord, CancellationToken, Task<ClipPayload?>> secret, Func<ClipPayload, byte[]?> preview)
    {
        // Only a host profile runs the server, and only one instance at a time; 43219 is passed to
        // HostServer as a fixed value.
        if (!IsHost || Server is not null) return;
        var server = new HostServer(Certificate!, new HostProtocol(Store, Peers!, secret, preview), 43219);
        server.Start();
        Server = server;
    }
    public async Task Stop()
    {
        if (Server is null) return;
        await Server.DisposeAsync();
        Server = null;
    }
    /// <summary>
    /// Cancels any Jev run, stops the server, then releases the store, peers and certificate.
    /// </summary>
    public async ValueTask DisposeAsync() { InvalidateJevContext(); await Stop(); Store.Dispose(); Peers?.Dispose(); Certificate?.Dispose(); }
    public const string OwnHostMessage = "このWindows自身の接続設定です。接続先のPC（Macなど）で作ったファイルを選んでください。";
}

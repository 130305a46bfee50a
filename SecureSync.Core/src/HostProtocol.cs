/*
 * Serves a one-request-per-connection sync protocol over TLS 1.3. HostServer accepts TCP clients
 * and holds at most 16 connections at a time. For each connection it reads one framed request,
 * passes it to HostProtocol.Respond, writes one framed response and shuts the stream down. Respond
 * authorizes the peer, then dispatches on the method name to ClipStore reads and writes. It
 * converts failures into a response with Ok false and an error code. Secret payloads come from the
 * caller-supplied readSecret, and only one such read runs at a time.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace SecureSync.Core;

public sealed class HostProtocol {
    ClipStore store;
    PeerRegistry peers;
    Func<SyncPeer, SyncRecord, CancellationToken, Task<ClipPayload>> readSecret;
    Func<ClipPayload, byte[]>? preview;
    /// <summary>
    /// One-slot gate for secret reads. It is taken with WaitAsync(0), so a second concurrent secret
    /// request fails at once with vault_busy instead of queuing.
    /// </summary>
    readonly SemaphoreSlim vaultGate = new(1);
    public HostProtocol(ClipStore store, PeerRegistry peers, Func<SyncPeer, SyncRecord, CancellationToken, Task<ClipPayload>> readSecret, Func<ClipPayload, byte[]>? preview = null) {
        this.store = store;
        this.peers = peers;
        this.readSecret = readSecret;
        this.preview = preview;
    }
    public async Task<SyncResponse> Respond(SyncRequest request, CancellationToken ct = default) {
        try {
            // Authorization runs before the method switch, so even ping needs an accepted peer.
            // Anything it throws is mapped to an error response by the catch clauses at the end.
            var peer = peers.Authorize(request);
            SyncResponse response = new() { RequestID = request.RequestID };
            switch(request.Method) {
            case "ping": return response;
            case "summary": return response with { Summary = store.Summary() };
            // A missing or negative cursor becomes page 0.
            case "pull": return response with { Page = store.Page(Math.Max(0, request.Cursor ?? 0)) };
            case "search":
                // The query, passed through Wire.Prefix with 256, is matched case-insensitively
                // against title, text and source joined by spaces. At most 100 catalog entries
                // come back.
                string query = Wire.Prefix(request.Query ?? "", 256);
                return response with { Records = store.Records().Where(r=>(r.Metadata.Title+" "+r.Metadata.Text+" "+r.Metadata.Source).Contains(query,StringComparison.OrdinalIgnoreCase)).Take(100).Select(ClipStore.Catalog).ToArray() };
            case "bodies":
                string[]? ids = request.ItemIDs;
                // The request needs 1 to 32 distinct ids, each at most 160 characters.
                if(ids == null || ids.Length is < 1 or > 32 || ids.Distinct().Count() != ids.Length || ids.Any(x=>x.Length > 160)) throw new SyncException("invalid_import");
                // bodyBytes starts at 1024 rather than zero, so that much is counted against both
                // size limits before any record.
                List<SyncRecord> bodies = []; int bodyBytes = 1024;
                foreach(string id in ids) {
                    SyncRecord record = store.Get(id) ?? throw new SyncException("missing_payload");
                    // A payload is attached only for a live, non-secret record that has its
                    // payload and a timestamp within the last 90 days (7,776,000 seconds). Any
                    // other record is sent as a catalog entry with a null payload.
                    var safe = !record.Deleted && !record.Metadata.IsSecret && !record.Metadata.MissingPayload && record.Metadata.Timestamp >= Wire.Seconds - 90 * 24 * 60 * 60 ? store.Payload(record) : null;
                    record = ClipStore.Catalog(record) with { Payload = safe };
                    int size = Wire.Encode(record).Length;
                    // After the first record, the batch stops at 8 MiB. For example, 1024 + 5 MiB
                    // + 4 MiB exceeds the limit, so the second record and all later ones are left
                    // out and the client gets a shorter list. The check below instead fails the
                    // whole request when any record would reach Wire.MaxFrame minus 1024.
                    if(bodies.Count > 0 && bodyBytes + size > 8 * 1024 * 1024) break;
                    if(bodyBytes + size >= Wire.MaxFrame - 1024) throw new SyncException("body_too_large");
                    bodies.Add(record); bodyBytes += size;
                }
                return response with { Records = bodies.ToArray() };
            case "payload":
            case "preview":
                SyncRecord item = store.Get(request.ItemID ?? "") ?? throw new SyncException("missing_payload");
                if(item.Deleted) throw new SyncException("missing_payload");
                ClipPayload? secret = null;
                if(item.Metadata.IsSecret) {
                    // Secrets are never previewed. A payload is returned only when the peer may
                    // request secrets and the request sets IncludeSecrets.
                    if(request.Method == "preview" || !(peer.CanRequestSecrets && request.IncludeSecrets == true)) throw new SyncException("vault_access_not_enabled");
                    if(!await vaultGate.WaitAsync(0, ct)) throw new SyncException("vault_busy");
                    try {
                        secret = await readSecret(peer, item, ct);
                        // After readSecret returns, the peer is authorized again and the stored
                        // version is compared with the one read. A permission withdrawn or an item
                        // changed during the read therefore fails the request instead of returning
                        // the payload.
                        if(!peers.Authorize(request).CanRequestSecrets) throw new SyncException("vault_access_not_enabled");
                        if(store.Get(item.Metadata.Id)?.Version != item.Version) throw new SyncException("item_changed");
                    } finally { vaultGate.Release(); }
                } else secret = store.Payload(item);
                if(secret == null) throw new SyncException("missing_payload");
                if(request.Method == "preview") {
                    // With no preview function, or a null result from it, the answer is
                    // preview_unavailable.
                    byte[]? bytes = preview?.Invoke(secret);
                    if(bytes == null) throw new SyncException("preview_unavailable");
                    return response with { Record = ClipStore.Catalog(item), Preview = bytes };
                }
                return response with { Record = ClipStore.Catalog(item), Payload = secret };
            case "push":
                SyncRecord pushed = request.Record ?? throw new SyncException("invalid_import");
                bool accepted = store.AcceptPush(pushed, peer.Id);
                // The stored record is returned whether or not the push was accepted, so the peer
                // sees the winning version.
                return response with { Accepted = accepted, Record = store.Get(pushed.Metadata.Id) };
            case "editText":
                SyncRecord edited = request.Record ?? throw new SyncException("invalid_import");
                SyncRecord result = store.Edit(edited, edited.Payload ?? throw new SyncException("invalid_payload"));
                return response with { Accepted = true, Record = result };
            case "merge":
                SyncRecord merged = request.Record ?? throw new SyncException("invalid_import");
                // A merge must carry a MutationID. The catalog form of the saved record goes back
                // with any conflict id from the store.
                var outcome = store.DesktopMutation(merged, request.BaseVersion, request.MutationID ?? throw new SyncException("invalid_import"), peer.Id);
                return response with { Accepted = true, Record = ClipStore.Catalog(outcome.Saved), ConflictID = outcome.Conflict };
            // With no dictionary in the request, the host's sharing snapshot is returned.
            // Otherwise the merge result is returned.
            case "dictionary": return response with { Dictionary = request.Dictionary == null ? store.LoadNames().SharingSnapshot() : store.MergeSharedDictionary(request.Dictionary) };
            case "fingerprints":
                // Unlike bodies, an empty id list is allowed here. Ids must be 1 to 160
                // characters, and the error code is invalid_request.
                if(request.ItemIDs == null || request.ItemIDs.Length > 32 || request.ItemIDs.Distinct().Count() != request.ItemIDs.Length || request.ItemIDs.Any(id=>id.Length < 1 || id.Length > 160)) throw new SyncException("invalid_request");
                Dictionary<string,string> fingerprints = new();
                foreach(string id in request.ItemIDs) {
                    SyncRecord? snapshot = store.Snapshot(id);
                    // Ids that are unknown, deleted, secret or without a payload are simply absent
                    // from the map.
                    if(snapshot != null && !snapshot.Deleted && !snapshot.Metadata.IsSecret && snapshot.Payload != null) fingerprints[id] = snapshot.Payload.SyncDigest;
                }
                return response with { Fingerprints = fingerprints };
            case "board":
                Pinboard importedBoard = request.Board ?? throw new SyncException("invalid_import");
                bool boardAccepted = store.AcceptBoard(importedBoard, peer.Id);
                // If the board is not found after AcceptBoard, First throws. The bare catch then
                // reports operation_failed.
                return response with { Accepted = boardAccepted, Board = store.Boards().First(b=>b.Id == importedBoard.Id) };
            default: throw new SyncException("unknown_method");
            }
        } catch(OperationCanceledException) { return new SyncResponse { RequestID = request.RequestID, Ok = false, Error="cancelled" }; }
        catch(SyncException error) { return new SyncResponse { RequestID = request.RequestID, Ok = false, Error=error.Message }; }
        catch { return new SyncResponse { RequestID = request.RequestID, Ok = false, Error="operation_failed" }; }
    }
}
public sealed class HostServer : IAsyncDisposable {
    readonly TcpListener listener;
    readonly X509Certificate2 certificate;
    readonly HostProtocol protocol;
    readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Limits concurrent connections to 16. Clients beyond that are closed right after accept.
    /// </summary>
    readonly SemaphoreSlim slots = new(16);
    readonly System.Collections.Concurrent.ConcurrentDictionary<long,Task> active = new();
    Task? run;
    long nextID;
    public int Port => ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    public HostServer(X509Certificate2 certificate, HostProtocol protocol, int port = 43219, System.Net.IPAddress? address = null) {
        this.certificate = certificate;
        this.protocol = protocol;
        listener = new(address ?? System.Net.IPAddress.Any, port);
    }
    /// <summary>
    /// The listen backlog is 16. Loop is started without awaiting, and its task is kept so
    /// DisposeAsync can wait for it.
    /// </summary>
    public void Start() { listener.Start(16); run = Loop(); }
    async Task Loop() {
        try { while(!stop.IsCancellationRequested) {
            var tcp = await listener.AcceptTcpClientAsync(stop.Token);
            if(!slots.Wait(0)) { tcp.Dispose(); continue; }
            long id = Interlocked.Increment(ref nextID);
            Task task = Serve(tcp);
            active[id] = task;
            // The continuation runs however Serve ends, so the slot is always released and the
            // entry removed.
            _ = task.ContinueWith(_ => { active.TryRemove(id, out _); slots.Release(); },
                TaskScheduler.Default);
        } }
        catch(OperationCanceledException) {} catch(ObjectDisposedException) when(stop.IsCancellationRequested) {}
    }
    async Task Serve(TcpClient tcp) {
        using TcpClient client = tcp;
        using SslStream ssl = new(client.GetStream());
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
        try {
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions {
                ServerCertificate = certificate,
                EnabledSslProtocols = SslProtocols.Tls13,
                ClientCertificateRequired = false
            }, timeout.Token);
            var request = Wire.Decode<SyncRequest>(await Frames.Read(ssl, timeout.Token));
            timeout.CancelAfter(TimeSpan.FromSeconds(150));
            var response = await protocol.Respond(request, timeout.Token);
            await Frames.Write(ssl, Wire.Encode(response), timeout.Token);
            await ssl.ShutdownAsync();
        } catch(Exception error) when(error is IOException or AuthenticationException or OperationCanceledException or SyncException or JsonException or SocketException) {}
    }
    public async ValueTask DisposeAsync() {
        // Cancelling first ends the accept loop. The loop and all active connections are awaited
        // before the token source and semaphore are disposed, so no continuation releases a
        // disposed semaphore.
        await stop.CancelAsync(); listener.Stop();
        if(run != null) await run;
        await Task.WhenAll(active.Values);
        stop.Dispose(); slots.Dispose();
    }
}

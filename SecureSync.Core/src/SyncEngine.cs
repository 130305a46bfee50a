/*
 * Runs one sync pass with a paired peer. First it pushes local non-secret records and boards, then
 * pulls the peer's changes page by page, fetches missing bodies in batches, and finally swaps
 * shared names. A semaphore allows only one pass at a time. The count it returns covers only
 * bodies received with a payload.
 */
using System.Linq;
namespace SecureSync.Core;
public sealed class SyncEngine
{
    private ClipStore store;
    private PairingTicket ticket;
    private readonly SemaphoreSlim gate = new(1);
    public SyncEngine(ClipStore store, PairingTicket ticket)
    {
        this.store = store;
        this.ticket = ticket;
    }
    public async Task<int> Run(CancellationToken ct = default)
    {
        // A zero timeout means an overlapping call returns 0 at once instead of queuing behind the
        // running pass.
        if (!await gate.WaitAsync(0, ct)) return 0;
        try
        {
            var client = new SyncClient(ticket);
            int changed = 0;
            var due = store.Records(true);
            for (int i = 0; i < due.Length; i++)
            {
                var record = due[i];
                // Secret records are never pushed by this loop.
                if (record.Metadata.IsSecret) continue;
                var (expected, previous, desktopMutationId) = store.PrepareDesktop(record.Metadata.Id);
                // The pushed version is stamped with the ticket's PeerID as its node and sent with
                // the previous version and mutation id from PrepareDesktop.
                var response = await client.Request(new SyncRequest { Method = "merge", Record = expected with { Version = expected.Version with { Node = ticket.PeerID } }, BaseVersion = previous, MutationID = desktopMutationId }, ct);
                var remote = response.Record ?? throw new SyncException("invalid_response");
                // The payload is fetched only for a live record that is not flagged as missing
                // one; otherwise the merge result is acknowledged as returned.
                if (!remote.Deleted && !remote.Metadata.MissingPayload)
                {
                    var payload = await client.Request(new SyncRequest { Method = "payload", ItemID = remote.Metadata.Id }, ct);
                    remote = (payload.Record ?? throw new SyncException("invalid_response")) with { Payload = payload.Payload ?? throw new SyncException("missing_payload") };
                }
                store.AcknowledgeDesktop(expected, remote);
                // A conflict copy is fetched by its id and merged into the catalog, with a payload
                // that may be null.
                if (response.ConflictID is { } conflictID)
                {
                    var copy = await client.Request(new SyncRequest { Method = "payload", ItemID = conflictID }, ct);
                    store.MergeCatalog(copy.Record ?? throw new SyncException("invalid_response"), copy.Payload);
                }
            }
            var boards = store.Boards(true);
            for (int i = 0; i < boards.Length; i++)
            {
                var response = await client.Request(new SyncRequest { Method = "board", Board = boards[i] with { Node = ticket.PeerID } }, ct);
                store.AcknowledgeBoard(boards[i], response, ticket.PeerID);
            }
            for (int page = 0; page < 1000; page++)
            {
                var cursor = store.Cursor;
                var resp = await client.Request(new SyncRequest { Method = "pull", Cursor = cursor }, ct);
                var p = resp.Page ?? throw new SyncException("invalid_response");
                // The cursor must never go back, and a page claiming more data must move it. For
                // example, cursor 40 answered by a page at 40 with HasMore is rejected, while 40
                // with no more data ends the loop.
                if (p.Cursor < cursor || (p.HasMore && p.Cursor == cursor)) throw new SyncException("invalid_cursor");
                foreach (var record in p.Records) store.MergeCatalog(record, null);
                store.MergeBoards(p.Boards);
                // The cursor is stored after each merged page, so a later failure leaves it at the
                // last page fully applied.
                store.Cursor = p.Cursor;
                if (!p.HasMore) break;
                // A 1000th page that still reports more data fails the pass.
                if (page == 999) throw new SyncException("sync_page_limit");
            }
            // At most 8 batches of 32 ids, so no more than 256 bodies per pass.
            for (int batch = 0; batch < 8; batch++)
            {
                var candidates = store.BodyCandidates(32);
                if (candidates.Length == 0) break;
                var ids = candidates.Select(r => r.Metadata.Id).ToArray();
                var response = await client.Request(new SyncRequest { Method = "bodies", ItemIDs = ids, IncludeSecrets = false }, ct);
                var bodies = response.Records ?? throw new SyncException("invalid_response");
                // The reply must be non-empty, hold no duplicate ids and contain only ids that
                // were requested.
                if (bodies.Length == 0 || bodies.Select(r => r.Metadata.Id).Distinct().Count() != bodies.Length || bodies.Any(r => !ids.Contains(r.Metadata.Id))) throw new SyncException("invalid_response");
                foreach (var body in bodies)
                {
                    store.MergeCatalog(body, body.Payload);
                    if (body.Payload != null) changed++;
                }
                // A batch that brings back no payload at all ends the loop.
                if (bodies.All(r => r.Payload == null)) break;
            }
            try
            {
                var names = store.LoadNames().SharingSnapshot();
                var dictResponse = await client.Request(new SyncRequest { Method = "dictionary", Dictionary = names }, ct);
                if (dictResponse.Dictionary != null) store.MergeSharedDictionary(dictResponse.Dictionary);
            }
            catch (SyncException ex) when (ex.Message == "unknown_method") { }
            return changed;
        }
        finally { gate.Release(); }
    }
}

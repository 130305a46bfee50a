/*
 * Keeps a node's clipboard history, pinboards and settings in a local SQLite database, sealing
 * every stored value with the cipher and a context string that its later read passes again. Every
 * public operation runs under one shared lock. Writes run inside Transaction, and all record
 * writes go through Put, which also records history, tracks outgoing desktop mutations and appends
 * to the change log. A host node numbers changes for Page and accepts pushes, desktop mutations
 * and boards from named peers. A non-host node marks its own edits pending, sends them using
 * PrepareDesktop's stable mutation ID, and clears them with the Acknowledge methods, while
 * MergeCatalog and MergeBoards pull the host's state in.
 */
namespace SecureSync.Core;

public sealed class ClipStore : IDisposable
{
    /// <summary>
    /// Every query and every Transaction goes through this one connection, and all of them are
    /// serialized by gate.
    /// </summary>
    private readonly Sqlite db;
    /// <summary>
    /// Seals and opens every stored envelope. Dispose releases it together with the database.
    /// </summary>
    private readonly Cipher cipher;
    /// <summary>
    /// Node identity stamped into every version this store creates or advances.
    /// </summary>
    public string Node { get; }
    /// <summary>
    /// Returns an empty dictionary when nothing has been saved yet.
    /// </summary>
    public NameDictionary LoadNames()
    {
        lock (gate)
        {
            var row = db.Query("SELECT value FROM settings WHERE id='name-dictionary'").FirstOrDefault();
            return row is null ? new() : Decode<NameDictionary>(row[0], "name-dictionary");
        }
    }
    /// <summary>
    /// Goes up by one on each SaveNames call, including the save made inside MergeSharedDictionary.
    /// </summary>
    public long NamesRevision { get; private set; }
    /// <summary>
    /// Before writing, this merges the stored dictionary's sharing snapshot into the caller's copy,
    /// so the write holds both.
    /// </summary>
    public void SaveNames(NameDictionary names)
    {
        lock (gate)
        {
            names.MergeShared(LoadNames().SharingSnapshot());
            db.Query("INSERT INTO settings(id,value) VALUES('name-dictionary',?) ON CONFLICT(id) DO UPDATE SET value=excluded.value", Encode(names, "name-dictionary"));
            NamesRevision++;
        }
    }
    /// <summary>
    /// The lock is reentrant, so the nested LoadNames and SaveNames calls take gate again without
    /// blocking. SaveNames reloads and merges once more before it writes.
    /// </summary>
    public SharedDictionary MergeSharedDictionary(SharedDictionary incoming)
    {
        lock (gate)
        {
            var names = LoadNames();
            names.MergeShared(incoming);
            SaveNames(names);
            return names.SharingSnapshot();
        }
    }
    /// <summary>
    /// Decides where changes go. A host appends to the changes log and never creates
    /// desktop_pending rows, while a non-host marks its own edits pending for push.
    /// </summary>
    public bool IsHost { get; }
    /// <summary>
    /// Monitor lock shared by every public method. Private helpers such as Put and PutBoard rely on
    /// their caller holding it.
    /// </summary>
    private readonly object gate = new();
    public ClipStore(string directory, byte[] key, string node, bool host)
    {
        // Creates the directory if needed, so the SQLite file can always be created inside it.
        Directory.CreateDirectory(directory);
        Node = node;
        IsHost = host;
        cipher = new Cipher(key);
        db = new Sqlite(Path.Combine(directory, "history.sqlite"));
        db.Execute("""
CREATE TABLE IF NOT EXISTS records(id TEXT PRIMARY KEY,envelope BLOB NOT NULL,payload BLOB,pending INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS changes(seq INTEGER PRIMARY KEY AUTOINCREMENT,id TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS boards(id TEXT PRIMARY KEY,envelope BLOB NOT NULL,pending INTEGER NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS settings(id TEXT PRIMARY KEY,value BLOB NOT NULL);
""");
        db.Execute("CREATE TABLE IF NOT EXISTS desktop_history(id TEXT PRIMARY KEY,envelope BLOB NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS desktop_receipts(id TEXT PRIMARY KEY,envelope BLOB NOT NULL);" +
            "CREATE TABLE IF NOT EXISTS desktop_pending(id TEXT PRIMARY KEY,base BLOB,mutation TEXT NOT NULL);");
        var desktopColumns = db.Query("PRAGMA table_info(desktop_pending)").Select(r => (string)r[1]).ToHashSet();
        if (!desktopColumns.Contains("attempted"))
        {
            db.Execute("ALTER TABLE desktop_pending ADD COLUMN attempted INTEGER NOT NULL DEFAULT 0");
        }
        if (!desktopColumns.Contains("intent"))
        {
            db.Execute("ALTER TABLE desktop_pending ADD COLUMN intent BLOB");
        }

        // A host that has no protected board gets one seeded here, with a fresh version at counter
        // 0.
        if (host && Boards(false).All(b => !b.Protected))
            SaveBoard(new Pinboard { Id = "api", Name = "API", Color = 4 }.WithVersion(new(Wire.Milliseconds,0,node)), false);
    }
    /// <summary>
    /// Runs action inside BEGIN IMMEDIATE under gate. Any exception rolls back and is rethrown. The
    /// action must not call Transaction itself, because SQLite rejects a nested BEGIN.
    /// </summary>
    private T Transaction<T>(Func<T> action)
    {
        lock (gate)
        {
            db.Execute("BEGIN IMMEDIATE");
            try { var result = action(); db.Execute("COMMIT"); return result; }
            catch { db.Execute("ROLLBACK"); throw; }
        }
    }
    /// <summary>
    /// The context string must match the one given to Encode for the same value, for example
    /// "record:" plus the id.
    /// </summary>
    private T Decode<T>(object value, string context) => Wire.Decode<T>(cipher.Open((byte[])value, context));
    private byte[] Encode<T>(T value, string context) => cipher.Seal(Wire.Encode(value), context);

    public SyncRecord? Get(string id)
    {
        lock (gate)
        {
            var row = db.Query("SELECT envelope FROM records WHERE id=?", id).FirstOrDefault();
            return row is null ? null : Decode<SyncRecord>(row[0], "record:" + id);
        }
    }
    /// <summary>
    /// With pendingOnly, deleted tombstones are kept so they can still be pushed. Otherwise they
    /// are dropped. Results are sorted newest Timestamp first.
    /// </summary>
    public SyncRecord[] Records(bool pendingOnly = false)
    {
        lock (gate) return db.Query("SELECT id,envelope FROM records" + (pendingOnly ? " WHERE pending=1" : ""))
            .Select(r => Decode<SyncRecord>(r[1], "record:" + (string)r[0])).Where(r => pendingOnly || !r.Deleted)
            .OrderByDescending(r => r.Metadata.Timestamp).ToArray();
    }
    public Pinboard[] Boards(bool pendingOnly = false)
    {
        // Sorted by Order, then by Id with an ordinal comparison, so the order is stable across
        // machines.
        lock (gate) return db.Query("SELECT id,envelope FROM boards" + (pendingOnly ? " WHERE pending=1" : ""))
            .Select(r => Decode<Pinboard>(r[1], "board:" + (string)r[0])).OrderBy(b => b.Order).ThenBy(b => b.Id, StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Optimistic read: it throws item_changed unless the stored record still exists, is not
    /// deleted and still has the caller's version. Returns null when no body is stored.
    /// </summary>
    public ClipPayload? Payload(SyncRecord expected)
    {
        lock (gate)
        {
            var current = Get(expected.Metadata.Id);
            if (current is null || current.Deleted || current.Version != expected.Version)
                throw new SyncException("item_changed");
            if (current.Metadata.IsSecret) throw new SyncException("secret_locked");
            // The envelope in records never carries Payload. Put stores the body in a separate
            // column.
            var row = db.Query("SELECT payload FROM records WHERE id=?", current.Metadata.Id).First();
            return row[0] is null ? null : Decode<ClipPayload>(row[0], "payload:" + current.Metadata.Id);
        }
    }
    /// <summary>
    /// Callers must already hold gate, normally inside Transaction. Secret records may never carry
    /// a body.
    /// </summary>
    private void Put(SyncRecord record, ClipPayload? payload, bool pending, bool change = true)
    {
        var id = record.Metadata.Id;
        if (record.Metadata.IsSecret && payload is not null) throw new SyncException("secret_in_ordinary_cache");
        // The previous state, body included, is copied into desktop_history under the key
        // "id:hash(version)" before it is overwritten. INSERT OR IGNORE keeps the first copy saved
        // for each version. DesktopMutation later finds a client's base version there.
        var previous = Snapshot(id);
        if (previous is not null && !previous.Metadata.IsSecret)
        {
            var version = $"{id}:{Wire.Hash(Wire.Encode(previous.Version))}";
            db.Query("INSERT OR IGNORE INTO desktop_history(id,envelope) VALUES(?,?)",
                version, Encode(previous, "desktop-history:" + version));
        }
        // On a non-host node, the first pending edit of an item creates a row holding the pre-edit
        // snapshot as base and a new mutation GUID. Later edits only rotate the GUID while
        // attempted is 0. Once PrepareDesktop has sent the item, the row stays frozen, so a retry
        // reuses the same ID and intent.
        if (!IsHost && pending)
        {
            var pendingRow = db.Query("SELECT attempted FROM desktop_pending WHERE id=?", id).FirstOrDefault();
            if (pendingRow is null)
                db.Query("INSERT INTO desktop_pending(id,base,mutation) VALUES(?,?,?)",
                    id, previous is null ? null : Encode(previous, "desktop-base:" + id), Guid.NewGuid().ToString());
            else if ((long)pendingRow[0] == 0)
                db.Query("UPDATE desktop_pending SET mutation=?,intent=NULL WHERE id=?", Guid.NewGuid().ToString(), id);
        }
        // Secret records are stored with empty Text and Kind "secret". Payload is removed from the
        // envelope in every case.
        var safe = record with { Metadata = record.Metadata.IsSecret ? record.Metadata with { Text = "", Kind = "secret" } : record.Metadata, Payload = null };
        db.Query("INSERT INTO records(id,envelope,payload,pending) VALUES(?,?,?,?) ON CONFLICT(id) DO UPDATE SET envelope=excluded.envelope,payload=excluded.payload,pending=excluded.pending",
            id, Encode(safe, "record:" + id), payload is null ? null : Encode(payload, "payload:" + id), pending ? 1 : 0);
        // Only host writes made with change true enter the change log that Page reads.
        if (change && IsHost) db.Query("INSERT INTO changes(id) VALUES(?)", id);
    }
    public SyncRecord? Snapshot(string id)
    {
        lock (gate)
        {
            var record = Get(id);
            // Secret records never get a body attached, even when a payload column exists.
            return record is null ? null : record with { Payload = record.Metadata.IsSecret ? null : ReadStoredPayload(id) };
        }
    }
    /// <summary>
    /// Host-side, idempotent application of a mutation sent by a desktop peer. Validation runs
    /// before the transaction, and a replay with the same peer and mutation ID returns the first
    /// outcome instead of applying again.
    /// </summary>
    public (SyncRecord Saved, string? Conflict) DesktopMutation(SyncRecord incoming, SyncVersion? baseVersion, string mutationID, string peer)
    {
        ValidateVersion(incoming.Version, peer);
        var meta = incoming.Metadata;
        // Limits: a mutation ID of 8 to 128 characters, an item ID of 1 to 160, a title of at most
        // 300, and text of at most 2,097,152 characters. Secret records and content that
        // SecretDetector flags are refused.
        if (mutationID.Length is < 8 or > 128 || meta.Id.Length is < 1 or > 160 || meta.Title.Length > 300 ||
            !double.IsFinite(meta.Timestamp) || meta.Text.Length > 2_097_152 ||
            meta.IsSecret || SecretDetector.Detect(meta.Title + "\n" + meta.Text) ||
            (incoming.Payload is not null && SecretDetector.Detect(incoming.Payload)))
            throw new SyncException("invalid_import");
        incoming.Payload?.Validate();
        return Transaction(() =>
        {
            EnsureOrdinaryBoard(meta.BoardID);
            // The receipt key binds the mutation ID to the peer, so two peers using the same ID
            // cannot collide.
            var mutationHash = Wire.Hash(peer + "\n" + mutationID);
            // Part types and data keys are put into ordinal order before hashing, so the same
            // request with differently ordered collections gives the same intent hash.
            var sortedIncoming = incoming with { Payload = incoming.Payload is null ? null : new ClipPayload
            {
                Parts = incoming.Payload.Parts.Select(p => p with
                {
                    Types = p.Types.Order().ToArray(),
                    DataByType = p.DataByType.OrderBy(v => v.Key, StringComparer.Ordinal).ToDictionary(v => v.Key, v => v.Value)
                }).ToArray()
            } };
            var intentHash = Wire.Hash(Wire.Encode(sortedIncoming).Concat(Wire.Encode(baseVersion)).ToArray());
            var receiptRow = db.Query("SELECT envelope FROM desktop_receipts WHERE id=?", mutationHash).FirstOrDefault();
            if (receiptRow is not null)
            {
                var receipt = Decode<DesktopReceipt>(receiptRow[0], "desktop-receipt:" + mutationHash);
                // A reused mutation ID must describe the same item and the same intent. Otherwise
                // it is refused instead of being answered from the old receipt.
                if (receipt.ItemID != meta.Id || receipt.IntentHash != intentHash) throw new SyncException("invalid_mutation");
                return (Snapshot(meta.Id) ?? throw new SyncException("missing_payload"), receipt.ConflictID);
            }
            var current = Snapshot(meta.Id);
            var winner = incoming;
            SyncRecord? conflict = null;
            if (current is not null)
            {
                if (current.Metadata.IsSecret) throw new SyncException("secret_locked");
                SyncRecord? ancestor = null;
                // The common ancestor for the three-way merge is the current record when the
                // client edited the latest version. Otherwise it is that version's saved history
                // copy, or null if none was kept.
                if (baseVersion == current.Version) ancestor = current;
                else if (baseVersion is not null)
                {
                    var version = $"{meta.Id}:{Wire.Hash(Wire.Encode(baseVersion))}";
                    var row = db.Query("SELECT envelope FROM desktop_history WHERE id=?", version).FirstOrDefault();
                    if (row is not null) ancestor = Decode<SyncRecord>(row[0], "desktop-history:" + version);
                }
                var resolved = DesktopMerge.Resolve(ancestor, current, incoming, "conflict-" + mutationHash);
                winner = resolved.Record;
                conflict = resolved.Conflict;
            }
            // The winner always gets a version after the current one, or after the incoming one
            // for a new item. A conflict copy then gets a version after the winner, so the two
            // never share a version.
            winner = winner with { Version = (current?.Version ?? incoming.Version).Next(Node) };
            Put(winner, winner.Payload, false);
            if (conflict is not null)
            {
                conflict = conflict with { Version = winner.Version.Next(Node) };
                Put(conflict, conflict.Payload, false);
            }
            // Written in the same transaction as the records, so a rollback leaves no receipt
            // behind for a mutation that was not applied.
            db.Query("INSERT INTO desktop_receipts(id,envelope) VALUES(?,?)", mutationHash,
                Encode(new DesktopReceipt(meta.Id, conflict?.Metadata.Id, intentHash), "desktop-receipt:" + mutationHash));
            return (Snapshot(meta.Id)!, conflict?.Metadata.Id);
        });
    }
    /// <summary>
    /// Refuses sensitive content before opening the transaction. The metadata keeps only the first
    /// 2,048 characters of the payload text. On a non-host node the new record is marked pending
    /// for push.
    /// </summary>
    public SyncRecord Capture(ClipPayload payload, string source, string title = "", string? board = null)
    {
        payload.Validate();
        if (SecretDetector.Detect(payload) || SecretDetector.Detect(title)) throw new SyncException("sensitive_content");
        return Transaction(() =>
        {
            EnsureOrdinaryBoard(board);
            var metadata = new ClipMetadata { Text = Wire.Prefix(payload.Text, 2048), Title = title, Source = source, SourceBundle = source, Kind = payload.Kind, BoardID = board };
            var record = new SyncRecord { Metadata = metadata, Version = new(Wire.Milliseconds, 0, Node) };
            Put(record, payload, !IsHost);
            return record;
        });
    }

    /// <summary>
    /// Host-only creation of a vault entry that holds metadata only. It fails with item_changed if
    /// the id already exists.
    /// </summary>
    public SyncRecord AddProtectedMetadata(string id, string title, string[]? fields = null, SyncVersion? version = null)
    {
        if (!IsHost) throw new SyncException("vault_changes_require_host");
        if (SecretDetector.Detect(title)) throw new SyncException("unsafe_label");
        return Transaction(() =>
        {
            if (Get(id) is not null) throw new SyncException("item_changed");
            var record = new SyncRecord
            {
                Metadata = new ClipMetadata
                {
                    Id = id,
                    Title = title,
                    Kind = "secret",
                    IsSecret = true,
                    BoardID = Boards(false).First(b => b.Protected).Id,
                    CredentialFields = fields ?? [],
                    Source = "Windows"
                },
                Version = version ?? new(Wire.Milliseconds, 0, Node)
            };
            Put(record, null, false);
            return record;
        });
    }

    private void EnsureOrdinaryBoard(string? id)
    {
        if (id is not null && Boards(false).Any(b => b.Id == id && b.Protected)) throw new SyncException("protected_board");
    }

    /// <summary>
    /// Only a single-part body containing plain text, plus optional RTF, is editable. The text may
    /// be at most 2,097,152 characters and the encoded payload at most 8,388,608 bytes.
    /// </summary>
    public SyncRecord Edit(SyncRecord expected, ClipPayload payload)
    {
        payload.Validate();
        if (payload.Parts.Length != 1 || !payload.Parts[0].DataByType.TryGetValue("public.utf8-plain-text", out var plainText) || plainText.Length > 2_097_152 ||
            payload.Parts[0].DataByType.Keys.Any(k => k is not ("public.utf8-plain-text" or "public.rtf")) ||
            Wire.Encode(payload).Length > 8_388_608)
            throw new SyncException("not_editable");
        if (SecretDetector.Detect(payload)) throw new SyncException("sensitive_content");
        return Transaction(() =>
        {
            var current = Get(expected.Metadata.Id) ?? throw new SyncException("missing_payload");
            if (current.Version != expected.Version || current.Deleted) throw new SyncException("item_changed");
            // Only existing, non-secret text or link items can be edited, and only from the
            // version the caller last saw.
            if (current.Metadata.IsSecret || current.Metadata.Kind is not ("text" or "link")) throw new SyncException("not_editable");
            var updated = current with
            {
                Version = current.Version.Next(Node),
                Metadata = current.Metadata with { Text = Wire.Prefix(payload.Text, 2048), Kind = payload.Kind, Timestamp = Wire.Seconds }
            };
            Put(updated, payload, !IsHost);
            return updated;
        });
    }
    /// <summary>
    /// Changes title, board or the deleted flag. setBoard separates "move to no board" (board null)
    /// from "leave the board as it is".
    /// </summary>
    public SyncRecord UpdateMetadata(SyncRecord expected, string? title = null, string? board = null, bool setBoard = false, bool delete = false)
    {
        return Transaction(() =>
        {
            var current = Get(expected.Metadata.Id) ?? throw new SyncException("missing_payload");
            if (current.Version != expected.Version || current.Deleted) throw new SyncException("item_changed");
            if (current.Metadata.IsSecret) throw new SyncException("vault_changes_require_host");
            if (title is not null && (title.Length > 300 || SecretDetector.Detect(title))) throw new SyncException("unsafe_label");
            if (setBoard) EnsureOrdinaryBoard(board);
            // The body is read first because Put rewrites the payload column. Without this step, a
            // metadata change would erase the stored body.
            var payload = Payload(current);
            var updated = current with
            {
                Deleted = delete,
                Version = current.Version.Next(Node),
                Metadata = current.Metadata with { Title = title ?? current.Metadata.Title, BoardID = setBoard ? board : current.Metadata.BoardID }
            };
            Put(updated, payload, !IsHost);
            return updated;
        });
    }
    /// <summary>
    /// Applies one catalog entry from the host locally. Entries older than the local version are
    /// ignored. The body is kept only when the version is unchanged. A row still pending local push
    /// is never overwritten, so unsent edits survive until they are acknowledged.
    /// </summary>
    public void MergeCatalog(SyncRecord incoming, ClipPayload? payload = null) => Transaction(() =>
    {
        var current = Get(incoming.Metadata.Id);
        // Equal versions pass this check, so re-receiving the same entry refreshes it and keeps
        // its body.
        if (current is not null && incoming.Version.CompareTo(current.Version) < 0) return false;
        if (incoming.Metadata.IsSecret && payload is not null) throw new SyncException("secret_in_ordinary_cache");
        if (!incoming.Metadata.IsSecret && (SecretDetector.Detect(incoming.Metadata.Text) ||
            SecretDetector.Detect(incoming.Metadata.Title) || (payload is not null && SecretDetector.Detect(payload))))
            throw new SyncException("sensitive_content");
        payload ??= current is not null && current.Version == incoming.Version && !current.Metadata.IsSecret && !current.Deleted ? Payload(current) : null;

        var pending = db.Query("SELECT pending FROM records WHERE id=?", incoming.Metadata.Id).FirstOrDefault();
        if (pending is not null && (long)pending[0] == 1) return false;
        Put(incoming, payload, false, change: false);
        return true;
    });
    /// <summary>
    /// Runs after a push. If the item changed locally since it was sent, nothing happens. Otherwise
    /// the host's record replaces the local one, and it keeps the local body only when the host
    /// kept the outgoing version.
    /// </summary>
    public void AcknowledgePush(SyncRecord sent, SyncVersion outgoing, SyncResponse response) => Transaction(() =>
    {
        var current = Get(sent.Metadata.Id);
        if (current is null || current.Version != sent.Version) return false;
        var acknowledged = response.Record ?? throw new SyncException("invalid_response");
        var payload = acknowledged.Version == outgoing && !current.Metadata.IsSecret && !current.Deleted ? Payload(current) : null;
        Put(acknowledged, payload, false, change: false);
        // Clears the outgoing mutation, so the next edit starts a new pending row with a new base.
        db.Query("DELETE FROM desktop_pending WHERE id=?", sent.Metadata.Id);
        return true;
    });

    /// <summary>
    /// Gets or creates the pending row for an item. A created row has no base, which the host
    /// treats as having no ancestor.
    /// </summary>
    public (SyncVersion? BaseVersion, string MutationID) PendingDesktop(string id)
    {
        lock (gate)
        {
            var row = db.Query("SELECT base,mutation FROM desktop_pending WHERE id=?", id).FirstOrDefault();
            if (row is null)
            {
                var generated = Guid.NewGuid().ToString();
                db.Query("INSERT INTO desktop_pending(id,base,mutation) VALUES(?,NULL,?)", id, generated);
                return (null, generated);
            }
            return (row[0] is null ? null : Decode<SyncRecord>(row[0], "desktop-base:" + id).Version, (string)row[1]);
        }
    }

    /// <summary>
    /// The first attempt stores a snapshot as intent and sets attempted to 1. Every retry returns
    /// that same stored intent with the same mutation ID, so the host's receipt check sees an
    /// identical intent hash even if the item was edited meanwhile.
    /// </summary>
    public (SyncRecord Record, SyncVersion? BaseVersion, string MutationId) PrepareDesktop(string id)
    {
        lock (gate)
        {
            var (baseVersion, mutationID) = PendingDesktop(id);
            var pending = db.Query("SELECT attempted,intent FROM desktop_pending WHERE id=?", id).First();
            if ((long)pending[0] == 1 && pending[1] is not null)
                return (Decode<SyncRecord>(pending[1], "desktop-intent:" + id), baseVersion, mutationID);
            var current = Snapshot(id) ?? throw new SyncException("missing_payload");
            db.Query("UPDATE desktop_pending SET attempted=1,intent=? WHERE id=?",
                Encode(current, "desktop-intent:" + id), id);
            return (current, baseVersion, mutationID);
        }
    }

    /// <summary>
    /// Applies the host's authoritative record after a desktop mutation.
    /// </summary>
    public void AcknowledgeDesktop(SyncRecord sent, SyncRecord authoritative) => Transaction(() =>
    {
        var id = sent.Metadata.Id;
        var current = Snapshot(id);
        if (current is null || authoritative.Metadata.Id != id || authoritative.Metadata.IsSecret)
            throw new SyncException("invalid_response");
        // Unchanged since sending: the host's result replaces the local record and the pending row
        // is removed.
        if (current.Version == sent.Version)
        {
            Put(authoritative, authoritative.Payload, false, change: false);
            db.Query("DELETE FROM desktop_pending WHERE id=?", id);
        }
        else
        {
            // Edited meanwhile: a three-way merge uses sent as the ancestor, with the host result
            // and the local edit as its sides. The merged record stays pending, versioned after
            // the host's version, and the pending row is rebased onto the host record with a new
            // mutation ID and attempted reset to 0.
            var resolved = DesktopMerge.Resolve(sent, authoritative, current, "local-conflict-" + Guid.NewGuid());
            var local = resolved.Record with { Version = authoritative.Version.Next(Node) };
            Put(local, local.Payload, true, change: false);
            db.Query("UPDATE desktop_pending SET base=?,mutation=?,attempted=0,intent=NULL WHERE id=?",
                Encode(authoritative, "desktop-base:" + id), Guid.NewGuid().ToString(), id);
            if (resolved.Conflict is not null)
            {
                var conflict = resolved.Conflict with { Version = local.Version.Next(Node) };
                Put(conflict, conflict.Payload, true, change: false);
            }
        }
        return true;
    });

    /// <summary>
    /// Sealed into desktop_receipts. IntentHash lets a replayed mutation ID be checked against the
    /// first request.
    /// </summary>
    private sealed record DesktopReceipt(string ItemID, string? ConflictID, string IntentHash);
    /// <summary>
    /// Host acceptance of a plain push from a peer. Secret items and secret-looking content are
    /// refused as vault changes. It returns false when the incoming version is not strictly newer.
    /// </summary>
    public bool AcceptPush(SyncRecord incoming, string peer)
    {
        ValidateVersion(incoming.Version, peer);
        var meta = incoming.Metadata;
        if (meta.Id.Length is < 1 or > 160 || meta.Title.Length > 300 || !double.IsFinite(meta.Timestamp) || meta.Text.Length > 2_097_152)
            throw new SyncException("invalid_import");
        if (meta.IsSecret || SecretDetector.Detect(meta.Title + "\n" + meta.Text) || (incoming.Payload is not null && SecretDetector.Detect(incoming.Payload)))
            throw new SyncException("vault_changes_require_host");
        return Transaction(() =>
        {
            EnsureOrdinaryBoard(meta.BoardID);
            var current = Get(meta.Id);
            if (current?.Metadata.IsSecret == true) throw new SyncException("vault_changes_require_host");
            if (current is not null && incoming.Version.CompareTo(current.Version) <= 0) return false;
            // For an existing item the stored body is kept and any pushed payload is ignored. A
            // deleted item is read directly, because Payload rejects deleted records.
            var payload = current is null ? incoming.Payload : current.Deleted ? ReadStoredPayload(current.Metadata.Id) : Payload(current);
            if (current is null && !incoming.Deleted)
            {
                if (payload is null) throw new SyncException("missing_payload");
                payload.Validate();
            }

            // A new item takes its text and kind from its own payload. An existing item takes only
            // deleted, title, board and board order. Its version keeps the peer's wall time,
            // raises the counter by one and sets this node. For example, (1000, 3, peer) becomes
            // (1000, 4, Node).
            var newer = current is null ? incoming with
            {
                Metadata = meta with { Text = Wire.Prefix(payload?.Text ?? "", 2048), Kind = payload?.Kind ?? meta.Kind }
            } : current with
            {
                Deleted = incoming.Deleted,
                Version = new(incoming.Version.Wall, incoming.Version.Counter + 1L, Node),
                Metadata = current.Metadata with { Title = meta.Title, BoardID = meta.BoardID, BoardOrder = meta.BoardOrder }
            };
            Put(newer, payload, false);
            return true;
        });
    }
    /// <summary>
    /// Called only after the records row is known to exist. First throws otherwise. The caller must
    /// hold gate.
    /// </summary>
    private ClipPayload? ReadStoredPayload(string id)
    {
        var row = db.Query("SELECT payload FROM records WHERE id=?", id).First();
        return row[0] is null ? null : Decode<ClipPayload>(row[0], "payload:" + id);
    }
    /// <summary>
    /// The version must name the sending peer, have a wall time from 0 to no more than 300,000
    /// ahead of Wire.Milliseconds, and have a counter from 0 to 999,999.
    /// </summary>
    public static void ValidateVersion(SyncVersion version, string peer)
    {
        if (version.Node != peer || version.Wall < 0 || version.Wall > Wire.Milliseconds + 300_000 || version.Counter is < 0 or >= 1_000_000)
            throw new SyncException("invalid_version");
    }

    /// <summary>
    /// Upsert without a lock or transaction of its own. Callers run it inside Transaction.
    /// </summary>
    private void PutBoard(Pinboard board, bool pending) =>
        db.Query("INSERT INTO boards(id,envelope,pending) VALUES(?,?,?) ON CONFLICT(id) DO UPDATE SET envelope=excluded.envelope,pending=excluded.pending",
            board.Id, Encode(board, "board:" + board.Id), pending ? 1 : 0);
    public void SaveBoard(Pinboard board, bool pending) => Transaction(() => { PutBoard(board, pending); return true; });
    public Pinboard NewBoard(string name)
    {
        ValidateBoard(new Pinboard { Name = name });
        // A new board is placed after the existing ones, because its Order is the current board
        // count.
        var board = new Pinboard { Name = name.Trim(), Order = Boards(false).Length }.WithVersion(new(Wire.Milliseconds,0,Node));
        SaveBoard(board, !IsHost);
        return board;
    }
    public Pinboard RenameBoard(Pinboard expected, string name)
    {
        // Validated with the new name. Protected boards cannot be renamed, and the rename needs
        // the version the caller last saw.
        ValidateBoard(expected with { Name = name });
        if (expected.Protected) throw new SyncException("protected_board");
        return Transaction(() =>
        {
            var current = Boards(false).FirstOrDefault(b => b.Id == expected.Id) ?? throw new SyncException("missing_board");
            if (current.Version != expected.Version) throw new SyncException("item_changed");
            var updated = (current with { Name = name.Trim() }).WithVersion(current.Version.Next(Node));
            PutBoard(updated, !IsHost);
            return updated;
        });
    }
    private static void ValidateBoard(Pinboard board)
    {
        if (board.Id.Length is < 1 or > 160 || board.Name.Trim().Length is < 1 or > 100) throw new SyncException("invalid_board");
        if (board.Protected) throw new SyncException("protected_board");
    }
    /// <summary>
    /// A peer cannot create or replace a protected board, and only a strictly newer version is
    /// stored.
    /// </summary>
    public bool AcceptBoard(Pinboard incoming, string peer)
    {
        ValidateBoard(incoming);
        ValidateVersion(incoming.Version, peer);
        return Transaction(() =>
        {
            var current = Boards(false).FirstOrDefault(b => b.Id == incoming.Id);
            if (current?.Protected == true) throw new SyncException("protected_board");
            if (current is not null && incoming.Version.CompareTo(current.Version) <= 0) return false;
            PutBoard(incoming, false);
            return true;
        });
    }
    /// <summary>
    /// Unlike AcceptBoard, a board of equal version is written again. Each board stored this way is
    /// marked not pending.
    /// </summary>
    public void MergeBoards(IEnumerable<Pinboard> incoming) => Transaction(() =>
    {
        foreach (var board in incoming)
        {
            var current = Boards(false).FirstOrDefault(x => x.Id == board.Id);
            if (current is null || current.Version.CompareTo(board.Version) <= 0) PutBoard(board, false);
        }
        return true;
    });
    /// <summary>
    /// If the board changed locally since it was sent, nothing happens. Otherwise the store takes
    /// the host's returned board, or on a plain acceptance keeps the local board with its Node set
    /// to outgoingNode.
    /// </summary>
    public void AcknowledgeBoard(Pinboard sent, SyncResponse response, string outgoingNode) => Transaction(() =>
    {
        var current = Boards(false).FirstOrDefault(b => b.Id == sent.Id);
        if (current?.Version != sent.Version) return false;
        if (response.Board is not null) PutBoard(response.Board, false);
        else if (response.Accepted == true) PutBoard(current with { Node = outgoingNode }, false);
        else throw new SyncException("invalid_response");
        return true;
    });
    public long Cursor
    {
        // Defaults to 0 when no cursor has been stored yet, so the first Page starts from the
        // first change.
        get { lock (gate) { var row = db.Query("SELECT value FROM settings WHERE id='cursor'").FirstOrDefault(); return row is null ? 0 : Decode<long>(row[0], "cursor"); } }
        set { lock (gate) db.Query("INSERT INTO settings(id,value) VALUES('cursor',?) ON CONFLICT(id) DO UPDATE SET value=excluded.value", Encode(value, "cursor")); }
    }
    /// <summary>
    /// Asks for 101 rows so that the 101st only signals that more exist. For example, cursor 40
    /// with 150 later changes returns seq 41 to 140, the next cursor 140 and more set to true. With
    /// no rows, the cursor is returned unchanged.
    /// </summary>
    public SyncPage Page(long cursor)
    {
        lock (gate)
        {
            var rows = db.Query("SELECT seq,id FROM changes WHERE seq>? ORDER BY seq LIMIT 101", cursor);
            // Assumes each logged id still has a records row. Nothing in this class deletes rows
            // from records.
            var records = rows.Take(100).Select(x => Catalog(Get((string)x[1])!) with { Sequence = (long)x[0] }).ToArray();
            var boards = Boards(false);
            return new SyncPage(records, boards, (rows.Take(100).LastOrDefault()?[0] as long?) ?? cursor, rows.Count > 100);
        }
    }
    /// <summary>
    /// Outgoing catalog form: it has no body, and its text is blank for secrets or entries older
    /// than 7,776,000 seconds (90 days). Otherwise it is cut to 2,048 characters.
    /// </summary>
    public static SyncRecord Catalog(SyncRecord record) => record with
    {
        Payload = null,
        Metadata = record.Metadata with { Text = record.Metadata.IsSecret || record.Metadata.Timestamp < Wire.Seconds - 7_776_000 ? "" : Wire.Prefix(record.Metadata.Text, 2048) }
    };
    /// <summary>
    /// Records that could still receive a body: none stored, not pending, not deleted, not secret,
    /// not flagged missing, and within 90 days. Returned in database order.
    /// </summary>
    public SyncRecord[] BodyCandidates(int limit = 32)
    {
        lock (gate) return db.Query("SELECT id,envelope FROM records WHERE payload IS NULL AND pending=0")
            .Select(r => Decode<SyncRecord>(r[1], "record:" + (string)r[0]))
            .Where(r => !r.Deleted && !r.Metadata.IsSecret && !r.Metadata.MissingPayload && r.Metadata.Timestamp >= Wire.Seconds - 7_776_000)
            .Take(limit).ToArray();
    }
    public LibrarySummary Summary()
    {
        var records = Records(false); var boards = Boards(false);
        // The two hashes cover the ordinal-sorted "id\tboard" lines and board ids. Two stores with
        // the same content therefore get equal hashes, whatever order their rows are in.
        return new(records.Length, boards.Length, records.Count(r => r.Metadata.IsSecret), Wire.Hash(string.Join('\n', records.Select(r => r.Metadata.Id + '\t' + r.Metadata.BoardID).Order(StringComparer.Ordinal))),
            Wire.Hash(string.Join('\n', boards.Select(b => b.Id).Order(StringComparer.Ordinal))),
            records.Count(r => !r.Metadata.IsSecret && !r.Metadata.MissingPayload && r.Metadata.Timestamp >= Wire.Seconds - 7_776_000));
    }
    /// <summary>
    /// Takes gate, so disposal waits for any operation in progress.
    /// </summary>
    public void Dispose() { lock (gate) { db.Dispose(); cipher.Dispose(); } }
}

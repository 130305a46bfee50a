/*
 * Resolves a locally edited clipboard record against the current device copy, using the original
 * as the common base. Resolve first settles cases where the two sides already agree or only one
 * side changed. Otherwise it merges Title, BoardID and BoardOrder field by field and takes the
 * payload from whichever side changed it. Any collision goes to Conflicted, which keeps current
 * unchanged and adds the edit as a separate copy under conflictID.
 */
using System.Text.Json;

namespace SecureSync.Core;

/// <summary>Result of resolving an edited record with the current device copy.</summary>
public sealed record DesktopMergeResult(SyncRecord Record, SyncRecord? Conflict = null);

public static class DesktopMerge
{
    /// <summary>
    /// Two nulls count as equal. Parts are paired in order, type lists are compared as sets, and
    /// data entries are matched key by key with byte equality. The count check makes the key sets
    /// identical.
    /// </summary>
    public static bool SamePayload(ClipPayload? a, ClipPayload? b)
    {
        if (a is null || b is null) return a == b;
        return a.Parts.Length == b.Parts.Length && a.Parts.Zip(b.Parts).All(p =>
            p.First.Types.ToHashSet().SetEquals(p.Second.Types) &&
            p.First.DataByType.Count == p.Second.DataByType.Count &&
            p.First.DataByType.All(v => p.Second.DataByType.TryGetValue(v.Key, out var bytes) && bytes.SequenceEqual(v.Value)));
    }

    /// <summary>
    /// Timestamp, Text, Kind and any other metadata are ignored here, so records differing only in
    /// those count as the same.
    /// </summary>
    private static bool Same(SyncRecord a, SyncRecord b) =>
        a.Deleted == b.Deleted && a.Metadata.Title == b.Metadata.Title && a.Metadata.BoardID == b.Metadata.BoardID &&
        a.Metadata.BoardOrder == b.Metadata.BoardOrder && SamePayload(a.Payload, b.Payload);

    /// <summary>Three-way merge while preserving the unchanged original payload blob when editing metadata.</summary>
    public static DesktopMergeResult Resolve(SyncRecord? original, SyncRecord current, SyncRecord incoming, string conflictID)
    {
        // Rejects records for different items and any secret record on either side.
        if (current.Metadata.Id != incoming.Metadata.Id || current.Metadata.IsSecret || incoming.Metadata.IsSecret)
            throw new SyncException("secret_locked");
        // An edit that carries no payload keeps the original blob of the same item, so a
        // metadata-only edit does not count as clearing the content.
        var local = incoming with { Payload = incoming.Payload ?? (original?.Metadata.Id == incoming.Metadata.Id ? original?.Payload : null) };
        // Both sides deleted counts as agreement even if their other fields differ.
        if (Same(local, current) || (local.Deleted && current.Deleted)) return new(current);
        // Without a base for this item there is no way to tell which side changed.
        if (original is null || original.Metadata.Id != current.Metadata.Id) return Conflicted(current, local, conflictID);
        if (Same(local, original)) return new(current);
        if (Same(current, original)) return new(local);
        // A delete on one side against an edit on the other cannot be merged field by field.
        if (local.Deleted != current.Deleted) return Conflicted(current, local, conflictID);

        bool collided = false;
        // Example: before "A", remote "A", edited "B" gives "B". Before "A", remote "C", edited
        // "A" gives "C". Remote "C" with edited "B" sets collided.
        T Field<T>(T before, T remote, T edited)
        {
            if (EqualityComparer<T>.Default.Equals(edited, before)) return remote;
            if (EqualityComparer<T>.Default.Equals(remote, before) || EqualityComparer<T>.Default.Equals(remote, edited)) return edited;
            collided = true;
            return remote;
        }

        // Starting from current keeps its unlisted fields. The timestamp takes the later of the
        // two.
        var metadata = current.Metadata with
        {
            Title = Field(original.Metadata.Title, current.Metadata.Title, local.Metadata.Title),
            BoardID = Field(original.Metadata.BoardID, current.Metadata.BoardID, local.Metadata.BoardID),
            BoardOrder = Field(original.Metadata.BoardOrder, current.Metadata.BoardOrder, local.Metadata.BoardOrder),
            Timestamp = Math.Max(current.Metadata.Timestamp, local.Metadata.Timestamp),
        };
        var payload = current.Payload;
        if (!SamePayload(local.Payload, original.Payload))
        {
            // Uses the same rule as Field, applied to the whole payload.
            if (SamePayload(current.Payload, original.Payload) || SamePayload(current.Payload, local.Payload)) payload = local.Payload;
            else collided = true;
        }
        if (collided) return Conflicted(current, local, conflictID);
        // Text and Kind follow the chosen payload. Without a payload, current's values stay.
        if (payload is not null) metadata = metadata with { Text = payload.Text, Kind = payload.Kind, MissingPayload = false };
        return new(current with { Metadata = metadata, Payload = payload });
    }

    /// <summary>
    /// The copy is undeleted and takes the new id. Its title is prefixed and capped at 300 through
    /// Wire.Prefix, and MissingPayload is set when it has no payload.
    /// </summary>
    private static DesktopMergeResult Conflicted(SyncRecord current, SyncRecord local, string conflictID) =>
        new(current, local with
        {
            Deleted = false,
            Metadata = local.Metadata with
            {
                Id = conflictID,
                Title = Wire.Prefix("競合コピー · " + local.Metadata.Title, 300),
                Text = local.Payload?.Text ?? local.Metadata.Text,
                Kind = local.Payload?.Kind ?? local.Metadata.Kind,
                MissingPayload = local.Payload is null,
            },
        });
}

/*
 * Runs two groups of peer merge scenarios and reports each result through the caller's check
 * delegate; reject receives an action that is expected to fail. Dictionary has two NameDictionary
 * instances learn one rule, swap sharing snapshots, and then replays stale, stopped and duplicate
 * snapshots. Desktop builds a host and a client ClipStore under the given root, each with a fresh
 * random 32-byte key. The client prepares desktop intents, and the host applies them through
 * DesktopMutation. The steps in each method build on state left by earlier steps, so reordering
 * them changes what later checks see.
 */
using SecureSync.Core;
namespace SecureSync.Core;

/// <summary>
/// Checks of how peers' changes merge: the shared dictionary, and desktop mutations on the host.
/// </summary>
internal static class MergeChecks
{
    internal static void Dictionary(Action<bool, string> check)
    {
        // Both dictionaries learn this same rule object, so their Learned entries share one Id and
        // the merges combine them rather than adding a second rule.
        var rule = new ReplacementRule("Claudecode", "Claude Code");
        var left = new NameDictionary();
        var right = new NameDictionary();
        // Left holds sources left-one and shared, and right holds shared and right-one, so the
        // union has three distinct sources: the overlapping shared is counted once.
        left.LearnCorrection(rule, "left-one");
        left.LearnCorrection(rule, "shared");
        right.LearnCorrection(rule, "shared");
        right.LearnCorrection(rule, "right-one");
        // The merge runs in both directions so each side ends up with the full union, and the
        // check expects three sources to be enough for Preview to apply the rule.
        left.MergeShared(right.SharingSnapshot());
        right.MergeShared(left.SharingSnapshot());
        check(
            left.Learned.Single().Sources.Count == 3 &&
            right.Learned.Single().Sources.Count == 3 &&
            left.Preview("Claudecode").Converted == "Claude Code",
            "shared dictionary unions independent evidence and promotes at threshold");

        // Captures the promoted, unstopped state before the stop, for replaying later as stale
        // evidence.
        var thresholdSnapshot = Wire.Clone(left.SharingSnapshot());
        // The second argument true stops learning; further down, false resumes it.
        left.StopLearning(rule.Id, true);
        var stopped = Wire.Clone(left.SharingSnapshot());
        // A stale automatic promotion may arrive after the manual stop. Its higher
        // promotion revision must not silently restore learned behaviour.
        var laterPromotion = thresholdSnapshot with
        {
            Rules = thresholdSnapshot.Rules.Select(sharedRule => sharedRule with
            {
                Revision = stopped.Rules.Single().Revision.Next("automatic-peer"),
                Reason = "automatic",
            }).ToArray()
        };
        // Left gets the stale promotion and right gets the stop snapshot, so both paths to the
        // stopped state are checked.
        left.MergeShared(laterPromotion);
        right.MergeShared(stopped);
        check(
            left.Learned.Single().Stopped &&
            right.Learned.Single().Stopped &&
            left.Preview("Claudecode").Converted == "Claudecode",
            "manual stop defeats later automatic promotion on both peers");
        // Resuming on left produces a snapshot newer than stopped, which right must adopt.
        left.StopLearning(rule.Id, false);
        right.MergeShared(left.SharingSnapshot());
        check(
            !right.Learned.Single().Stopped &&
            right.Preview("Claudecode").Converted == "Claude Code",
            "explicit manual resume propagates after stop");
        // The stopped snapshot is older than the resume, so replaying it must leave the rule
        // active.
        right.MergeShared(stopped);
        check(
            right.Preview("Claudecode").Converted == "Claude Code",
            "delayed stopped snapshot cannot erase a newer manual resume");

        // Merging the same threshold snapshot twice must leave the source count at three, not six.
        var replay = new NameDictionary();
        replay.MergeShared(thresholdSnapshot);
        replay.MergeShared(thresholdSnapshot);
        check(
            replay.Learned.Single().Sources.Count == 3,
            "dictionary evidence replay is idempotent");

        var original = new NameDictionary();
        // After the header row, one row has an empty target and three rows share the source 同名,
        // two of them identical. The check expects three rows to survive export, and Preview to
        // apply the empty-target deletion while leaving the competing 同名 candidates unchanged.
        original.ImportCSV(System.Text.Encoding.UTF8.GetBytes(
            "置換前,置換後\n削除語,\n同名,候補一\n同名,候補二\n同名,候補一"));
        var peer = new NameDictionary();
        peer.MergeShared(original.SharingSnapshot());
        check(
            ReplacementCSV.Decode(peer.ExportCSV()).Length == 3 &&
            peer.Preview("削除語同名").Converted == "同名",
            "shared CSV retains empty target and competing candidates while deduplicating exact rows");
    }

    internal static void Desktop(
        string root,
        Action<bool, string> check,
        Action<Action, string> reject)
    {
        // The final constructor argument is true for the host and false for the client.
        using var host = new ClipStore(Path.Combine(root, "desktop-host"),
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32), "fixture-host", true);
        using var client = new ClipStore(Path.Combine(root, "desktop-client"),
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(32), "fixture-peer", false);

        // Captures text on the host and merges that snapshot into the client catalog, so both
        // stores start from the same base version.
        SyncRecord Seed(string text)
        {
            var captured = host.Capture(ClipPayload.TextPayload(text), "fixture", "initial", null);
            var seed = host.Snapshot(captured.Metadata.Id);
            client.MergeCatalog(seed, seed.Payload);
            return seed;
        }

        var general = Seed("base body");
        // The client changes only the title and the host changes only the body, so a three-way
        // merge against BaseVersion can take each side's field without a conflict.
        client.UpdateMetadata(client.Get(general.Metadata.Id), "client title", null, false, false);
        var intent = client.PrepareDesktop(general.Metadata.Id);
        host.Edit(host.Get(general.Metadata.Id), ClipPayload.TextPayload("host body"));
        var merged = host.DesktopMutation(intent.Record, intent.BaseVersion, intent.MutationId, client.Node);
        check(
            merged.Conflict == null &&
            merged.Saved.Metadata.Title == "client title" &&
            merged.Saved.Payload.Text == "host body",
            "desktop three-way merge combines independent title and body edits");
        // The same record, base and mutation ID sent a second time must yield the same version and
        // conflict, not a new revision.
        var replay = host.DesktopMutation(
            intent.Record, intent.BaseVersion, intent.MutationId, client.Node);
        check(
            replay.Saved.Version == merged.Saved.Version && replay.Conflict == merged.Conflict,
            "same desktop mutation replay returns unchanged authoritative revision");
        // Reusing a mutation ID with a different title must throw.
        reject(() => host.DesktopMutation(
            intent.Record with { Metadata = intent.Record.Metadata with { Title = "changed replay" } },
            intent.BaseVersion, intent.MutationId, client.Node),
            "same mutation ID rejects different intent");
        // The intent is not yet acknowledged, so PrepareDesktop hands back the same pending
        // intent. Wire.Encode compares its bytes to show the later edit did not alter it.
        client.UpdateMetadata(client.Get(general.Metadata.Id), "later local title", null, false, false);
        var rebased = client.PrepareDesktop(general.Metadata.Id);
        check(
            rebased.MutationId == intent.MutationId &&
            rebased.BaseVersion == intent.BaseVersion &&
            Wire.Encode(rebased.Record).SequenceEqual(Wire.Encode(intent.Record)),
            "unacknowledged desktop intent remains immutable after another local edit");
        // The acknowledgement gives the client the authoritative saved record. The next prepare
        // builds on that version with a fresh mutation ID, keeping the local title and the host
        // body.
        client.AcknowledgeDesktop(intent.Record, merged.Saved);
        rebased = client.PrepareDesktop(general.Metadata.Id);
        check(
            rebased.BaseVersion == merged.Saved.Version &&
            rebased.MutationId != intent.MutationId &&
            rebased.Record.Metadata.Title == "later local title" &&
            rebased.Record.Payload.Text == "host body",
            "desktop ACK rebases subsequent local edit onto authoritative body with new mutation ID");
        var rebasedResult = host.DesktopMutation(
            rebased.Record, rebased.BaseVersion, rebased.MutationId, client.Node);
        // After this exact acknowledgement the check expects Records(true) on the client to be
        // empty.
        client.AcknowledgeDesktop(rebased.Record, rebasedResult.Saved);
        check(
            client.Records(true).Length == 0 &&
            host.Snapshot(general.Metadata.Id).Metadata.Title == "later local title",
            "rebased desktop edit converges and clears pending state after exact ACK");

        // Both sides edit the body here, so the merge cannot combine them. The host keeps its own
        // body and stores the client's body as a separate record whose id is returned in Conflict.
        var conflict = Seed("conflict base");
        client.Edit(client.Get(conflict.Metadata.Id), ClipPayload.TextPayload("client conflict body"));
        var conflictIntent = client.PrepareDesktop(conflict.Metadata.Id);
        host.Edit(host.Get(conflict.Metadata.Id), ClipPayload.TextPayload("host conflict body"));
        var conflictResult = host.DesktopMutation(
            conflictIntent.Record, conflictIntent.BaseVersion, conflictIntent.MutationId, client.Node);
        check(
            conflictResult.Conflict != null &&
            conflictResult.Saved.Payload.Text == "host conflict body" &&
            host.Snapshot(conflictResult.Conflict).Payload.Text == "client conflict body",
            "concurrent body edits preserve host body and a separate client conflict copy");
        // The record count taken before the replay shows that replaying a conflicting mutation
        // adds no second copy.
        var conflictRecords = host.Records(false).Length;
        var conflictReplay = host.DesktopMutation(
            conflictIntent.Record, conflictIntent.BaseVersion, conflictIntent.MutationId, client.Node);
        check(
            conflictReplay.Conflict == conflictResult.Conflict &&
            host.Records(false).Length == conflictRecords,
            "conflicting mutation replay creates no additional conflict copy");

        // A concurrent delete must not discard the other side's edit. Test both peers
        // as the deleting side rather than only one topological orientation.
        foreach (var hostDeletes in new[] { true, false })
        {
            // Each pass seeds a fresh record, so the two orientations do not affect each other.
            var seed = Seed("deletion base");
            if (hostDeletes)
            {
                client.Edit(client.Get(seed.Metadata.Id), ClipPayload.TextPayload("client survives deletion"));
                // The last argument true marks the record deleted.
                host.UpdateMetadata(host.Get(seed.Metadata.Id), null, null, false, true);
            }
            else
            {
                client.UpdateMetadata(client.Get(seed.Metadata.Id), null, null, false, true);
                host.Edit(host.Get(seed.Metadata.Id), ClipPayload.TextPayload("host survives deletion"));
            }
            var deletionIntent = client.PrepareDesktop(seed.Metadata.Id);
            var result = host.DesktopMutation(
                deletionIntent.Record, deletionIntent.BaseVersion, deletionIntent.MutationId, client.Node);
            // When there is no conflict copy, survivor is null and the check fails. When the
            // client deleted, the copy holds the base text the client last saw, and the host edit
            // stays live.
            var survivor = result.Conflict == null ? null : host.Snapshot(result.Conflict);
            check(
                result.Saved.Deleted == hostDeletes &&
                survivor != null &&
                !survivor.Deleted &&
                survivor.Payload.Text == (hostDeletes ? "client survives deletion" : "deletion base"),
                hostDeletes
                    ? "host delete versus client edit preserves edited body as live conflict copy"
                    : "client delete versus host edit preserves host edit and deletion-side base copy");
        }
    }
}

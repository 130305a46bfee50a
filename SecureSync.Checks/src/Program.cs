/*
 * Runs an ordered self-check of SecureSync.Core: the name dictionary and CSV rules, learned
 * corrections, Jev answer validation, wire encoding and framing, the encrypted clip store, host
 * protocol authorization with vault consent, client-side merging, and a TLS end-to-end sync. Each
 * passing check appends its name to one list. The first failure throws into the outer catch, which
 * prints a JSON error to stderr and sets exit code 1. Later checks reuse state from earlier ones
 * (the host store, peer registry, pairing ticket, saved items and peer grants), so reordering them
 * changes what is tested. `--dictionary-only` stops after the dictionary checks, and
 * `--fixture-host <dir>` serves a seeded host instead of testing.
 */
using SecureSync.Core;
using System.Buffers.Binary;
using System.Security.Authentication;
using System.Net.Security;
using System.Text;
using System.Text.Json;
using static SecureSync.Core.MergeChecks;
using static SecureSync.Core.Wire;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal class Program
{
    static async Task Main(string[] args)
    {
        // Check names in the order they passed; the count becomes the printed Passed value.
        var checks = new List<string>();
        // The name is recorded only after success, so a false value aborts all remaining checks.
        void Assert(bool value, string name) { if (!value) throw new Exception("FAILED: " + name); checks.Add(name); }
        // Passes only when the action throws SyncException. Any other exception reaches the outer
        // catch, and normal completion is a failure.
        void Try(Action action, string name)
        {
            try { action(); }
            catch (SyncException) { checks.Add(name); return; }
            // Reached only when the action returned without throwing.
            throw new Exception("FAILED: " + name);
        }
        try
        {
            var names = new NameDictionary();
            // The second call repeats an alias from the same source "one". The assertion requires
            // each entry to still hold one observation and stay unconfirmed.
            names.Observe(new[] { "クロードコード", "Claude Code" }, "one");
            names.Observe(new[] { "クロードコード" }, "one");
            Assert(names.Entries.All(e => !e.Confirmed && e.Observations.Count == 1), "name observations are idempotent and tentative");
            // Confirming under one canonical name merges the observed entries: afterwards there is
            // exactly one entry, and search matches across alias forms.
            names.Confirm("canonical", "Claude Code", new[] { "クロードコード", "Claudecode" }, true);
            Assert(names.Entries.Count == 1 && names.Matches("クロードコード 設定", "Claude Codeの設定"), "confirmed aliases combine observations and expand search");
            // The bare alias is replaced, while the backtick span and the URL keep their original
            // spelling.
            Assert(names.Preview("Claudecode `Claudecode` https://example.com/Claudecode").Converted == "Claude Code `Claudecode` https://example.com/Claudecode", "name replacement protects code and URLs");
            // An alias already confirmed for "Claude Code" cannot be confirmed for a second
            // canonical name.
            Try(() => names.Confirm("other", "OtherName", new[] { "クロードコード" }, true), "ambiguous confirmed alias rejected");

            // Header plus three rows: one with an empty target and two with the same source but
            // different targets. There is no trailing newline, so export must reproduce that
            // exactly.
            var csv = Encoding.UTF8.GetBytes("置換前,置換後\n削る語,\n同名,候補一\n同名,候補二");
            var richNames = new NameDictionary();
            richNames.ImportCSV(csv);
            // Importing the same bytes twice must not add rows; the count stays 3.
            richNames.ImportCSV(csv);
            Assert(richNames.CsvRules.Count == 3 && richNames.ExportCSV().AsSpan().SequenceEqual(csv), "two column CSV preserves empty targets and conflicting rows");
            // "削る語" maps to an empty target and is deleted. "同名" has two conflicting targets and
            // is left unchanged, so the result is "同名".
            Assert(richNames.Preview("削る語同名").Converted == "同名", "empty replacement applied while ambiguous source is preserved");
            var learned = new NameDictionary();
            var learnedRule = new ReplacementRule("Claudecode", "ClaudeCode");
            // Three corrections from only two distinct items ("one" twice, "two") leave the
            // learned rule inactive.
            foreach (var item in new[] { "one", "one", "two" }) learned.LearnCorrection(learnedRule, item);
            Assert(!learned.Learned[0].Active, "automatic dictionary promotion needs independent correction evidence");
            // A third distinct item activates the rule, so Preview now applies it.
            learned.LearnCorrection(learnedRule, "three");
            Assert(learned.Preview("Claudecode").Converted == "ClaudeCode", "repeated correction grows the exportable dictionary automatically");
            // Disabling by Id reverts Preview to the input, while Learned[0] stays addressable.
            learned.StopLearning(learned.Learned[0].Id, true);
            Assert(learned.Preview("Claudecode").Converted == "Claudecode", "learned rules can be disabled without deleting evidence");
            // With the public-input flag false, Name must throw SyncException.
            Try(() => JevJudgment.Name("クロードコード", new[] { names.Entries[0] }, false), "Jev requires explicit public input scope");
            var jevInput = JevJudgment.Name("クロードコード", new[] { names.Entries[0] }, true);
            // A typed choice answer whose probabilities sum to 1.0 (0.8 + 0.2) and whose
            // confidence is 0.7.
            var goodJev = Encoding.UTF8.GetBytes("{\"model\":\"jev-1.13.0\",\"answers\":{\"name\":{\"type\":\"choice\",\"choice\":\"c0\",\"probabilities\":{\"c0\":0.8,\"none\":0.2},\"confidence\":0.7}}}");
            Assert(JevJudgment.Validate(goodJev, jevInput).Answers["name"].Choice == "c0", "Jev typed choice contract accepted");
            // Replacing 0.8 with 1.8 makes the distribution sum to 2.0, which Validate must
            // reject.
            Try(() => JevJudgment.Validate(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(goodJev).Replace("0.8", "1.8")), jevInput), "invalid Jev probability distribution rejected");
            // Any set value, even an empty one, enables the round trip on that path.
            var dictionaryValidation = Environment.GetEnvironmentVariable("SECURESYNC_DICTIONARY_CSV_VALIDATION");
            if (dictionaryValidation is not null)
            {
                // 利用者が明示した CSV だけを読む。
                // ファイル内容はログへ出さず、読み込み直後と書き出し直後を厳密に比較する。
                var source = File.ReadAllBytes(dictionaryValidation);
                var validated = new NameDictionary();
                validated.ImportCSV(source);
                // Export must be byte-identical to the file that was read.
                Assert(validated.ExportCSV().AsSpan().SequenceEqual(source), "explicit user CSV round trip; contents not logged");
            }
            // The statically imported Dictionary helper receives Assert, so its checks land in the
            // same list.
            Dictionary(Assert);
            if (args.Contains("--dictionary-only"))
            {
                // SecretRead is a fixed false in every JSON report this program prints.
                Console.WriteLine(JsonSerializer.Serialize(new
                {
                    Passed = checks.Count,
                    Checks = checks,
                    UserValidation = dictionaryValidation is not null,
                    SecretRead = false
                }));
                return;
            }

            // A fresh directory per run. It is not deleted, and its path is printed so the stores
            // can be inspected.
            string directory = Path.Combine(Path.GetTempPath(), $"securesync-windows-checks-{Guid.NewGuid()}");
            Directory.CreateDirectory(directory);
            // The statically imported Desktop helper shares the directory and both check helpers.
            Desktop(directory, Assert, Try);
            // One random 32-byte key shared by the host store and the peer registry; every other
            // store gets its own key.
            byte[] key = RandomNumberGenerator.GetBytes(32);
            using var host = new ClipStore(Path.Combine(directory, "host"), key, "windows", true);
            using var peers = new PeerRegistry(Path.Combine(directory, "host"), key);
            using var certificateKey = RSA.Create(2048);
            var request = new CertificateRequest("CN=SecureSync fixture", certificateKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Validity starts five minutes in the past and lasts one day.
            using var owner = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(1));
            var pkcs12 = owner.Export(X509ContentType.Pfx);
            // Reloads the PFX so the certificate carries its private key. Windows uses the user
            // key set; other platforms use ephemeral keys.
            using var ownerWithPrivateKey = X509CertificateLoader.LoadPkcs12(pkcs12, null,
                OperatingSystem.IsWindows() ? X509KeyStorageFlags.UserKeySet : X509KeyStorageFlags.EphemeralKeySet);
            // Zeroes the exported PFX bytes once they are loaded.
            CryptographicOperations.ZeroMemory(pkcs12);
            // Every later Request authenticates with this ticket's PeerID and Token.
            var ticket = peers.Add("fixture iPhone", "127.0.0.1", 43220, ownerWithPrivateKey);

            if (args.Length == 2 && args[0] == "--fixture-host")
            {
                // macOS reports unsupported and exits with 2 without starting a host.
                if (OperatingSystem.IsMacOS())
                {
                    Console.WriteLine("{\"status\":\"unsupported-platform\",\"reason\":\"Run the TLS 1.3 fixture host on Windows or Linux.\"}");
                    Environment.ExitCode = 2;
                    return;
                }
                string output = Path.GetFullPath(args[1]);
                Directory.CreateDirectory(output);
                // Seeds one ordinary item and one protected item.
                host.Capture(ClipPayload.TextPayload("Windowsホストの合成メモ"), "fixture", "Windows fixture");
                host.AddProtectedMetadata("fixture-secret", "合成保護項目");
                // The consent callback always throws, so vault requests in this mode always fail.
                var hostProtocol = new HostProtocol(host, peers, (_, _, _) => throw new SyncException("fixture_vault_locked"));
                await using var hostService = new HostServer(ownerWithPrivateKey, hostProtocol, 43222);
                hostService.Start();
                // The ticket file advertises port 43222, where the server listens, instead of the
                // 43220 it was created with.
                File.WriteAllBytes(Path.Combine(output, "fixture.sspair"), Encode(ticket with { Port = 43222 }));
                Console.WriteLine("Fixture TLS 1.3 host ready on 43222; no real data.");
                // Keeps the host up for ten minutes; disposal of hostService then stops it.
                await Task.Delay(TimeSpan.FromMinutes(10));
                return;
            }

            // Shared by the consent callback and the checks below: consentCalls counts
            // invocations, deny simulates the owner refusing, and revokeDuringConsent revokes the
            // peer from inside the callback before a value is returned.
            int consentCalls = 0;
            bool deny = false;
            bool revokeDuringConsent = false;
            var service = new HostProtocol(host, peers, (peer, r, ct) =>
            {
                consentCalls++;
                if (deny) throw new SyncException("authentication_cancelled");
                if (revokeDuringConsent) peers.Update(ticket.PeerID, allow: false, revoked: true);
                return Task.FromResult(ClipPayload.TextPayload("fixture-protected-value"));
            });
            // Every call goes to the in-process service as the ticket's peer, with no network
            // involved.
            Task<SyncResponse> Request(string method, SyncRecord? record = null, string? id = null, Pinboard? board = null, bool? secrets = null, string[]? ids = null)
                => service.Respond(new SyncRequest { Method = method, PeerID = ticket.PeerID, Token = ticket.Token, Record = record, ItemID = id, Board = board, IncludeSecrets = secrets, ItemIDs = ids });

            // Equal wall time (10) and counter (1) are ordered by node id, so "a" sorts before
            // "b".
            Assert(new SyncVersion(10, 1, "a").CompareTo(new SyncVersion(10, 1, "b")) < 0, "HLC node tie ordering");
            // The wall time is 1000 ms ahead of now, so Next keeps it and raises the counter from
            // 5 to 6.
            Assert(new SyncVersion((Milliseconds + 1000), 5, "a").Next("b").Counter == 6, "HLC clock rollback increments counter");
            // The unmodified ticket must validate; a throw here aborts the run.
            ticket.Validate();
            // A digest of 64 zeros cannot match the certificate in the ticket.
            Try(() => (ticket with { CertificateSHA256 = new string('0', 64) }).Validate(), "pairing certificate digest mismatch rejected");
            Try(() => (ticket with { Host = "file:///etc/passwd" }).Validate(), "non-host pairing rejected");
            var original = new SyncRecord { Payload = ClipPayload.TextPayload("日本語\n🙂"), Metadata = new ClipMetadata { BoardID = "board-a" } };
            byte[] jsonBytes = Encode(original);
            // The encoded JSON must spell the key "boardID".
            Assert(Encoding.UTF8.GetString(jsonBytes).Contains("\"boardID\""), "Swift acronym field naming matches");
            // Text containing a newline and an emoji must survive encode and decode.
            Assert(Decode<SyncRecord>(jsonBytes).Payload!.Text == "日本語\n🙂", "UTF8 payload base64 round trip");
            using var memory = new MemoryStream();
            await Frames.Write(memory, jsonBytes);
            // Rewinds the stream, because Write leaves it positioned at the end.
            memory.Position = 0;
            byte[] framed = await Frames.Read(memory);
            Assert(framed.SequenceEqual(jsonBytes), "network frame round trip");
            var oversized = new byte[4];
            // The 4-byte big-endian header claims MaxFrame + 1 bytes and no body follows. The
            // check expects SyncException rather than EndOfStreamException, so the limit must be
            // enforced on the header alone.
            BinaryPrimitives.WriteInt32BigEndian(oversized, MaxFrame + 1);
            try { await Frames.Read(new MemoryStream(oversized)); throw new Exception("oversize accepted"); }
            catch (SyncException) { checks.Add("oversize frame rejected before allocation"); }
            // The header promises 4 bytes but only 1 follows, which must surface as
            // EndOfStreamException.
            try { await Frames.Read(new MemoryStream(new byte[] { 0, 0, 0, 4, 1 })); throw new Exception("truncated accepted"); }
            catch (EndOfStreamException) { checks.Add("truncated frame rejected"); }
            var unauth = await service.Respond(new SyncRequest { Method = "pull", PeerID = ticket.PeerID, Token = "wrong" });
            Assert(!unauth.Ok, "unauthenticated catalogue rejected");

            var body = ClipPayload.TextPayload("合成データだけで検証します。");
            var saved = host.Capture(body, "fixture");
            Assert(host.Payload(saved)!.Text == body.Text, "local ordinary content round trip");
            // Scans every file in the host directory for the body's UTF-8 bytes; no file may
            // contain them.
            Assert(!Directory.GetFiles(Path.Combine(directory, "host")).Any(p => File.ReadAllBytes(p).AsSpan().IndexOf(Encoding.UTF8.GetBytes(body.Text)) >= 0), "ordinary body absent from database and WAL plaintext");
            var edit = host.Edit(saved, ClipPayload.TextPayload("更新後の本文"));
            // `saved` is now older than `edit`, so editing from it must throw.
            Try(() => host.Edit(saved, body), "stale editor rejected without replacing content");
            Assert(host.Payload(edit)!.Text == "更新後の本文", "rejected edit preserves newest body");
            // A payload made of one PNG part is refused by Edit.
            Try(() => host.Edit(edit, new ClipPayload { Parts = new[] { new ClipboardPart { Types = new[] { "public.png" }, DataByType = new() { ["public.png"] = new byte[] { 1, 2, 3 } } } } }), "text editor rejects binary payload replacement");
            // A separate store with its own key and node merges a record with the same id but
            // different text. Neither store's body may leak into the other.
            using (var secondApp = new ClipStore(Path.Combine(directory, "second-host-cache"), RandomNumberGenerator.GetBytes(32), "second-peer", false))
            {
                secondApp.MergeCatalog(saved with { Metadata = saved.Metadata with { Text = "別ホストの本文" } }, ClipPayload.TextPayload("別ホストの本文"));
                Assert(secondApp.Payload(secondApp.Get(saved.Metadata.Id))!.Text != "更新後の本文"
                       && host.Payload(edit)!.Text == "更新後の本文", "same item IDs remain isolated in different host profiles");
            }
            var secret = host.AddProtectedMetadata("fixture-secret", "テストキー");
            Try(() => host.Payload(secret), "ordinary payload path cannot read vault");
            Try(() => host.Edit(secret, body), "ordinary editor cannot modify vault");
            // The prefix followed by 32 'Q' characters must be refused by Capture.
            Try(() => host.Capture(ClipPayload.TextPayload("api_key=" + new string('Q', 32)), "fixture"), "detected key cannot enter ordinary store");

            // Targets the "api" board through a peer push.
            var badBoard = saved with { Metadata = saved.Metadata with { Id = "fixture-bad-board", BoardID = "api" }, Payload = body, Version = new SyncVersion(Milliseconds, 0, ticket.PeerID) };
            var boardRejected = await Request("push", badBoard);
            Assert(!boardRejected.Ok, "ordinary content cannot be pushed into API board");
            var phoneNote = new SyncRecord
            {
                Metadata = new ClipMetadata { Id = "fixture-phone-note", Text = body.Text },
                Payload = body,
                Version = new SyncVersion(Milliseconds, 0, ticket.PeerID)
            };
            var phonePush = await Request("push", phoneNote);
            Assert(phonePush.Accepted == true, "iPhone-compatible new note push accepted");
            // Resending the same record is still Ok but reports Accepted == false.
            Assert((await Request("push", phoneNote)).Accepted == false, "duplicate note push idempotent");
            // The host edits the body after the phone's push.
            var hostEdit = host.Edit(host.Get(phoneNote.Metadata.Id)!, ClipPayload.TextPayload("ホストで編集した最新版"));
            var metadataOnly = phoneNote with
            {
                Metadata = phoneNote.Metadata with { Title = "phone label" },
                Version = hostEdit.Version.Next(ticket.PeerID)
            };
            var remoteMetaResponse = await Request("push", metadataOnly);
            // The host answers with a version different from the one pushed.
            Assert(remoteMetaResponse.Ok && remoteMetaResponse.Record!.Version != metadataOnly.Version, "metadata push gets authoritative new revision");
            // The body stays the host edit even though the pushed record carried the old text.
            Assert(host.Payload(remoteMetaResponse.Record)!.Text == "ホストで編集した最新版", "mobile stale body never overwrites host edit");
            // Edits against the exact latest revision succeed.
            var compatibleEdit = await Request("editText", remoteMetaResponse.Record! with { Payload = ClipPayload.TextPayload("Windows companion edit") });
            Assert(compatibleEdit.Ok && host.Payload(compatibleEdit.Record!)!.Text == "Windows companion edit", "companion explicit edit protocol updates exact revision");
            // Reusing the now-superseded revision fails.
            Assert(!(await Request("editText", remoteMetaResponse.Record! with { Payload = body })).Ok, "network stale editor rejected");
            var secretRequest = await Request("payload", id: secret.Metadata.Id, secrets: true);
            // The peer has not been granted yet, so the consent callback is never reached
            // (consentCalls stays 0).
            Assert(!secretRequest.Ok && consentCalls == 0, "ungranted peer cannot trigger vault prompt");
            var batchOrdinary = await Request("bodies", ids: new[] { saved.Metadata.Id, secret.Metadata.Id });
            // The secret record comes back with a null Payload and no consent call.
            Assert(batchOrdinary.Ok && batchOrdinary.Records.Single(r => r.Metadata.IsSecret).Payload is null && consentCalls == 0, "ordinary batch excludes all secret bodies");
            // Repeating the same id in one batch is rejected.
            Assert(!(await Request("bodies", ids: new[] { saved.Metadata.Id, saved.Metadata.Id })).Ok, "duplicate body requests rejected");
            // Grants the peer, making the consent callback reachable from here on.
            peers.Update(ticket.PeerID, allow: true, revoked: false);
            deny = true;
            Assert(!(await Request("payload", id: secret.Metadata.Id, secrets: true)).Ok, "denied owner consent cannot return secret");
            deny = false;
            var authorized = await Request("payload", id: secret.Metadata.Id, secrets: true);
            // The secret text appears only in the response Payload; the returned Record has a null
            // Payload.
            Assert(authorized.Ok && authorized.Payload!.Text == "fixture-protected-value" && authorized.Record!.Payload is null, "authorized vault request returns body only in protected response");
            // The client store uses the ticket's peer id as its node id.
            using var app = new ClipStore(Path.Combine(directory, "client"), RandomNumberGenerator.GetBytes(32), ticket.PeerID, false);
            foreach (var r in host.Page(0).Records) app.MergeCatalog(r);
            app.MergeBoards(host.Boards(false));
            // Page 0 must hold every host record in this data set for the counts to match.
            Assert(app.Records(false).Length == host.Records(false).Length, "mobile-shaped page catalog imported");
            // A secret record cannot be merged together with a body.
            Try(() => app.MergeCatalog(secret, body), "secret body cannot be smuggled into client ordinary cache");
            var remote = host.Get(saved.Metadata.Id)!;
            app.MergeCatalog(remote, host.Payload(remote));
            var localEdit = app.UpdateMetadata(remote, "pending change");
            // Re-merges the older catalog entry after a local metadata edit; the pending title
            // must survive.
            app.MergeCatalog(remote);
            Assert(app.Get(remote.Metadata.Id)!.Metadata.Title == "pending change", "delayed catalog cannot erase pending local edit");
            var newerLocal = app.UpdateMetadata(localEdit, "newer pending");
            // The ACK names localEdit's version, which newerLocal has already superseded, so
            // newerLocal must remain.
            app.AcknowledgePush(localEdit, localEdit.Version, new SyncResponse { Record = remote });
            Assert(app.Get(remote.Metadata.Id)!.Version == newerLocal.Version, "stale ACK cannot clear a newer pending revision");
            var newBoard = app.NewBoard("調査メモ");
            var boardCreated = await Request("board", board: newBoard);
            Assert(boardCreated.Ok && boardCreated.Board!.Name == "調査メモ", "board creation interoperates with mobile format");
            // Records the host's answer for the new board before renaming it locally.
            app.AcknowledgeBoard(newBoard, boardCreated, ticket.PeerID);
            var localBoard = app.RenameBoard(app.Boards(false).First(b => b.Id == newBoard.Id), "新しい名前");
            // A catalog entry holding the pre-rename board must not undo the pending rename.
            app.MergeBoards(new[] { newBoard });
            Assert(app.Boards(false).First(b => b.Id == newBoard.Id).Name == localBoard.Name, "delayed board catalog preserves rename");
            var apiTamper = newBoard with { Id = "api", Name = "普通に変更" };
            Assert(!(await Request("board", board: apiTamper)).Ok, "remote peer cannot rename API board");
            // The surrounding spaces must not let the reserved "api" name through.
            Try(() => app.NewBoard(" api "), "reserved API board cannot be created by companion");
            var oldNote = host.Capture(ClipPayload.TextPayload("古いメモ"), "fixture");
            // Timestamp 0 makes the item old, and its version moves past the host copy.
            var oldCatalogue = oldNote with { Metadata = oldNote.Metadata with { Timestamp = 0 }, Version = oldNote.Version.Next("windows") };
            // Catalog produces the text-free form of the record that is merged here.
            app.MergeCatalog(ClipStore.Catalog(oldCatalogue));
            Assert(app.Get(oldNote.Metadata.Id)!.Metadata.Text == "", "old ordinary catalogue omits text");
            // BodyCandidates(32) must not queue the old item for body fetching.
            Assert(!app.BodyCandidates(32).Any(r => r.Metadata.Id == oldNote.Metadata.Id), "old record not automatically fetched in mobile cache queue");
            // Exactly one protected item was added on this path, at the earlier
            // AddProtectedMetadata call.
            Assert(host.Summary().Secrets == 1, "library summary counts secret metadata without reading vault");
            // From here the callback revokes the peer before returning the secret value.
            revokeDuringConsent = true;
            var revoked = await Request("payload", id: secret.Metadata.Id, secrets: true);
            Assert(!revoked.Ok && revoked.Payload is null, "revocation while consent is pending prevents disclosure");
            // The revocation persists, so even ping fails afterwards.
            Assert(!(await Request("ping")).Ok, "revoked peer cannot reconnect");

            // Ends as "not-run", "platform-not-supported" or "passed"; only "passed" leaves the
            // exit code at 0.
            string networkState = "not-run";
            if (OperatingSystem.IsMacOS())
            {
                networkState = "platform-not-supported";
            }
            else
            {
            try
            {
                // A second pairing, because the first ticket's peer was revoked above. Its port is
                // replaced once the server is bound.
                var pairing = peers.Add("fixture network", "127.0.0.1", 43220, ownerWithPrivateKey);
                // Serves the same in-process service on loopback; port 0 leaves the choice of port
                // to the server, and it is read back from Port.
                await using var hostService = new HostServer(ownerWithPrivateKey, service, 0, System.Net.IPAddress.Loopback);
                hostService.Start();
                pairing = pairing with { Port = hostService.Port };
                var response = await new SyncClient(pairing).Request(new SyncRequest { Method = "summary" });
                // The summary's Items count must equal the host's record count.
                Assert(response.Summary!.Items == host.Records(false).Length, "TLS 1.3 pinned framed RPC end-to-end");
                // Clearing CertificateDER leaves only the wrong digest, so the handshake must fail
                // with AuthenticationException.
                try { await new SyncClient(pairing with { CertificateSHA256 = new string('a', 64), CertificateDER = null }).Request(new SyncRequest { Method = "ping" }); throw new Exception("bad pin accepted"); }
                catch (AuthenticationException) { checks.Add("TLS wrong certificate pin rejected"); }
                using var replica = new ClipStore(Path.Combine(directory, "replica"), RandomNumberGenerator.GetBytes(32), pairing.PeerID, false);
                // A full sync into an empty replica must copy every record and the bodies.
                await new SyncEngine(replica, pairing).Run();
                Assert(replica.Records(false).Length == host.Records(false).Length, "host to companion catalog and bodies sync end-to-end");
                Assert(replica.Payload(replica.Get(saved.Metadata.Id)!)!.Text == host.Payload(host.Get(saved.Metadata.Id)!)!.Text, "synced body equals authoritative host body");
                var mergeBase = host.Capture(ClipPayload.TextPayload("network merge base"), "fixture", "network initial");
                await new SyncEngine(replica, pairing).Run();
                // The client changes the title while the host changes the body of the same item.
                replica.UpdateMetadata(replica.Get(mergeBase.Metadata.Id)!, "network client title");
                host.Edit(host.Get(mergeBase.Metadata.Id)!, ClipPayload.TextPayload("network host body"));
                var hostTerms = host.LoadNames();
                hostTerms.ImportCSV(Encoding.UTF8.GetBytes("置換前,置換後\nホスト用語,正式用語"));
                host.SaveNames(hostTerms);
                var clientTerms = replica.LoadNames();
                clientTerms.ImportCSV(Encoding.UTF8.GetBytes("置換前,置換後\nクライアント用語,統一用語"));
                replica.SaveNames(clientTerms);
                await new SyncEngine(replica, pairing).Run();
                // After a sync both changes must survive on each side, and the replica's
                // Records(true) must be empty.
                Assert(host.Get(mergeBase.Metadata.Id)!.Metadata.Title == "network client title"
                       && replica.Payload(replica.Get(mergeBase.Metadata.Id)!)!.Text == "network host body"
                       && replica.Records(true).Length == 0, "TLS sync engine uses desktop three-way merge and clears acknowledged intent");
                // Each side's saved dictionary rule must reach the other side through the sync.
                Assert(host.LoadNames().Preview("クライアント用語").Converted == "統一用語"
                       && replica.LoadNames().Preview("ホスト用語").Converted == "正式用語", "TLS sync engine exchanges shared dictionary rules in both directions");
                networkState = "passed";
            }
            catch (PlatformNotSupportedException) { networkState = "platform-not-supported"; }
            catch (AuthenticationException ex) when (ex.InnerException is PlatformNotSupportedException) { networkState = "platform-not-supported"; }
            }

            // The full report goes to stdout, including the temporary directory path.
            Console.WriteLine(JsonSerializer.Serialize(new { Passed = checks.Count, Checks = checks, Network = networkState, Directory = directory, SecretRead = false }, new JsonSerializerOptions { WriteIndented = true }));
            if (networkState != "passed") Environment.ExitCode = 2; // 未実行/非対応を成功扱いにしない
        }
        catch (Exception error)
        {
            // Reports only the exception type and the first six stack lines, never the message.
            Console.Error.WriteLine(JsonSerializer.Serialize(new { Status = "failed", Type = error.GetType().FullName, Stack = error.StackTrace?.Split('\n').Take(6).ToArray(), SecretRead = false }));
            Environment.ExitCode = 1;
        }
    }
}

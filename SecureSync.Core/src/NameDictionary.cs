/*
 * Keeps a per-user dictionary of name spellings and uses it to rewrite and search text.
 * Replacement rules come from imported CSV, from confirmed entries (alias to canonical), from
 * learned corrections and from shared records that sync between devices. `ActiveRules` combines
 * these sources, and `Shared` entries carry enabled flags and revisions that `MergeShared`
 * reconciles. Each mutating method ends with `Quarantine`, which deactivates learned rules whose
 * source spelling is ambiguous. `Preview`, `ExpandedTerms` and `SearchPredicate` read only the
 * combined rule set.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace SecureSync.Core;
public sealed class NameDictionary {
  public int Version { get; set; } = 1;
  public List<NameEntry> Entries { get; set; } = [];
  public List<ReplacementRule> CsvRules { get; set; } = [];
  public List<LearnedReplacement> Learned { get; set; } = [];
  public List<SharedReplacement> Shared { get; set; } = [];
  /// <summary>
  /// Identifies this dictionary as the author of revisions it creates in `SetShared`. Each new
  /// instance gets a fresh value.
  /// </summary>
  public string Origin { get; set; } = Guid.NewGuid().ToString();
  /// <summary>
  /// Concatenates all rule sources, so duplicates can appear. The final filter lets a disabled
  /// shared record veto the same rule id coming from any other source.
  /// </summary>
  [System.Text.Json.Serialization.JsonIgnore] public IEnumerable<ReplacementRule> ActiveRules => CsvRules.Concat(Entries.Where(e => e.Confirmed).SelectMany(e => e.Aliases.Select(a => new ReplacementRule(a, e.Canonical)))).Concat(Learned.Where(l => l.Active && !l.Stopped).Select(l => l.Rule)).Concat(Shared.Where(r => r.Enabled).Select(r => r.Rule)).Where(r => Shared.FirstOrDefault(s => s.Rule.Id == r.Id)?.Enabled != false);
  /// <summary>
  /// An automatic update never re-enables a rule that is currently disabled, so only a manual call
  /// can undo a user's disable. Every other call replaces the record and advances its revision for
  /// this origin.
  /// </summary>
  void SetShared(ReplacementRule rule, bool enabled, bool automatic = false) { var index = Shared.FindIndex(s => s.Rule.Id == rule.Id); if (index >= 0) { if (automatic && !Shared[index].Enabled) return; Shared[index] = new(rule, enabled, Shared[index].Revision.Next(Origin), automatic ? "automatic" : "manual"); return; } Shared.Add(new(rule, enabled, new SyncVersion(0, 0, Origin).Next(Origin), automatic ? "automatic" : "manual")); }
  /// <summary>
  /// Active rules without a shared record are added as enabled with a "legacy" revision. Rules or
  /// learned items whose text trips `SecretDetector` are dropped from the snapshot.
  /// </summary>
  public SharedDictionary SharingSnapshot() { var rules = Shared.ToList(); var present = rules.Select(r => r.Rule.Id).ToHashSet(); foreach (var rule in ActiveRules) if (present.Add(rule.Id)) rules.Add(new(rule, true, new(0, 0, "legacy"))); return new(rules.Where(r => !SecretDetector.Detect(r.Rule.Original + " " + r.Rule.Replacement)).ToArray(), Learned.Where(l => !SecretDetector.Detect(l.Rule.Original + " " + l.Rule.Replacement)).ToArray()); }
  /// <summary>
  /// For a rule already held locally, a manual disable beats an automatic enable. An automatic
  /// local enable yields to an incoming disable; otherwise the newer revision wins. Equal revisions
  /// stay enabled only if both sides are. Unknown learned items arrive inactive, and known ones
  /// union their sources. Each learned item then follows its shared record. A repeated correction
  /// with no record activates once it has three sources.
  /// </summary>
  public void MergeShared(SharedDictionary incoming) { incoming.Validate(); foreach (var item in incoming.Rules) { var index = Shared.FindIndex(s => s.Rule.Id == item.Rule.Id); if (index < 0) { Shared.Add(item); continue; } var local = Shared[index]; if (!local.Enabled && item.Enabled && item.Reason == "automatic") continue; if ((!item.Enabled && local.Enabled && local.Reason == "automatic") || local.Revision.CompareTo(item.Revision) < 0) Shared[index] = item; else if (local.Revision == item.Revision) Shared[index] = local with { Enabled = local.Enabled && item.Enabled }; } foreach (var item in incoming.Learned) { var local = Learned.FirstOrDefault(l => l.Id == item.Id); if (local is null) { var copy = Wire.Clone(item); copy.Active = false; Learned.Add(copy); } else { local.Sources = local.Sources.Concat(item.Sources).Distinct().Order().ToList(); } } foreach (var item in Learned) { var shared = Shared.FirstOrDefault(s => s.Rule.Id == item.Id); if (shared is not null) { item.Stopped = !shared.Enabled; item.Active = shared.Enabled; } else if (item.Method == "repeated-correction" && item.Sources.Count >= 3 && !item.Stopped) { item.Active = true; SetShared(item.Rule, true, true); } } Quarantine(); }
  /// <summary>
  /// Sources are hashed and counted once each. Calling this with sources A, A, B and C activates
  /// the rule on C, the third distinct source, and shares it automatically. A stopped rule never
  /// reactivates here.
  /// </summary>
  public void LearnCorrection(ReplacementRule rule, string sourceID) { if (rule.Original.Length is 0 || rule.Replacement.Length is 0 || SecretDetector.Detect(rule.Original + " " + rule.Replacement)) return; var learned = Learned.FirstOrDefault(l => l.Rule == rule); if (learned is null) { learned = new() { Rule = rule }; Learned.Add(learned); } var source = Wire.Hash(sourceID); if (!learned.Sources.Contains(source)) learned.Sources.Add(source); if (!learned.Stopped && learned.Sources.Count >= 3 && !learned.Active) { learned.Active = true; SetShared(rule, true, true); } Quarantine(); }
  public bool LearnJev(string observedID, string targetID, double probability, double runnerUp, string model) {
    var observed = Entries.FirstOrDefault(e => e.Id == observedID); var target = Entries.FirstOrDefault(e => e.Id == targetID);
    // Every guard returns false without changes: wrong model string, missing entries, an observed
    // term already confirmed, a target not confirmed, a non-public term, or an alias the target
    // rejected.
    if (model != "jev-1.13.0" || observed is null || target is null || observed.Confirmed || !observed.PublicTerm || !target.Confirmed || !target.PublicTerm || target.RejectedAliases.Contains(Key(observed.Canonical)) || !DictionaryLearning.AllowJev(probability, runnerUp, observed.Observations.Count)) return false;
    var rule = new ReplacementRule(observed.Canonical, target.Canonical);
    // A rule that was already learned is never relearned, even if it is stopped.
    if (Learned.Any(l => l.Rule == rule)) return false;
    var learned = new LearnedReplacement { Rule = rule, Sources = observed.Observations.ToList(), Active = true, Method = "jev", Model = model, Probability = probability };
    // The result reflects `Quarantine`, so it is false when the new rule's source turned out
    // ambiguous.
    Learned.Add(learned); SetShared(rule, true, true); Quarantine(); return learned.Active;
  }
  /// <summary>
  /// Stopped learned rules are left out of the ambiguity check, but active CSV rules and confirmed
  /// aliases count. Only the learned flag changes; shared records keep their state.
  /// </summary>
  void Quarantine() { var ambiguous = ReplacementCSV.AmbiguousSources(CsvRules.Concat(Learned.Where(l => !l.Stopped).Select(l => l.Rule)).Concat(Entries.Where(e => e.Confirmed).SelectMany(e => e.Aliases.Select(a => new ReplacementRule(a, e.Canonical))))); foreach (var learned in Learned.Where(l => ambiguous.Contains(Key(l.Rule.Original)))) learned.Active = false; }
  /// <summary>
  /// Resuming restores activity only with at least three sources. The change is recorded as manual.
  /// </summary>
  public void StopLearning(string id, bool stopped) { var learned = Learned.FirstOrDefault(l => l.Id == id); if (learned is null) return; learned.Stopped = stopped; learned.Active = !stopped && learned.Sources.Count >= 3; SetShared(learned.Rule, learned.Active); Quarantine(); }
  /// <summary>
  /// Looks the rule up in the snapshot so active rules with no shared record yet can still be
  /// toggled. A secret-flagged rule is not found, so nothing happens.
  /// </summary>
  public void SetRuleEnabled(string id, bool enabled) { var rule = SharingSnapshot().Rules.FirstOrDefault(r => r.Rule.Id == id)?.Rule; if (rule is null) return; SetShared(rule, enabled); var learned = Learned.FirstOrDefault(l => l.Id == id); if (learned is not null) { learned.Stopped = !enabled; learned.Active = enabled; } Quarantine(); }
  /// <summary>
  /// Gives the comparison key used everywhere. It trims, applies NFKC, lowercases, and shifts
  /// hiragana to katakana by 0x60, so 'あ' (U+3042) becomes 'ア' (U+30A2).
  /// </summary>
  public static string Key(string s) => new(s.Trim().Normalize(NormalizationForm.FormKC).ToLowerInvariant().Select(c => c is >= 'ぁ' and <= 'ゖ' ? (char)(c + 0x60) : c).ToArray());
  /// <summary>文章からユーザーが確認する候補を抽出する。個人情報・秘密情報の自動登録は行わない。</summary>
  public void Observe(IEnumerable<string> names, string sourceID) {
    var source = Wire.Hash(sourceID);
    // Distinct here is exact after trimming; case and kana variants merge in the key lookup below.
    foreach (var name in names.Select(s => s.Trim()).Distinct().Where(s => s.Length is >= 2 and <= 100 && !s.Contains('@') && !s.Contains("://") && !SecretDetector.Detect(s))) {
      // A name matching an existing canonical or alias adds to that entry. Otherwise it starts a
      // new unconfirmed entry.
      var entry = Entries.FirstOrDefault(e => Key(e.Canonical) == Key(name) || e.Aliases.Any(a => Key(a) == Key(name))); if (entry is null) { entry = new() { Canonical = name }; Entries.Add(entry); }
      if (!entry.Observations.Contains(source)) entry.Observations.Add(source);
    }
  }
  public void Confirm(string id, string canonical, IEnumerable<string> aliases, bool publicTerm) {
    // Aliases equal in key to the canonical are dropped. Sorting gives a stable stored order.
    canonical = canonical.Trim(); var values = aliases.Select(s => s.Trim()).Where(s => s.Length > 0 && Key(s) != Key(canonical)).Distinct().Order().ToList();
    if (canonical.Length is < 1 or > 100 || values.Count > 100 || values.Append(canonical).Any(s => s.Length > 100 || SecretDetector.Detect(s))) throw new SyncException("正式表記と別表記は100文字以内で入力してください。認証情報は登録できません。");
    var keys = values.Append(canonical).Select(Key).ToHashSet();
    // One key may belong to only one confirmed entry, the canonical included.
    if (Entries.Any(e => e.Id != id && e.Confirmed && e.Aliases.Append(e.Canonical).Any(a => keys.Contains(Key(a))))) throw new SyncException("同じ表記が別の確定語に登録されています。");
    var previous = Entries.FirstOrDefault(e => e.Id == id);
    // When the canonical changes, every old alias rule is disabled. Otherwise only aliases that
    // were removed are disabled.
    if (previous is not null) foreach (var alias in previous.Aliases.Where(a => previous.Canonical != canonical || !values.Contains(a))) SetShared(new(alias, previous.Canonical), false);
    foreach (var alias in values) SetShared(new(alias, canonical), true);
    // Unconfirmed entries sharing any key are absorbed: their observations move here and the
    // entries are deleted below.
    var merged = Entries.Where(e => !e.Confirmed && e.Aliases.Append(e.Canonical).Any(a => keys.Contains(Key(a)))).ToArray();
    var entry = Entries.FirstOrDefault(e => e.Id == id); if (entry is null) { entry = new() { Id = id }; Entries.Add(entry); }
    entry.Canonical = canonical; entry.Aliases = values; entry.Confirmed = true; entry.PublicTerm = publicTerm;
    entry.Observations = entry.Observations.Concat(merged.SelectMany(e => e.Observations)).Distinct().Order().ToList();
    // A spelling the user now confirms is no longer rejected.
    entry.RejectedAliases.RemoveAll(keys.Contains);
    Entries.RemoveAll(e => e.Id != id && merged.Any(m => m.Id == e.Id));
  }
  /// <summary>
  /// Finds every canonical the query spells or maps to, then returns all spellings pointing there.
  /// With JS→JavaScript and ジャバスクリプト→JavaScript, "js" yields JS, JavaScript, ジャバスクリプト and js.
  /// </summary>
  public string[] ExpandedTerms(string query) { var key = Key(query); var destinations = ActiveRules.Where(r => r.Replacement.Length > 0 && (Key(r.Original) == key || Key(r.Replacement) == key)).Select(r => Key(r.Replacement)).ToHashSet(); return ActiveRules.Where(r => destinations.Contains(Key(r.Replacement))).SelectMany(r => new[] { r.Original, r.Replacement }).Append(query).Distinct().ToArray(); }
  /// <summary>本文検索用。語句を辞書表記へ展開し、複数語検索ではすべての語についていずれかの表記を含むかを判定する。</summary>
  public Func<string, bool> SearchPredicate(string query) { if (string.IsNullOrWhiteSpace(query)) return _ => true; var whole = ExpandedTerms(query); var tokens = query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(ExpandedTerms).ToArray(); return text => whole.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase)) || tokens.All(group => group.Any(t => text.Contains(t, StringComparison.OrdinalIgnoreCase))); }
  /// <summary>
  /// Rebuilds the expansion on every call.
  /// </summary>
  public bool Matches(string query, string text) => SearchPredicate(query)(text);
  /// <summary>
  /// Only rules not already held are added, each enabled as a manual share.
  /// </summary>
  public void ImportCSV(byte[] data) { foreach (var rule in ReplacementCSV.Decode(data)) if (CsvRules.Contains(rule) is false) { CsvRules.Add(rule); SetShared(rule, true); } Quarantine(); }
  /// <summary>
  /// Disabled shared rules are excluded because they are absent from `ActiveRules`.
  /// </summary>
  public byte[] ExportCSV() => ReplacementCSV.Encode(ActiveRules.Distinct().ToArray());
  /// <summary>確認表示用。元の本文は変更せず、辞書で変換した文字列を返す。</summary>
  public NamePreview Preview(string text) { if (SecretDetector.Detect(text)) return new(text, text, Array.Empty<NameReplacement>());
    // Wraps each active rule as a single-alias entry so the replacement keeps the rule id.
    var entries = ActiveRules.Select(r => new NameEntry { Id = r.Id, Canonical = r.Replacement, Aliases = [r.Original], Confirmed = true }).ToArray();
    // Code fences, inline code, URLs and email-like spans are protected from replacement. Each
    // regex times out after one second.
    var ambiguous = ReplacementCSV.AmbiguousSources(entries.SelectMany(e => e.Aliases.Select(a => new ReplacementRule(a, e.Canonical)))); var candidates = Regex.Matches(text, @"(?s)```.*?```|`[^`\n]*`|https?://[^\s]+|[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}", RegexOptions.None, TimeSpan.FromSeconds(1)).Cast<Match>().ToArray(); var matches = new List<(int index, int length, NameEntry entry)>();
    // ASCII aliases need non-word neighbours, so "JS" skips "JSON". Matches are taken left to
    // right, longest first at the same start, and overlaps are dropped. Of ジャバ and ジャバスクリプト at one
    // index, the longer wins.
    foreach (var entry in entries) foreach (var alias in entry.Aliases.Where(a => !ambiguous.Contains(Key(a)) && !entry.RejectedAliases.Contains(Key(a)))) { var pattern = Regex.Escape(alias); if (alias.All(char.IsAscii)) pattern = @"(?<![A-Za-z0-9_])" + pattern + @"(?![A-Za-z0-9_])"; foreach (Match match in Regex.Matches(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1))) if (candidates.Any(p => p.Index < match.Index + match.Length && match.Index < p.Index + p.Length) is false) matches.Add((match.Index, match.Length, entry)); } var selected = new List<(int index, int length, NameEntry entry)>(); var end = 0; foreach (var match in matches.OrderBy(h => h.index).ThenByDescending(h => h.length)) if (match.index >= end) { selected.Add(match); end = match.index + match.length; }
    // Applied from the end so earlier indices stay valid.
    var result = new System.Text.StringBuilder(text); foreach (var h in selected.AsEnumerable().Reverse()) { result.Remove(h.index, h.length); result.Insert(h.index, h.entry.Canonical); }
    return new(text, result.ToString(), selected.Select(h => new NameReplacement(text.Substring(h.index, h.length), h.entry.Canonical, h.entry.Id)).ToArray()); }
  /// <summary>
  /// Scans a prefix of at most 4000 characters for katakana runs and up to three capitalized words.
  /// Returns at most 40 distinct candidates, or none if secrets appear.
  /// </summary>
  public static string[] ExtractNames(string text) => SecretDetector.Detect(text) ? Array.Empty<string>() : Regex.Matches(Wire.Prefix(text, 4000), @"[ァ-ヶー]{3,40}|\b[A-Z][A-Za-z0-9+.-]{2,40}(?: [A-Z][A-Za-z0-9+.-]{1,30}){0,2}\b", RegexOptions.None, TimeSpan.FromSeconds(1)).Select(m => m.Value).Distinct().Take(40).ToArray();
}

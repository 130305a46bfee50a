/*
 * Builds the dictionary dialog's layout once, then rebuilds the candidate and learned-rule lists
 * from workspace.Names in Refresh. Every button goes through Act, which turns a failure into a
 * message box and then refreshes, so the lists follow each change. Row handlers capture an entry's
 * Id rather than the entry, and look up the current state when clicked. The preview box and CSV
 * export skip the refresh because they change nothing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using SecureSync.Core;

namespace SecureSync.Windows;

/// <summary>
/// The 「辞書と検索」 dialog: name candidates to confirm, learned rules, CSV, a conversion preview
/// and the Jev key and automatic judgment. Every change is saved through workspace.SaveNames().
/// </summary>
internal sealed class IntelligenceWindow : Window
{
    private readonly Workspace workspace;
    private readonly StackPanel candidates = new(), learned = new();
    private readonly TextBlock jevStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    public IntelligenceWindow(Window owner, Workspace workspace)
    {
        this.workspace = workspace;
        Owner = owner; Title = "辞書と検索"; Width = 760; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        FontFamily = owner.FontFamily; FontSize = 14; Background = owner.Background;
        SourceInitialized += (_, _) => DesktopInterop.CaptureProtection(this, false);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(Heading("確認待ちの候補"));
        panel.Children.Add(new TextBlock { Text = "正式表記と別表記（「、」区切り）を確かめて確定します。公開語として確認した候補は、Jevの自動判定の対象になります。", TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(candidates);
        panel.Children.Add(Heading("学習した置換"));
        panel.Children.Add(learned);
        panel.Children.Add(Heading("CSV（置換前,置換後）"));
        var csv = new StackPanel { Orientation = Orientation.Horizontal };
        csv.Children.Add(MainWindow.Button("CSVを読み込む", (_, _) => ImportCSV()));
        csv.Children.Add(MainWindow.Button("CSVを書き出す", (_, _) => ExportCSV()));
        panel.Children.Add(csv);
        panel.Children.Add(Heading("変換の確認"));
        var input = new TextBox { AcceptsReturn = true, Height = 80, TextWrapping = TextWrapping.Wrap };
        var output = new TextBox { IsReadOnly = true, Height = 80, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
        // Runs on each keystroke with refresh: false, because Refresh recreates the candidate rows
        // from stored values and would discard text typed but not yet confirmed.
        input.TextChanged += (_, _) => Act(() => output.Text = workspace.Names.Preview(input.Text).Converted, refresh: false);
        panel.Children.Add(input);
        panel.Children.Add(output);
        panel.Children.Add(Heading("Jevによる自動判定"));
        var key = new PasswordBox { Margin = new Thickness(0, 4, 0, 4) };
        System.Windows.Automation.AutomationProperties.SetName(key, "JevのAPIキー");
        panel.Children.Add(key);
        var jev = new StackPanel { Orientation = Orientation.Horizontal };
        jev.Children.Add(MainWindow.Button("APIキーを保存", (_, _) => Act(() =>
        {
            // An empty box saves nothing and leaves any stored key file as it is.
            if (key.Password.Length == 0) return;
            var bytes = Encoding.UTF8.GetBytes(key.Password);
            // The finally zeroes the UTF-8 copy even when Protection.Write throws.
            try { Protection.Write(Path.Combine(workspace.Root, "jev-api-key.bin"), bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
            // Reached only after a successful write; on failure Act shows the message and the box
            // keeps the key for a retry.
            key.Clear();
        })));
        jev.Children.Add(MainWindow.Button("自動判定を開始", (_, _) => Act(workspace.EnableAutomatic)));
        jev.Children.Add(MainWindow.Button("自動判定を停止", (_, _) => Act(workspace.StopAutomatic)));
        panel.Children.Add(jev);
        panel.Children.Add(jevStatus);
        Content = new ScrollViewer { Content = panel };
        Refresh();
    }

    private static TextBlock Heading(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 6) };

    /// <summary>Runs a change; a SyncException's message is shown as it is.</summary>
    private void Act(Action action, bool refresh = true)
    {
        // A SyncException's message is shown as is, and any other exception shows only its type
        // name.
        try { action(); }
        catch (SyncException failure) { MessageBox.Show(this, failure.Message, "辞書と検索"); }
        catch (Exception failure) { MessageBox.Show(this, "操作できませんでした。（詳細：" + failure.GetType().Name + "）", "辞書と検索"); }
        // Runs after a failure too, so the lists show whatever state the failed action left.
        if (refresh) Refresh();
    }

    private void Refresh()
    {
        var names = workspace.Names;
        candidates.Children.Clear();
        // Only unconfirmed entries appear, most observed first, at most 100. OrderByDescending is
        // stable, so ties keep dictionary order.
        foreach (var entry in names.Entries.Where(e => !e.Confirmed).OrderByDescending(e => e.Observations.Count).Take(100))
        {
            // Copied into a local so each row's handlers use their own entry's Id after the loop
            // has moved on.
            var id = entry.Id;
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 4) };
            var canonical = new TextBox { Text = entry.Canonical, Width = 180, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center };
            var aliases = new TextBox { Text = string.Join("、", entry.Aliases), Width = 200, Margin = new Thickness(4), VerticalContentAlignment = VerticalAlignment.Center, ToolTip = "別表記（「、」区切り）" };
            var publicTerm = new CheckBox { Content = "公開語", IsChecked = entry.PublicTerm, Margin = new Thickness(4), VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(new TextBlock { Text = entry.Observations.Count + "件", Width = 48, VerticalAlignment = VerticalAlignment.Center });
            row.Children.Add(canonical);
            row.Children.Add(aliases);
            row.Children.Add(publicTerm);
            row.Children.Add(MainWindow.Button("確定", (_, _) => Act(() =>
            {
                // Aliases split on either separator, trimmed, with empties dropped, so "クロード、
                // claude,," gives ["クロード", "claude"].
                workspace.Names.Confirm(id, canonical.Text, aliases.Text.Split(['、', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries), publicTerm.IsChecked == true);
                workspace.SaveNames();
            })));
            // Entries already marked public get no button.
            if (!entry.PublicTerm)
                row.Children.Add(MainWindow.Button("公開語として確認", (_, _) => Act(() =>
                {
                    // The entry is looked up again because it may have been confirmed or removed
                    // since this row was built; the click then does nothing.
                    if (workspace.Names.Entries.FirstOrDefault(e => e.Id == id && !e.Confirmed) is not { } current) return;
                    current.PublicTerm = true;
                    workspace.SaveNames();
                })));
            candidates.Children.Add(row);
        }
        if (candidates.Children.Count == 0) candidates.Children.Add(new TextBlock { Text = "確認待ちの候補はありません。" });
        learned.Children.Clear();
        foreach (var rule in names.Learned)
        {
            var id = rule.Id;
            // The state is captured at build time. The toggle sends its opposite, and Act's
            // refresh rebuilds the button with the new label.
            var stopped = rule.Stopped;
            var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var toggle = MainWindow.Button(stopped ? "再開" : "停止", (_, _) => Act(() => { workspace.Names.StopLearning(id, !stopped); workspace.SaveNames(); }));
            DockPanel.SetDock(toggle, Dock.Right);
            row.Children.Add(toggle);
            row.Children.Add(new TextBlock
            {
                Text = rule.Rule.Original + " → " + rule.Rule.Replacement + "（" + rule.Sources.Count + "件・" + (stopped ? "停止中" : rule.Active ? "使用中" : "保留中") + (rule.Method == "jev" ? "・Jev" : "") + "）",
                TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center
            });
            learned.Children.Add(row);
        }
        if (learned.Children.Count == 0) learned.Children.Add(new TextBlock { Text = "学習した置換はまだありません。" });
        // AutomaticStatus is appended directly after the on/off sentence.
        jevStatus.Text = (workspace.AutomaticJev ? "自動判定は有効です。" : "自動判定は停止中です。") + workspace.AutomaticStatus;
    }

    private void ImportCSV()
    {
        var file = new OpenFileDialog { Filter = "CSV|*.csv" };
        // A cancelled dialog returns without touching the dictionary.
        if (file.ShowDialog(this) != true) return;
        // The whole file is handed to ImportCSV as bytes and the dictionary is saved only if the
        // import does not throw.
        Act(() => { workspace.Names.ImportCSV(File.ReadAllBytes(file.FileName)); workspace.SaveNames(); });
    }

    private void ExportCSV()
    {
        var file = new SaveFileDialog { FileName = "SecureSync辞書.csv", Filter = "CSV|*.csv" };
        if (file.ShowDialog(this) != true) return;
        // Export reads the dictionary without changing it, so nothing needs refreshing.
        Act(() => File.WriteAllBytes(file.FileName, workspace.Names.ExportCSV()), refresh: false);
    }
}

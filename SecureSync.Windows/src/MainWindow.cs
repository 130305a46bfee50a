/*
 * Runs the clipboard-history window of the app: a bottom-docked shelf of cards drawn from the
 * workspace store, board filters, a search box and a host picker. OnLoaded hooks the window
 * procedure for the global hotkey, clipboard notifications and tilt-wheel scrolling, then starts
 * the tray icon, timers and first sync. Copied content reaches the store through Hook, the
 * captureTimer debounce and CaptureClipboard. User actions run through Run, which shares the busy
 * flag with the silent sync so only one operation runs at a time. Closing only hides the window;
 * Exit is the path that tears everything down.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using SecureSync.Core;

namespace SecureSync.Windows;

internal sealed partial class MainWindow : Window
{
    /// <summary>
    /// Holds store, settings, vault, sync engine and server; Store can be replaced by Switch or
    /// ImportHost, which is why several methods capture it and later compare references.
    /// </summary>
    private readonly Workspace workspace = new();
    /// <summary>
    /// Cancelled once in Exit; network requests, consent prompts, sync runs and the pending secret
    /// clear all take its token so they stop at shutdown.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Bound as the shelf's ItemsSource; RefreshCards clears and refills it on every redraw instead
    /// of updating cards in place.
    /// </summary>
    private readonly ObservableCollection<Card> cards = [];
    /// <summary>
    /// Single selection because copy, edit and the context menu all act on the one SelectedItem.
    /// </summary>
    private readonly ListBox shelf = new() { SelectionMode = SelectionMode.Single };
    private readonly TextBox search = new() { Width = 220 };
    private readonly ComboBox hosts = new() { MinWidth = 240 };
    private readonly WrapPanel boards = new();
    private readonly TextBlock status = new();
    private readonly Button hostButton = new();
    /// <summary>
    /// Stays collapsed until CheckForUpdate finds a newer version in the manifest.
    /// </summary>
    private readonly Button updateButton = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(4) };
    private static readonly Brush Surface = Brushes.White, BackgroundBrush = new SolidColorBrush(Color.FromRgb(242, 245, 249)), Primary = new SolidColorBrush(Color.FromRgb(32, 93, 194));
    /// <summary>
    /// Set only by CheckForUpdate, after the page address passed its host check; until then the
    /// update button click does nothing.
    /// </summary>
    private string? updatePage;
    /// <summary>
    /// syncTimer drives periodic sync or redraw; captureTimer is a 150 ms debounce that Hook
    /// restarts on every clipboard change, so a burst of updates leads to one capture once the
    /// clipboard settles.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer syncTimer = new() { Interval = TimeSpan.FromSeconds(15) }, captureTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private System.Windows.Forms.NotifyIcon? tray;
    private HwndSource? source;
    /// <summary>
    /// Window handle taken in OnLoaded; the hotkey, clipboard listener and ShowShelf's monitor
    /// lookup depend on it being set first.
    /// </summary>
    private nint handle;
    /// <summary>
    /// closing lets Exit get past the hide-on-close handler; refreshing mutes the host picker while
    /// Refresh refills it; busy is the single-operation gate; capturing stops CaptureClipboard from
    /// overlapping itself.
    /// </summary>
    private bool closing, refreshing, busy, capturing;
    /// <summary>
    /// Clipboard sequence number right after the app's own copy or clear; Hook and CaptureClipboard
    /// skip that number so the app does not record its own writes.
    /// </summary>
    private uint ownClipboard;
    /// <summary>
    /// Sequence number of a secret copy that may still be on the clipboard, or null; ClearSecret
    /// and Exit clear the clipboard only while the sequence still matches.
    /// </summary>
    private uint? protectedClipboardSequence;
    /// <summary>
    /// lastDigest holds the hash of the last stored capture, so copying identical content twice in
    /// a row stores one record; boardID null means every board is shown.
    /// </summary>
    private string lastDigest = "", boardID;
    /// <summary>
    /// Filled lazily by ShelfScroller once the shelf template has produced its ScrollViewer.
    /// </summary>
    private ScrollViewer? shelfScroller;

    public MainWindow()
    {
        // Everything is wired here but nothing touches Win32 yet; handle-based setup waits for
        // OnLoaded.
        Title = "SecureSync";
        Height = 440; MinHeight = 380; Width = 1100; MinWidth = 640;
        Background = BackgroundBrush; Foreground = new SolidColorBrush(Color.FromRgb(30, 40, 55));
        FontFamily = new FontFamily("Yu Gothic UI");
        FontSize = 14;
        Icon = BitmapFrame.Create(new Uri("pack://application:,,,/AppIcon.png"));
        Content = Layout();
        Loaded += OnLoaded;
        // Unless Exit has set closing, a close request is cancelled and the window hidden, so the
        // title-bar close button leaves the app running in the tray.
        Closing += (_, e) => { if (!closing) { e.Cancel = true; Hide(); } };
        PreviewKeyDown += OnKey;
        PreviewMouseWheel += OnWheel;
        // Each keystroke reruns the full filter over the store.
        search.TextChanged += (_, _) => RefreshCards();
        // Ignored while Refresh is setting the selection or another operation is running; a real
        // switch clears the board filter before redrawing.
        hosts.SelectionChanged += async (_, _) =>
        { if (!refreshing && !busy && hosts.SelectedItem is HostChoice choice) await Run(async () => { await workspace.Switch(choice.Id); boardID = null; Refresh(); }); };
        // Stopped first so the one-shot debounce does not fire again while the capture is awaited.
        captureTimer.Tick += async (_, _) => { captureTimer.Stop(); await CaptureClipboard(); };
        // Skipped while busy; a client pulls silently each tick, while the host has nothing to
        // pull and only redraws when visible so changes made by peers appear.
        syncTimer.Tick += async (_, _) =>
        { if (busy) return; if (!workspace.IsHost) await Synchronize(true); else if (IsVisible) Refresh(); };
    }

    /// <summary>
    /// Shared button factory; the automation name repeats the label so assistive tools announce the
    /// same text the user sees.
    /// </summary>
    internal static Button Button(string label, RoutedEventHandler click)
    {
        var button = new Button { Content = label, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(4), Background = Surface, BorderBrush = new SolidColorBrush(Color.FromRgb(209, 217, 229)), BorderThickness = new Thickness(1) };
        button.Click += click;
        System.Windows.Automation.AutomationProperties.SetName(button, label);
        return button;
    }

    /// <summary>
    /// Four rows: header, toolbar with board buttons, the card shelf in the star row taking the
    /// remaining height, and the status footer.
    /// </summary>
    private UIElement Layout()
    {
        var grid = new Grid { Margin = new Thickness(16) };
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var header = new WrapPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(new Image { Source = Icon, Width = 32, Height = 32, Margin = new Thickness(0, 0, 8, 0) });
        header.Children.Add(new TextBlock { Text = "SecureSync", FontWeight = FontWeights.Bold, FontSize = 20, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) });
        search.Margin = new Thickness(4); search.Padding = new Thickness(8);
        search.ToolTip = "履歴とラベルを検索";
        System.Windows.Automation.AutomationProperties.SetName(search, "履歴を検索");
        header.Children.Add(search);
        hosts.Margin = new Thickness(8, 4, 8, 4); hosts.Padding = new Thickness(6);
        System.Windows.Automation.AutomationProperties.SetName(hosts, "ホストPCを選択");
        header.Children.Add(hosts);
        header.Children.Add(Button("接続を追加", async (_, _) => await ImportHost()));
        // Opens the page through the shell only once CheckForUpdate has stored one.
        updateButton.Click += (_, _) => { if (updatePage != null) System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(updatePage) { UseShellExecute = true }); };
        header.Children.Add(updateButton);
        header.Children.Add(Button("設定", (_, _) => SettingsWindow()));
        // Modal window given this window as owner and the shared workspace.
        header.Children.Add(Button("辞書と検索", (_, _) => new IntelligenceWindow(this, workspace).ShowDialog()));
        grid.Children.Add(header);
        var toolbar = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 12, 0, 12) };
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(actions, Dock.Right);
        actions.Children.Add(Button("＋ ボード", async (_, _) => await NewBoard()));
        actions.Children.Add(Button("＋ メモ", (_, _) => OpenEditor()));
        actions.Children.Add(Button("同期", async (_, _) => await Synchronize()));
        hostButton.Content = "同期を開始"; hostButton.Padding = new Thickness(12, 6, 12, 6); hostButton.Margin = new Thickness(4);
        hostButton.Click += async (_, _) => await ToggleHost();
        actions.Children.Add(hostButton);
        toolbar.Children.Add(actions);
        // Because the scroll viewer offers unlimited width and no vertical scrolling, the
        // WrapPanel never wraps and the board buttons stay on one sideways-scrolling line.
        toolbar.Children.Add(new ScrollViewer { Content = boards, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        Grid.SetRow(toolbar, 1);
        grid.Children.Add(toolbar);
        shelf.ItemsSource = cards;
        shelf.BorderThickness = new Thickness(0);
        shelf.Background = Brushes.Transparent;
        shelf.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
        shelf.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
        // A horizontal virtualizing panel creates containers only for cards in view, and vertical
        // scrolling is disabled so the shelf scrolls sideways.
        shelf.ItemsPanel = (ItemsPanelTemplate)XamlReader.Parse("<ItemsPanelTemplate xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation'><VirtualizingStackPanel Orientation='Horizontal'/></ItemsPanelTemplate>");
        // Pixel units so the wheel translation in OnWheel and Hook moves by pixels instead of
        // jumping a whole card at a time.
        VirtualizingPanel.SetScrollUnit(shelf, ScrollUnit.Pixel);
        // The ScrollViewer exists only after the template is applied, so touch panning is limited
        // to horizontal on Loaded.
        shelf.Loaded += (_, _) => { if (ShelfScroller() is { } scroller) scroller.PanningMode = PanningMode.HorizontalOnly; };
        // Each card is a fixed 248-wide tile bound to Kind and Date in the header, Title, Picture
        // and Body in the middle, and Source in the footer.
        shelf.ItemTemplate = (DataTemplate)XamlReader.Parse("""
<DataTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation">
<Border Width="248" Margin="4" CornerRadius="12" Background="White" BorderBrush="#D6DFEB" BorderThickness="1">
  <Grid><Grid.RowDefinitions><RowDefinition Height="48"/><RowDefinition Height="*"/><RowDefinition Height="28"/></Grid.RowDefinitions>
    <Border Background="#205DC2" CornerRadius="12,12,0,0" Padding="12,8"><DockPanel><TextBlock Text="{Binding Kind}" Foreground="White" FontWeight="Bold"/><TextBlock Text="{Binding Date}" Foreground="White" FontSize="11" HorizontalAlignment="Right"/></DockPanel></Border>
    <StackPanel Grid.Row="1" Margin="14,12"><TextBlock Text="{Binding Title}" FontWeight="SemiBold" TextWrapping="Wrap" MaxHeight="48"/><Image Source="{Binding Picture}" MaxHeight="80" Stretch="Uniform" Margin="0,8,0,0"/><TextBlock Text="{Binding Body}" TextWrapping="Wrap" TextTrimming="CharacterEllipsis" MaxHeight="90" Margin="0,8,0,0" Foreground="#394A60"/></StackPanel>
    <TextBlock Grid.Row="2" Text="{Binding Source}" Margin="12,0" FontSize="11" Foreground="#53657B" TextTrimming="CharacterEllipsis"/>
  </Grid></Border></DataTemplate>
""")!;
        shelf.MouseDoubleClick += async (_, _) => await CopySelected();
        // A right click does not select a ListBox item by itself; walking up the visual tree from
        // the clicked element to its ListBoxItem selects it so the menu is built for that card.
        shelf.PreviewMouseRightButtonDown += (_, e) =>
        {
            for (DependencyObject? node = e.OriginalSource as DependencyObject; node != null; node = VisualTreeHelper.GetParent(node))
                if (node is ListBoxItem item)
                {
                    item.IsSelected = true;
                    break;
                }
        };
        // The placeholder menu is what opens; BuildContextMenu refills it from the current
        // selection each time.
        shelf.ContextMenuOpening += (_, _) => BuildContextMenu();
        shelf.ContextMenu = new ContextMenu();
        Grid.SetRow(shelf, 2);
        grid.Children.Add(shelf);
        var footer = new DockPanel { Margin = new Thickness(4, 12, 4, 0) };
        status.Text = "接続を準備しています";
        status.FontSize = 12;
        footer.Children.Add(status);
        footer.Children.Add(new TextBlock { Text = "Ctrl+Shift+V 開く   Ctrl+C コピー   Ctrl+E 編集", FontSize = 12, HorizontalAlignment = HorizontalAlignment.Right });
        Grid.SetRow(footer, 3);
        grid.Children.Add(footer);
        return grid;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        handle = new WindowInteropHelper(this).Handle;
        source = HwndSource.FromHwnd(handle);
        // Hooked before the hotkey and clipboard listener are registered so their messages already
        // reach Hook.
        source?.AddHook(Hook);
        // MOD_NOREPEAT | MOD_SHIFT | MOD_CONTROL
        bool registered = DesktopInterop.RegisterHotKey(handle, 1, 0x4006u, (uint)'V');
        // From here every clipboard change posts WM_CLIPBOARDUPDATE to the hook.
        DesktopInterop.AddClipboardFormatListener(handle);
        // The main window follows the ShowInScreenCapture setting; SettingsWindow reapplies it on
        // save.
        DesktopInterop.CaptureProtection(this, workspace.Settings.ShowInScreenCapture);
        // Left click and the first menu item open the shelf; the exit item is the only route into
        // Exit.
        tray = new System.Windows.Forms.NotifyIcon { Icon = new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "AppIcon.ico")), Text = "SecureSync", Visible = true };
        var menu = new System.Windows.Forms.ContextMenuStrip();
        menu.Items.Add("履歴を開く", null, (_, _) => Dispatcher.Invoke(ShowShelf));
        menu.Items.Add("設定", null, (_, _) => Dispatcher.Invoke(SettingsWindow));
        menu.Items.Add("終了", null, async (_, _) => await Dispatcher.InvokeAsync(Exit));
        tray.ContextMenuStrip = menu;
        tray.MouseClick += (_, args) => { if (args.Button == System.Windows.Forms.MouseButtons.Left) Dispatcher.Invoke(ShowShelf); };
        // The flag is set once and saved; ApplyStartup below runs on every load either way,
        // rewriting or removing the Run entry to match the setting.
        if (!workspace.Settings.LaunchAtStartupApplied)
        {
            workspace.Settings.LaunchAtStartupApplied = true;
            workspace.SaveSettings();
        }
        ApplyStartup(workspace.Settings.LaunchAtStartup);
        Refresh();
        // The Run entry written by ApplyStartup passes --startup, so a sign-in launch stays in the
        // tray until the hotkey or icon is used.
        if (!Environment.GetCommandLineArgs().Contains("--startup")) ShowShelf();
        syncTimer.Start();
        // First update check runs at once without being awaited, then every 24 hours.
        _ = CheckForUpdate();
        var updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(24) };
        updateTimer.Tick += async (_, _) => await CheckForUpdate();
        updateTimer.Start();
        // The host restarts its server only if it was running when last toggled, since ToggleHost
        // persists that choice; a client does a silent first sync.
        if (workspace.IsHost && workspace.Settings.StartHostAutomatically) await ToggleHost();
        else if (!workspace.IsHost) await Synchronize(true);
        // Set after the sync so the hotkey warning is not overwritten by the sync status.
        if (!registered) status.Text = "Ctrl+Shift+Vは他のアプリが使用中です。通知領域から開けます。";
    }

    /// <summary>
    /// Handles three messages; the return value is always zero, and handled tells HwndSource the
    /// message was consumed.
    /// </summary>
    private nint Hook(nint hwnd, int message, nint w, nint l, ref bool handled)
    {
        if (message == DesktopInterop.WM_HOTKEY) { ShowShelf(); handled = true; }
        // Tilt wheel: the high word of wParam is the signed delta, so casting it to short
        // sign-extends, e.g. 0xFF88 becomes -120 and scrolls 120 px left; the scroller under the
        // pointer wins, else the shelf.
        if (message == DesktopInterop.WM_MOUSEHWHEEL && (Scroller(Mouse.DirectlyOver as DependencyObject) ?? ShelfScroller()) is { ScrollableWidth: > 0 } scroller)
        { scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset + unchecked((short)((w.ToInt64() >> 16) & 0xffff))); handled = true; }
        // Changes made by other apps restart the debounce; the app's own write is recognised by
        // its sequence number and skipped.
        if (message == DesktopInterop.WM_CLIPBOARDUPDATE && DesktopInterop.GetClipboardSequenceNumber() != ownClipboard)
        { captureTimer.Stop(); captureTimer.Start(); }
        return nint.Zero;
    }

    /// <summary>
    /// Turns the vertical wheel into sideways scrolling only when the scroller found cannot scroll
    /// vertically but can horizontally; Delta -120 (wheel down) moves 120 px right.
    /// </summary>
    private void OnWheel(object sender, MouseWheelEventArgs e)
    {
        var scroller = Scroller(e.OriginalSource as DependencyObject) ?? ShelfScroller();
        // Returning unhandled leaves ordinary vertical scrolling to WPF.
        if (scroller is null || scroller.ScrollableHeight > 0 || scroller.ScrollableWidth <= 0) return;
        scroller.ScrollToHorizontalOffset(scroller.HorizontalOffset - e.Delta);
        e.Handled = true;
    }

    /// <summary>
    /// A null result is not cached, so the search is retried on the next call until the template
    /// exists.
    /// </summary>
    private ScrollViewer? ShelfScroller() => shelfScroller ??= Descendant<ScrollViewer>(shelf);

    /// <summary>
    /// Walks up from the element, using the visual parent for visuals and the logical parent for
    /// content elements such as a Run, and returns the first ScrollViewer that can scroll in either
    /// direction, skipping viewers with nothing to scroll.
    /// </summary>
    private static ScrollViewer? Scroller(DependencyObject? element)
    {
        for (; element != null; element = element is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element))
            if (element is ScrollViewer scroller && (scroller.ScrollableWidth > 0 || scroller.ScrollableHeight > 0))
                return scroller;
        return null;
    }

    private void ShowShelf()
    {
        // WorkingArea is in device pixels and excludes the taskbar; dividing by the DPI scale
        // gives WPF units, e.g. a 1920 px area at 150% becomes 1280 wide.
        var area = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
        var dpi = VisualTreeHelper.GetDpi(this);
        Left = area.Left / dpi.DpiScaleX;
        // Bottom minus window height docks the shelf directly above the taskbar edge.
        Top = area.Bottom / dpi.DpiScaleY - Height;
        Width = area.Width / dpi.DpiScaleX;
        // Redraws on every show so changes made while hidden appear, and focuses the shelf so
        // OnKey shortcuts apply rather than search-box typing.
        Show(); WindowState = WindowState.Normal; Activate(); Refresh(); shelf.Focus();
    }

    /// <summary>
    /// Rebuilds the host picker and board buttons from the workspace, then the cards.
    /// </summary>
    private void Refresh()
    {
        // Reassigning ItemsSource and SelectedItem raises SelectionChanged; this flag keeps that
        // from calling Switch.
        refreshing = true;
        hosts.ItemsSource = workspace.Settings.Hosts.ToArray();
        hosts.SelectedItem = workspace.Settings.Hosts.FirstOrDefault(h => h.Id == workspace.Settings.CurrentHost);
        refreshing = false;
        // Only the host shows the start/stop button; its label follows whether a server is
        // running.
        hostButton.Visibility = workspace.IsHost ? Visibility.Visible : Visibility.Collapsed;
        hostButton.Content = workspace.Server == null ? "同期を開始" : "同期を停止";
        // Board buttons are rebuilt each time; the first one clears the filter.
        boards.Children.Clear();
        boards.Children.Add(Button("すべて", (_, _) => { boardID = null; RefreshCards(); }));
        foreach (var board in workspace.Store.Boards())
        {
            // Each lambda captures its own board, since foreach gives a fresh variable per
            // iteration.
            var button = Button(board.Name, (_, _) => { boardID = board.Id; RefreshCards(); });
            // Protected boards get no rename menu.
            if (!board.Protected)
            {
                var menu = new ContextMenu();
                var rename = new MenuItem { Header = "名前を変更" };
                rename.Click += async (_, _) => await RenameBoard(board);
                menu.Items.Add(rename); button.ContextMenu = menu;
            }
            boards.Children.Add(button);
        }
        RefreshCards();
    }

    private void RefreshCards()
    {
        workspace.ObserveNames();
        // The selected id is kept so selection survives the rebuild; if that card is gone the
        // first card is selected.
        var selected = (shelf.SelectedItem as Card)?.Id;
        cards.Clear();
        // The predicate is applied to title, text and source joined by spaces, together with the
        // board filter, and only the first 1000 matches in store order become cards.
        var matches = workspace.Names.SearchPredicate(search.Text);
        foreach (var record in workspace.Store.Records().Where(r => (boardID is null || r.Metadata.BoardID == boardID) && matches(r.Metadata.Title + " " + r.Metadata.Text + " " + r.Metadata.Source)).Take(1000))
        {
            // Captured per record so the lazy picture loader reads from the store that produced
            // the record even after a host switch.
            var store = workspace.Store;
            // Pictures load lazily only for image records and not for secret ones; any failure
            // yields no picture instead of breaking the shelf.
            cards.Add(new Card(record, () =>
            {
                if (record.Metadata.Kind != "image" || record.Metadata.IsSecret) return null;
                try
                {
                    var p = store.Payload(record);
                    return p is null ? null : DesktopInterop.Image(p, true);
                }
                catch { return null; }
            }));
        }
        shelf.SelectedItem = cards.FirstOrDefault(c => c.Id == selected) ?? cards.FirstOrDefault();
        // Left alone while an operation owns the status line; the count is the cards shown after
        // filtering and the 1000 cap.
        if (!busy) status.Text = (workspace.IsHost ? "このWindowsに保存" : workspace.Ticket!.Host + " に接続") + " · " + cards.Count + "件";
    }

    /// <summary>
    /// Single-flight gate: a call made while busy is dropped, not queued.
    /// </summary>
    private async Task Run(Func<Task> action)
    {
        if (busy) return;
        // Disabling the host picker keeps a host switch from running under the operation.
        busy = true; hosts.IsEnabled = false;
        // Cancellation is silent; any other failure is shown once through Explain and busy is
        // reset in every case.
        try { await action(); }
        catch (OperationCanceledException) { }
        catch (Exception failure) { MessageBox.Show(this, Explain(failure), "SecureSync", MessageBoxButton.OK, MessageBoxImage.Information); }
        finally { busy = false; hosts.IsEnabled = true; }
    }

    /// <summary>
    /// Known SyncException codes map to fixed user messages; a message with any non-ASCII character
    /// is taken as already readable and shown as is; other codes get a generic message with the raw
    /// code; TLS authentication failures name the inner exception type; anything else names the
    /// exception type.
    /// </summary>
    private static string Explain(Exception e) => e is SyncException failure ? failure.Message switch
    {
        "sensitive_content" => "機密情報を検出しました。通常の履歴には保存できません。新規メモで「API金庫に保存」を選んでください。",
        "windows_hello_required" => "Windowsの設定でWindows Helloを有効にしてください。本人確認なしでは金庫を開きません。",
        "authentication_cancelled" => "本人確認が完了しなかったため、コピーしませんでした。",
        "vault_access_not_enabled" => "ホストPCの設定で、この端末への金庫アクセスを許可してください。",
        "vault_changes_require_host" => "API金庫の登録と変更はホストPCで行ってください。",
        "unknown_method" => "接続先がこの操作に対応していません。ホストPCのSecureSyncを更新してください。",
        "item_changed" => "この項目は別の操作で更新されました。入力内容を控えてから開き直してください。",
        "missing_payload" => "本文を取得できません。ホストPCで元の項目を確認してください。",
        "invalid_pairing" => "接続設定を読み込めません。ホストPCで発行した.sspairファイルを選んでください。",
        "protected_board" => "APIボードには通常の履歴を保存できません。",
        var code when code.Any(c => c > 127) => code,
        _ => "操作できませんでした。接続先と保存先を確認して、もう一度お試しください。（詳細：" + failure.Message + "）"
    } : e is System.Security.Authentication.AuthenticationException
        ? "ホストの証明書が一致しません。ホストで発行した接続設定を確認してください。（詳細：" + (e.InnerException?.GetType().Name ?? "TLS") + "）"
        : "接続または保存に失敗しました。ホストの起動、ネットワーク、ファイアウォールを確認してください。（詳細：" + e.GetType().Name + "）";

    private async Task CaptureClipboard()
    {
        // Rechecked after the 150 ms debounce because the app may have written the clipboard in
        // the meantime, and skipped while an operation or another capture runs.
        if (capturing || busy || !workspace.Settings.CaptureEnabled || DesktopInterop.GetClipboardSequenceNumber() == ownClipboard) return;
        var source = DesktopInterop.ForegroundProcess();
        // One process name per line; blank lines dropped, entries trimmed, compared
        // case-insensitively like the app's own name.
        var excluded = workspace.Settings.ExcludedProcesses.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (source.Equals("SecureSync", StringComparison.OrdinalIgnoreCase) || excluded.Contains(source, StringComparer.OrdinalIgnoreCase)) return;
        capturing = true;
        try
        {
            var payload = DesktopInterop.ReadClipboard();
            // Unreadable content and content that looks like a secret are not stored.
            if (payload is null || SecretDetector.Detect(payload)) return;
            // lastDigest is updated only after Capture succeeds, so a failed store is retried when
            // the same content is copied again.
            var digest = Wire.Hash(Wire.Encode(payload));
            if (digest == lastDigest) return;
            // Captured with no board, so it appears under the all-boards view.
            workspace.Store.Capture(payload, source, "", null);
            lastDigest = digest;
            workspace.ObserveNames();
            if (IsVisible) RefreshCards();
        }
        catch { status.Text = "コピー履歴を保存できませんでした。次のコピー時に再試行します。"; }
        finally { capturing = false; }
        await Task.CompletedTask;
    }

    /// <summary>
    /// Host has nothing to pull and only reports server state; a client either syncs silently or
    /// through Run.
    /// </summary>
    private async Task Synchronize(bool silent = false)
    {
        if (busy) return;
        if (workspace.IsHost)
        {
            status.Text = workspace.Server == null ? "同期は停止中です。開始ボタンで端末接続を受け付けます。" : "登録された端末からの接続を待機しています。";
            return;
        }
        // The silent path used by the timer and startup takes the busy gate itself instead of Run,
        // so failures become an offline status line rather than a dialog.
        if (silent)
        {
            busy = true; hosts.IsEnabled = false;
            try { await workspace.Engine.Run(lifetime.Token); Refresh(); status.Text = "同期済み · 本文の取得は順次進みます"; }
            catch { status.Text = "オフライン · このPCの履歴は保持しています"; }
            finally { busy = false; hosts.IsEnabled = true; }
            return;
        }
        // Manual sync reports the total record count in the store, not the filtered card count.
        await Run(async () => { status.Text = "同期しています…"; await workspace.Engine.Run(lifetime.Token); Refresh(); status.Text = "同期済み · " + workspace.Store.Records().Length + "件"; });
    }

    private async Task ImportHost()
    {
        // The picked file is checked here and then read again by path in workspace.ImportHost.
        var file = new OpenFileDialog { Filter = "SecureSync接続設定|*.sspair" };
        if (file.ShowDialog(this) != true) return;
        await Run(async () =>
        {
            // Files over 64 KiB (65,536 bytes) are rejected before reading.
            if (new FileInfo(file.FileName).Length > 65_536) throw new SyncException("invalid_pairing");
            var bytes = await File.ReadAllBytesAsync(file.FileName, lifetime.Token);
            var ticket = Wire.Decode<PairingTicket>(bytes);
            ticket.Validate();
            // Pairing with this machine's own host is refused with the workspace's own message.
            if (workspace.IsOwnHost(ticket)) throw new SyncException(Workspace.OwnHostMessage);
            // Shows host, port and certificate hash so the user can compare them with the hash the
            // host's settings window displays; anything but OK returns without change.
            var confirmation = MessageBox.Show(this, "このホストPCを信頼して接続しますか？\n\n接続先：" + ticket.Host + ":" + ticket.Port + "\n証明書：" + ticket.CertificateSHA256 + "\n\nホスト側の設定と照合してください。接続後は通常履歴を共有します。", "接続先の確認", MessageBoxButton.OKCancel);
            if (confirmation != MessageBoxResult.OK) return;
            // Board ids of the previous view are dropped after registering the new host.
            await workspace.ImportHost(file.FileName, lifetime.Token);
            boardID = null;
            Refresh();
            status.Text = "ホストを登録しました。同期ボタンで履歴を取得できます。";
        });
    }

    /// <summary>
    /// Starts or stops the server and saves StartHostAutomatically so OnLoaded restores the same
    /// state on the next launch.
    /// </summary>
    private async Task ToggleHost()
    {
        await Run(async () =>
        {
            // Start receives ReadHostSecret as the callback for peers' secret requests.
            if (workspace.Server is not null) { await workspace.Stop(); workspace.Settings.StartHostAutomatically = false; }
            else { workspace.Start(ReadHostSecret, DesktopInterop.Preview); workspace.Settings.StartHostAutomatically = true; }
            workspace.SaveSettings();
            Refresh();
            status.Text = workspace.Server == null ? "同期を停止しました" : "接続待機中 · 設定から端末用ファイルを発行できます";
        });
    }

    /// <summary>
    /// Called by the server for a peer's secret request; store and vault are captured first and the
    /// consent prompt is marshalled to the UI thread.
    /// </summary>
    private async Task<ClipPayload> ReadHostSecret(SyncPeer peer, SyncRecord record, CancellationToken ct)
    {
        var originalStore = workspace.Store;
        var vault = workspace.Vault;
        return await Dispatcher.InvokeAsync(async () =>
        {
            await Protection.Consent(this, "「" + peer.Name + "」へ「" + record.Metadata.Title + "」を渡します", ct);
            // After consent, a switched store or a changed record version aborts with
            // item_changed, so only the item the user approved is handed out.
            if (!ReferenceEquals(workspace.Store, originalStore) || originalStore.Get(record.Metadata.Id)?.Version != record.Version)
                throw new SyncException("item_changed");
            return vault.ReadAfterConsent(record);
        }).Task.Unwrap();
    }

    /// <summary>
    /// Copies the selected card: looks up the current record, reads the value locally or from the
    /// host, checks the version, then writes the clipboard.
    /// </summary>
    private async Task CopySelected()
    {
        if (shelf.SelectedItem is not Card card) return;
        await Run(async () =>
        {
            // The card may be stale, so the record is read again from the store by id.
            var record = workspace.Store.Get(card.Id) ?? throw new SyncException("missing_payload");
            ClipPayload? payload;
            // Secret values require consent first and are read from the local vault when it has
            // them.
            if (record.Metadata.IsSecret)
            {
                await Protection.Consent(this, "「" + record.Metadata.Title + "」からコピーする値を選びます", lifetime.Token);
                payload = workspace.Vault.Has(record) ? workspace.Vault.ReadAfterConsent(record) : null;
            }
            else payload = workspace.Store.Payload(record);
            // Nothing local: a client asks the host for the payload; on the host, with no ticket,
            // the item counts as missing.
            if (payload is null)
            {
                if (workspace.Ticket == null) throw new SyncException("missing_payload");
                var response = await new SyncClient(workspace.Ticket).Request(new SyncRequest { Method = "payload", ItemID = record.Metadata.Id, IncludeSecrets = record.Metadata.IsSecret }, lifetime.Token);
                payload = response.Payload ?? throw new SyncException("missing_payload");
                // The response must carry the record so its version can be checked.
                if (response.Record is not { } updated) throw new SyncException("invalid_response");
                // A secret is cached in the vault only if the host's version matches the one the
                // user chose; ordinary items are merged into the catalog and the newer record is
                // used.
                if (record.Metadata.IsSecret)
                {
                    if (updated.Version != record.Version) throw new SyncException("item_changed");
                    workspace.Vault.Save(record, payload);
                }
                else
                {
                    workspace.Store.MergeCatalog(updated, payload);
                    record = updated;
                }
            }
            // Guards against the item changing in the store during the awaits above.
            if (workspace.Store.Get(record.Metadata.Id)?.Version != record.Version) throw new SyncException("item_changed");
            if (record.Metadata.IsSecret)
            {
                // For secrets the user picks one value; closing the picker aborts the copy.
                var picked = SelectSecret(payload.Text);
                if (picked == null) return;
                payload = ClipPayload.TextPayload(picked);
            }
            // The sequence number right after the copy is recorded so the clipboard listener does
            // not capture this write.
            DesktopInterop.Copy(payload, record.Metadata.IsSecret); ownClipboard = DesktopInterop.GetClipboardSequenceNumber(); status.Text = "コピーしました";
            // Secret copies are scheduled for clearing; ordinary copies redraw the cards instead.
            if (record.Metadata.IsSecret)
            {
                protectedClipboardSequence = ownClipboard;
                _ = ClearSecret(ownClipboard);
            }
            else
            {
                protectedClipboardSequence = null;
                RefreshCards();
            }
        });
    }

    /// <summary>
    /// Clears a secret copy after 30 seconds unless the app exits first.
    /// </summary>
    private async Task ClearSecret(uint sequence)
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(30), lifetime.Token);
            // Cleared only if the clipboard still holds this copy, so anything copied later is
            // left alone; the clear itself changes the sequence, which is recorded to avoid
            // capturing it.
            if (DesktopInterop.GetClipboardSequenceNumber() == sequence)
            {
                System.Windows.Clipboard.Clear();
                ownClipboard = DesktopInterop.GetClipboardSequenceNumber();
            }
            // Released only if no newer secret copy has replaced this one.
            if (protectedClipboardSequence == sequence) protectedClipboardSequence = null;
        }
        catch (OperationCanceledException) { }
        catch { status.Text = "保護コピーを消去できませんでした。別の内容をコピーしてください。"; }
    }

    /// <summary>
    /// Splits a secret into named values, shows only the names as buttons and returns the chosen
    /// value, or null if the picker closes without a choice.
    /// </summary>
    private string? SelectSecret(string text)
    {
        var values = new Dictionary<string, string>();
        try
        {
            // First attempt: a JSON object's string properties, skipping properties whose names
            // themselves look like secrets; invalid JSON falls through.
            using var document = JsonDocument.Parse(text);
            if (document.RootElement.ValueKind == JsonValueKind.Object)
                foreach (var property in document.RootElement.EnumerateObject())
                    if (property.Value.ValueKind == JsonValueKind.String && !SecretDetector.Detect(property.Name))
                        values[property.Name] = property.Value.GetString()!;
        }
        catch (JsonException) { }
        // Second attempt: lines such as export API_KEY="abc" or key: value; the name starts with a
        // letter or underscore, surrounding quotes are trimmed, giving API_KEY with value abc, and
        // later duplicates overwrite earlier ones.
        if (values.Count == 0)
            foreach (var line in text.Split('\n'))
            {
                var match = Regex.Match(line.Trim(), @"^(?:export )?([A-Za-z_][A-Za-z0-9_.-]{0,80})\s*[:=]\s*(.+)$");
                if (match.Success) values[match.Groups[1].Value] = match.Groups[2].Value.Trim().Trim('"', '\'');
            }
        // Nothing parsed: the whole text becomes a single entry.
        if (values.Count == 0) values["キーの値"] = text;
        var window = Dialog("コピーする値", 400, 320);
        var panel = new StackPanel { Margin = new Thickness(16) };
        string? value = null;
        foreach (var pair in values)
        {
            var candidate = pair.Value;
            // Setting DialogResult closes the modal picker with the captured value.
            panel.Children.Add(Button(pair.Key, (_, _) => { value = candidate; window.DialogResult = true; }));
        }
        window.Content = new ScrollViewer { Content = panel };
        // The picker closes itself after 60 seconds or when it loses focus without a pick.
        var expiry = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(60) };
        // Set once closing starts so the timer and Deactivated do not call Close again on a
        // closing window.
        var closingPicker = false;
        window.Closing += (_, _) => closingPicker = true;
        expiry.Tick += (_, _) => { if (!closingPicker) window.Close(); };
        window.Closed += (_, _) => expiry.Stop();
        window.Deactivated += (_, _) => { if (!closingPicker && value == null) window.Close(); };
        expiry.Start();
        window.ShowDialog();
        return value;
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // While a text box has focus its own Ctrl+C, Ctrl+E and Escape handling is left alone.
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
        // Only Ctrl alone triggers the copy; Ctrl+Shift+C does not.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C) { e.Handled = true; _ = CopySelected(); }
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.E)
        { e.Handled = true; if (shelf.SelectedItem is Card card) OpenEditor(card.Record); }
        // Escape only hides; the app keeps running in the tray.
        if (e.Key == Key.Escape) Hide();
    }

    private void BuildContextMenu()
    {
        var menu = shelf.ContextMenu!;
        menu.Items.Clear();
        // With no selection the menu stays empty.
        if (shelf.SelectedItem is not Card card) return;
        void Add(string title, RoutedEventHandler click)
        {
            var item = new MenuItem { Header = title };
            item.Click += click;
            menu.Items.Add(item);
        }
        Add("コピー  Ctrl+C", async (_, _) => await CopySelected());
        if (card.Record.Metadata.IsSecret) return;   // protected values are copy-only
        // Body editing is offered only for text and link items.
        if (card.Record.Metadata.Kind is "text" or "link")
            Add("編集  Ctrl+E", (_, _) => OpenEditor(card.Record));
        // Label, board and delete entries all go through UpdateMetadata with different argument
        // patterns and then redraw.
        Add("ラベルを変更", async (_, _) =>
        {
            var value = Prompt("ラベルを変更", card.Record.Metadata.Title);
            if (value == null) return;
            await Run(() => { workspace.Store.UpdateMetadata(card.Record, value, null, false, false); Refresh(); return Task.CompletedTask; });
        });
        var boardMenu = new MenuItem { Header = "ボードに保存" };
        // Protected boards are left out of the board submenu.
        foreach (var board in workspace.Store.Boards().Where(b => !b.Protected))
        {
            var item = new MenuItem { Header = board.Name };
            item.Click += async (_, _) => await Run(() => { workspace.Store.UpdateMetadata(card.Record, null, board.Id, true, false); Refresh(); return Task.CompletedTask; });
            boardMenu.Items.Add(item);
        }
        menu.Items.Add(boardMenu);
        // Deletion asks for confirmation before running.
        Add("削除", async (_, _) =>
        {
            if (MessageBox.Show(this, "この項目を履歴から削除しますか？", "SecureSync", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
            await Run(() => { workspace.Store.UpdateMetadata(card.Record, null, null, false, true); Refresh(); return Task.CompletedTask; });
        });
    }

    /// <summary>
    /// Modal child dialog centred on the main window and sharing its font.
    /// </summary>
    private Window Dialog(string title, double width, double height)
    {
        var window = new Window
        {
            Owner = this, Title = title, Width = width, Height = height, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            FontFamily = FontFamily, FontSize = 14, Background = BackgroundBrush
        };
        // Capture protection needs the window handle, which exists from SourceInitialized; dialogs
        // pass false unconditionally, unlike the main window, which follows the setting.
        window.SourceInitialized += (_, _) => DesktopInterop.CaptureProtection(window, false);
        return window;
    }

    /// <summary>
    /// Returns the text only when the save button was used; closing the dialog returns null, while
    /// an empty string can still come back.
    /// </summary>
    private string? Prompt(string title, string initial = "")
    {
        var dialog = Dialog(title, 420, 170);
        var box = new TextBox { Text = initial, Margin = new Thickness(16), Padding = new Thickness(8) };
        var panel = new StackPanel();
        panel.Children.Add(box);
        panel.Children.Add(Button("保存", (_, _) => { dialog.DialogResult = true; }));
        dialog.Content = panel;
        return dialog.ShowDialog() == true ? box.Text : null;
    }

    /// <summary>
    /// Creates the board only when the prompt was confirmed.
    /// </summary>
    private async Task NewBoard()
    {
        var name = Prompt("ボードを作成");
        if (name != null) await Run(() => { workspace.Store.NewBoard(name); Refresh(); return Task.CompletedTask; });
    }

    /// <summary>
    /// Renames only when the prompt was confirmed, then redraws the board buttons.
    /// </summary>
    private async Task RenameBoard(Pinboard board)
    {
        var name = Prompt("ボード名を変更", board.Name);
        if (name != null) await Run(() => { workspace.Store.RenameBoard(board, name); Refresh(); return Task.CompletedTask; });
    }

    /// <summary>
    /// With no record it writes a new memo (or a vault entry on the host); with a record it edits
    /// that body.
    /// </summary>
    private async void OpenEditor(SyncRecord? expected = null)
    {
        // Secret bodies are not editable, and nothing opens while another operation runs.
        if (busy) return;
        if (expected?.Metadata.IsSecret == true) { MessageBox.Show(this, "保護項目の本文編集はできません。", "SecureSync"); return; }
        // Captured so a host switch while the editor is open makes the save fail instead of
        // writing into another store.
        var originalStore = workspace.Store;
        ClipPayload? existing = null;
        try
        {
            if (expected != null)
            {
                existing = workspace.Store.Payload(expected);
                // A client fetches a missing body from the host, and a version other than the one
                // being edited aborts with item_changed.
                if (existing == null && workspace.Ticket != null)
                {
                    var response = await new SyncClient(workspace.Ticket).Request(new SyncRequest { Method = "payload", ItemID = expected.Metadata.Id }, lifetime.Token);
                    if (response.Record?.Version != expected.Version) throw new SyncException("item_changed");
                    existing = response.Payload;
                }
            }
        }
        catch (Exception failure) { MessageBox.Show(this, Explain(failure), "SecureSync"); return; }
        var window = Dialog(expected == null ? "メモを保存" : "本文を編集", 520, 380);
        var editor = new RichTextBox { Margin = new Thickness(12), Background = Surface, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The editor is seeded with the plain text only, as one paragraph.
        editor.Document.Blocks.Add(new Paragraph(new Run(existing?.Text ?? "")));
        var panel = new DockPanel();
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        DockPanel.SetDock(toolbar, Dock.Top);
        toolbar.Children.Add(Button("B", (_, _) => EditingCommands.ToggleBold.Execute(null, editor)));
        toolbar.Children.Add(Button("I", (_, _) => EditingCommands.ToggleItalic.Execute(null, editor)));
        toolbar.Children.Add(Button("U", (_, _) => EditingCommands.ToggleUnderline.Execute(null, editor)));
        // The vault checkbox is shown only for new memos on the host.
        var protect = new CheckBox { Content = "API金庫に保存", Margin = new Thickness(12), VerticalAlignment = VerticalAlignment.Center, Visibility = expected == null && workspace.IsHost ? Visibility.Visible : Visibility.Collapsed };
        toolbar.Children.Add(protect);
        var save = Button("保存", async (_, _) =>
        {
            // editor.Tag marks a save in progress so a double click or Ctrl+S during the awaits
            // cannot save twice.
            if (editor.Tag is true) return;
            // Trailing line breaks are trimmed, and blank text is ignored.
            var text = new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.TrimEnd('\r', '\n');
            if (string.IsNullOrWhiteSpace(text)) return;
            editor.Tag = true; toolbar.IsEnabled = false;
            try
            {
                // If the store was replaced since the editor opened, the save stops with
                // item_changed.
                if (!ReferenceEquals(workspace.Store, originalStore)) throw new SyncException("item_changed");
                var payload = ClipPayload.TextPayload(text);
                // Vault path: consent, then a key name; an empty name returns, and finally
                // re-enables the toolbar.
                if (protect.IsChecked == true)
                {
                    await Protection.Consent(window, "新しい項目をAPI金庫へ保存します", lifetime.Token);
                    var key = Prompt("キーの名前（値は入れない）");
                    if (string.IsNullOrWhiteSpace(key)) return;
                    var id = Guid.NewGuid().ToString();
                    // The new version is built from the current milliseconds, zero and the store's
                    // node; the value goes only to the vault while the store gets metadata.
                    var version = new SyncVersion(Wire.Milliseconds, 0, workspace.Store.Node);
                    var record = new SyncRecord { Metadata = new ClipMetadata { Id = id, IsSecret = true, Title = key }, Version = version };
                    workspace.Vault.Save(record, payload);
                    workspace.Store.AddProtectedMetadata(id, key, [], version);
                }
                else if (expected == null) workspace.Store.Capture(payload, "SecureSync", "", boardID);
                else
                {
                    // The edit stores the document as RTF under public.rtf beside the plain-text
                    // types of the payload's first part, replacing any earlier RTF entry.
                    using var stream = new System.IO.MemoryStream();
                    new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Save(stream, System.Windows.DataFormats.Rtf);
                    var types = payload.Parts[0].DataByType;
                    var dataByType = new Dictionary<string, byte[]>(types) { ["public.rtf"] = stream.ToArray() };
                    payload = new ClipPayload { Parts = [new ClipboardPart { Types = [.. dataByType.Keys], DataByType = dataByType }] };
                    workspace.Store.Edit(expected, payload);
                    // Learning is a convenience and must not hide a committed edit.
                    try { if (existing != null) workspace.LearnCorrection(existing.Text, text, expected.Metadata.Id); }
                    catch { status.Text = "本文は保存済みです。辞書の学習を保存できませんでした。"; }
                }
                // Only a successful save closes the dialog; on error the editor stays open with
                // the text intact.
                Refresh(); window.DialogResult = true;
            }
            catch (Exception failure) { MessageBox.Show(window, Explain(failure), "保存できませんでした"); }
            finally { editor.Tag = false; toolbar.IsEnabled = true; }
        });
        toolbar.Children.Add(save);
        panel.Children.Add(toolbar);
        panel.Children.Add(editor);
        window.Content = panel;
        // Ctrl+S raises the save button's Click, so it passes the same in-progress guard.
        window.PreviewKeyDown += (_, e) => { if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.S) { e.Handled = true; save.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); } };
        window.ShowDialog();
    }

    /// <summary>
    /// Modal settings; checkbox changes take effect only through the save button.
    /// </summary>
    private void SettingsWindow()
    {
        var window = Dialog("SecureSyncの設定", 640, 620);
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "保存するPCと、つながる端末", FontSize = 22, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 16) });
        // A client is assumed to have a ticket here, as in RefreshCards.
        panel.Children.Add(new TextBlock { Text = workspace.IsHost ? "このWindowsがホストです。端末ごとに接続設定を発行します。" : "接続先：" + workspace.Ticket!.Host + "\n別のホストへ切り替えても、以前の履歴はこのPCに残ります。", TextWrapping = TextWrapping.Wrap });
        var capture = new CheckBox { Content = "コピー履歴を記録する", IsChecked = workspace.Settings.CaptureEnabled, Margin = new Thickness(0, 16, 0, 8) };
        panel.Children.Add(capture);
        var screen = new CheckBox { Content = "画面共有・スクリーンショットに一覧を表示する", IsChecked = workspace.Settings.ShowInScreenCapture, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(screen);
        var startup = new CheckBox { Content = "Windowsへのサインイン時に起動する", IsChecked = workspace.Settings.LaunchAtStartup, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(startup);
        var updates = new CheckBox { Content = "新しい版があるか確かめる（1日1回、情報は送りません）", IsChecked = workspace.Settings.CheckForUpdates, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(updates);
        panel.Children.Add(new TextBlock { Text = "記録しないアプリ（プロセス名を1行ずつ）", Margin = new Thickness(0, 8, 0, 4) });
        var excluded = new TextBox { Text = workspace.Settings.ExcludedProcesses, AcceptsReturn = true, Height = 100, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        panel.Children.Add(excluded);
        panel.Children.Add(new TextBlock { Text = "APIキーらしい内容は通常履歴へ記録しません。金庫への登録は新規メモから行います。", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 8) });
        // Host-only section: certificate hash, suggested address, pairing-file button and peer
        // rows.
        if (workspace.IsHost)
        {
            panel.Children.Add(new TextBlock { Text = "このホストの証明書（接続時に照合）", Margin = new Thickness(0, 8, 0, 4) });
            panel.Children.Add(new TextBox { Text = Wire.Hash(workspace.Certificate.RawData), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, FontSize = 11 });
            // Suggests the first non-loopback IPv4 address of the machine's host name, else the
            // machine name; the user may edit it before pairing.
            var host = new TextBox { Text = System.Net.Dns.GetHostAddresses(System.Net.Dns.GetHostName()).FirstOrDefault(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(ip))?.ToString() ?? Environment.MachineName, Margin = new Thickness(0, 8, 0, 4) };
            panel.Children.Add(new TextBlock { Text = "このPCのLANアドレス" });
            panel.Children.Add(host);
            panel.Children.Add(Button("端末用の接続設定を保存", async (_, _) => await Pair(host.Text, window)));
            // Only peers that are not revoked get a row.
            foreach (var peer in workspace.Peers.List().Where(p => !p.Revoked))
            {
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(new TextBlock { Text = peer.Name, Width = 180, VerticalAlignment = VerticalAlignment.Center });
                row.Children.Add(Button(peer.CanRequestSecrets ? "金庫許可を停止" : "金庫アクセスを許可", async (_, _) =>
                {
                    try
                    {
                        // Granting vault access needs confirmation and consent; withdrawing it
                        // needs neither.
                        if (!peer.CanRequestSecrets)
                        {
                            if (MessageBox.Show(window, "この端末にAPI金庫の取得を許可しますか？取得済みのコピーは、許可を停止しても端末に残ります。", "金庫アクセス", MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
                            await Protection.Consent(window, "端末の金庫アクセスを許可します", lifetime.Token);
                        }
                        workspace.Peers.Update(peer.Id, !peer.CanRequestSecrets);
                        // The window is reopened to rebuild the rows, so unsaved checkbox edits in
                        // it are discarded.
                        window.Close(); SettingsWindow();
                    }
                    catch (Exception failure) { MessageBox.Show(window, Explain(failure)); }
                }));
                // The same Update call with its third argument true also undoes a failed pairing
                // in Pair.
                row.Children.Add(Button("接続解除", (_, _) => { if (MessageBox.Show(window, "この端末の接続を解除しますか？", "SecureSync", MessageBoxButton.OKCancel) == MessageBoxResult.OK) { workspace.Peers.Update(peer.Id, false, true); window.Close(); SettingsWindow(); } }));
                panel.Children.Add(row);
            }
        }
        // Saves every field, then reapplies the startup entry and capture protection at once
        // rather than at next launch.
        panel.Children.Add(Button("設定を保存", (_, _) =>
        {
            workspace.Settings.CaptureEnabled = capture.IsChecked == true;
            workspace.Settings.ShowInScreenCapture = screen.IsChecked == true;
            workspace.Settings.ExcludedProcesses = excluded.Text;
            workspace.Settings.LaunchAtStartup = startup.IsChecked == true;
            workspace.Settings.CheckForUpdates = updates.IsChecked == true;
            workspace.SaveSettings();
            ApplyStartup(workspace.Settings.LaunchAtStartup);
            DesktopInterop.CaptureProtection(this, workspace.Settings.ShowInScreenCapture);
            window.DialogResult = true;
        }));
        window.Content = new ScrollViewer { Content = panel };
        window.ShowDialog();
    }

    /// <summary>
    /// Per-user Run key read by Windows at sign-in.
    /// </summary>
    private const string StartupKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private static void ApplyStartup(bool enabled)
    {
        try
        {
            // Registry failures are ignored; the saved setting stays as chosen.
            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StartupKey)!;
            // The quoted path survives spaces, and --startup tells OnLoaded to stay in the tray;
            // when disabled, a missing value is not an error.
            if (enabled && Environment.ProcessPath is { } path) key.SetValue("SecureSync", "\"" + path + "\" --startup");
            else key.DeleteValue("SecureSync", false);
        }
        catch { }
    }

    private async Task CheckForUpdate()
    {
        // Checked on every tick, so turning the setting off stops later checks too.
        if (!workspace.Settings.CheckForUpdates) return;
        try
        {
            // Fresh client per check with a 15 second timeout and no cookies.
            using var http = new System.Net.Http.HttpClient(new System.Net.Http.HttpClientHandler { UseCookies = false }) { Timeout = TimeSpan.FromSeconds(15) };
            using var manifest = JsonDocument.Parse(await http.GetStringAsync("https://galririx.jp/securesync-paste/latest.json"));
            // A missing property throws and is swallowed below, leaving the button as it was.
            var windows = manifest.RootElement.GetProperty("windows");
            var version = windows.GetProperty("version").GetString() ?? "";
            var label = windows.GetProperty("label").GetString() ?? version;
            var page = windows.GetProperty("page").GetString() ?? "";
            // Build metadata after '+' is dropped, e.g. 1.2.0+abc becomes 1.2.0.
            var current = typeof(MainWindow).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyInformationalVersionAttribute), false).OfType<System.Reflection.AssemblyInformationalVersionAttribute>().FirstOrDefault()?.InformationalVersion.Split('+')[0] ?? "";
            // The published page is the only URL we ever open; never follow a
            // feed-supplied address blindly.
            if (!Uri.TryCreate(page, UriKind.Absolute, out var target) || target.Host != "galririx.jp") return;
            // Tuples compare element by element, so only a strictly newer version shows the
            // button; otherwise it is hidden.
            if (Order(version).CompareTo(Order(current)) > 0)
            {
                updatePage = page;
                updateButton.Content = "更新があります（" + label + "）";
                updateButton.Visibility = Visibility.Visible;
            }
            else updateButton.Visibility = Visibility.Collapsed;
        }
        catch { }
    }

    // MAJOR, MINOR, PATCH, then the prerelease ordinal; a release sorts after its prereleases.
    private static (int, int, int, int) Order(string version)
    {
        // Splits at the first hyphen only, so 1.4.0-beta.2 gives core 1.4.0 and prerelease beta.2.
        var parts = version.Split('-', 2);
        // Non-numeric parts count as 0 and missing ones are padded, so 1.4 becomes (1, 4, 0).
        var core = parts[0].Split('.').Select(x => int.TryParse(x, out var n) ? n : 0).Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        // No prerelease gives int.MaxValue so a release sorts after its prereleases; otherwise the
        // last dot part, e.g. 2 from beta.2, or 0 if not a number.
        var prerelease = parts.Length < 2 ? int.MaxValue : int.TryParse(parts[1].Split('.').Last(), out var ordinal) ? ordinal : 0;
        return (core[0], core[1], core[2], prerelease);
    }

    /// <summary>
    /// Used for the suggested pairing file name.
    /// </summary>
    private static string SafeFileName(string value)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid file-name characters and control characters become underscores, and the result
        // is cut to 40 characters.
        var safe = new string(value.Trim().Select(c => invalid.Contains(c) || char.IsControl(c) ? '_' : c).ToArray());
        return safe.Length <= 40 ? safe : safe[..40];
    }

    /// <summary>
    /// Writes a pairing file for a new peer; the host server must be running.
    /// </summary>
    private async Task Pair(string host, Window owner)
    {
        if (workspace.Server == null) { MessageBox.Show(owner, "先にメイン画面で同期を開始してください。"); return; }
        var name = Prompt("接続する端末の名前");
        if (string.IsNullOrWhiteSpace(name)) return;
        var file = new SaveFileDialog { FileName = "SecureSync-" + SafeFileName(name) + "用.sspair", Filter = "SecureSync接続設定|*.sspair" };
        if (file.ShowDialog(owner) != true) return;
        PairingTicket? ticket = null;
        try
        {
            // An existing file is refused here, and FileMode.CreateNew also refuses one created in
            // between.
            if (File.Exists(file.FileName)) throw new IOException();
            // The peer is registered before the file is written.
            ticket = workspace.Peers.Add(name, host, 43219, workspace.Certificate);
            using var stream = new FileStream(file.FileName, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            await stream.WriteAsync(Wire.Encode(ticket));
            // Flush(true) forces the bytes to disk before success is reported.
            stream.Flush(true);
            MessageBox.Show(owner, "保存しました。このファイルは通常履歴への接続権限を持つため、登録する端末だけへ渡してください。金庫アクセスは初期状態では無効です。", "接続設定");
        }
        catch (Exception failure)
        {
            // A peer registered without a written file is revoked at once.
            if (ticket != null) workspace.Peers.Update(ticket.PeerID, false, true);
            MessageBox.Show(owner, Explain(failure));
        }
    }

    /// <summary>
    /// The only full shutdown path; Closing hides the window until closing is set.
    /// </summary>
    private async void Exit()
    {
        // Repeated calls return immediately.
        if (closing) return;
        closing = true;
        syncTimer.Stop(); captureTimer.Stop();
        // A secret copy still on the clipboard is cleared before exit.
        try { if (protectedClipboardSequence is { } sequence && DesktopInterop.GetClipboardSequenceNumber() == sequence) System.Windows.Clipboard.Clear(); }
        catch { }
        // Cancelling the lifetime token aborts pending clears, syncs and requests before the
        // workspace is disposed.
        await lifetime.CancelAsync(); tray?.Dispose();
        // Listener, hotkey and hook are removed before the workspace is disposed, then Close
        // passes the handler and the application shuts down.
        DesktopInterop.RemoveClipboardFormatListener(handle); DesktopInterop.UnregisterHotKey(handle, 1); source?.RemoveHook(Hook); await workspace.DisposeAsync(); Close(); Application.Current.Shutdown();
    }
}

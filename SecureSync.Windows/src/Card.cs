/*
 * Wraps one SyncRecord for the card template. Each text property reads the record's metadata on
 * every get, while the picture factory runs only on the first read of Picture, through the Lazy.
 */
using System.Windows.Media.Imaging;
using SecureSync.Core;

namespace SecureSync.Windows;

/// <summary>One clip on the shelf, as the card template binds it.</summary>
internal sealed class Card(SyncRecord record, Func<BitmapSource?> picture)
{
    private readonly Lazy<BitmapSource?> image = new(picture);
    public SyncRecord Record { get; } = record;
    public string Id => Record.Metadata.Id;
    /// <summary>
    /// A secret is shown as the vault kind whatever its Kind; an unknown kind falls back to text.
    /// </summary>
    public string Kind => Record.Metadata.IsSecret ? "API金庫" : Record.Metadata.Kind switch { "image" => "画像", "link" => "リンク", _ => "テキスト" };
    /// <summary>
    /// Timestamp is in seconds, so 1.5 becomes 1500 milliseconds before conversion to local time.
    /// </summary>
    public string Date => DateTimeOffset.FromUnixTimeMilliseconds((long)(Record.Metadata.Timestamp * 1000)).LocalDateTime.ToString("yyyy/MM/dd HH:mm");
    public string Title => Record.Metadata.Title;
    public string Body => Record.Metadata.Text;
    public string Source => Record.Metadata.Source;
    public BitmapSource? Picture => image.Value;
}

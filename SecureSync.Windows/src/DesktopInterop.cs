/*
 * Moves clipboard content between the desktop and the sync payload model, and stores secret
 * records in the Windows PasswordVault. ReadClipboard turns the current clipboard into a
 * ClipPayload with text and PNG entries. Copy writes a payload back, either through the WinRT
 * clipboard for secrets or through the WPF clipboard for text, image and RTF. Image decodes the
 * first image entry under size limits, and Preview uses it to build a small PNG. SecretVault keys
 * each secret by profile directory and record id.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using SecureSync.Core;
namespace SecureSync.Windows;
using Clipboard = System.Windows.Clipboard; using Vault = global::Windows.Security.Credentials.PasswordVault; using Credential = global::Windows.Security.Credentials.PasswordCredential;
internal static class DesktopInterop
{
 public const int WM_HOTKEY=0x312, WM_CLIPBOARDUPDATE=0x031D, WM_MOUSEHWHEEL=0x020E;
 [DllImport("user32.dll")] internal static extern bool AddClipboardFormatListener(nint hwnd);
 [DllImport("user32.dll")] internal static extern bool RemoveClipboardFormatListener(nint hwnd);
 [DllImport("user32.dll")] internal static extern bool RegisterHotKey(nint hwnd,int id,uint modifiers,uint key);
 [DllImport("user32.dll")] internal static extern bool UnregisterHotKey(nint hwnd,int id);
 [DllImport("user32.dll")] internal static extern uint GetClipboardSequenceNumber();
 [DllImport("user32.dll")] static extern nint GetForegroundWindow();
 [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint hwnd,out uint id);
 [DllImport("user32.dll")] static extern bool SetWindowDisplayAffinity(nint hwnd,uint affinity);
 /// <summary>
 /// EnsureHandle creates the window handle if it does not exist yet, so this can run before the
 /// window is shown. allow=true sets affinity 0; false sets 0x11.
 /// </summary>
 public static void CaptureProtection(Window window,bool allow)=>SetWindowDisplayAffinity(new WindowInteropHelper(window).EnsureHandle(),allow?0u:0x11u);
 /// <summary>
 /// If the process cannot be opened, for example because it has already exited, the result is
 /// "unknown" rather than an exception.
 /// </summary>
 public static string ForegroundProcess(){GetWindowThreadProcessId(GetForegroundWindow(),out var id);try{return Process.GetProcessById((int)id).ProcessName;}catch{return "unknown";}}
 public static ClipPayload? ReadClipboard()
 {
  var d=Clipboard.GetDataObject();if(d==null)return null;
  // Content that its source marks with either exclusion format is never captured.
  if(d.GetDataPresent("ExcludeClipboardContentFromMonitorProcessing")||d.GetDataPresent("org.nspasteboard.ConcealedType"))return null;
  // A present format blocks capture when its value is an int 0, a stream shorter than 4 bytes, a
  // stream whose first Int32 is 0, or any other type. Only a nonzero value lets capture continue.
  foreach(var format in new[]{"CanIncludeInClipboardHistory","CanUploadToCloudClipboard"}) if(d.GetDataPresent(format)){var value=d.GetData(format);if(value is int i){if(i==0)return null;}else if(value is MemoryStream ms){var b=ms.ToArray();if(b.Length<4||BitConverter.ToInt32(b,0)==0)return null;}else return null;}
  var parts=new Dictionary<string,byte[]>();
  // Text over 2 MiB of UTF-8 rejects the whole clipboard, not just the text. A null text value is
  // stored as an empty byte array.
  if(d.GetDataPresent(System.Windows.DataFormats.UnicodeText)){var text=d.GetData(System.Windows.DataFormats.UnicodeText)as string??"";if(System.Text.Encoding.UTF8.GetByteCount(text)>2097152)return null;parts["public.utf8-plain-text"]=System.Text.Encoding.UTF8.GetBytes(text);}
  // The bitmap is re-encoded as PNG. An encoding over 16 MiB rejects the whole payload, even when
  // text was already collected.
  if(System.Windows.Clipboard.ContainsImage())if(System.Windows.Clipboard.GetImage()is{}image){using var mem=new MemoryStream();var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(image));enc.Save(mem);if(mem.Length>16777216)return null;parts["public.png"]=mem.ToArray();}
  // Text and image go into one ClipboardPart, which lists both type keys.
  return parts.Count==0?null:new ClipPayload{Parts=new[]{new ClipboardPart{Types=parts.Keys.ToArray(),DataByType=parts}}};
 }
 public static void Copy(ClipPayload payload,bool secret)
 {
  // The secret path copies only text and asks the WinRT clipboard to keep it out of history and
  // roaming. If the clipboard refuses, the call throws clipboard_busy.
  if(secret){var pkg=new global::Windows.ApplicationModel.DataTransfer.DataPackage();pkg.SetText(payload.Text);if(!global::Windows.ApplicationModel.DataTransfer.Clipboard.SetContentWithOptions(pkg,new global::Windows.ApplicationModel.DataTransfer.ClipboardContentOptions{IsAllowedInHistory=false,IsRoamable=false}))throw new SyncException("clipboard_busy");return;}
  var wpf=new System.Windows.DataObject();
  if(!string.IsNullOrEmpty(payload.Text))wpf.SetData(System.Windows.DataFormats.UnicodeText,payload.Text);
  // thumbnail=false decodes the image at full size for pasting.
  if(Image(payload,false)is{}image)wpf.SetData(System.Windows.DataFormats.Bitmap,image);
  // The first public.rtf entry found in any part is decoded as UTF-8.
  if(payload.Parts.SelectMany(p=>p.DataByType).FirstOrDefault(p=>p.Key=="public.rtf").Value is{}rtf)wpf.SetData(System.Windows.DataFormats.Rtf,System.Text.Encoding.UTF8.GetString(rtf));
  Clipboard.SetDataObject(wpf,true);
 }
 public static System.Windows.Media.Imaging.BitmapSource? Image(ClipPayload payload,bool thumbnail=true)
 {
  // The first png, jpeg or tiff entry across all parts wins, in part order.
  var bytes=payload.Parts.SelectMany(p=>p.DataByType).FirstOrDefault(p=>p.Key is"public.png"or"public.jpeg"or"public.tiff").Value;
  if(bytes==null||bytes.Length>16777216)return null;
  using var memory=new MemoryStream(bytes);
  // DelayCreation reads only what is needed for the frame size, so oversized images are refused
  // before full decoding.
  var frame=System.Windows.Media.Imaging.BitmapDecoder.Create(memory,System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation,System.Windows.Media.Imaging.BitmapCacheOption.None).Frames.FirstOrDefault();if(frame==null)return null;
  // Oversized images throw instead of returning null; 8000×6000 is 48,000,000 pixels, which
  // throws.
  if((long)frame.PixelWidth*frame.PixelHeight>40000000)throw new SyncException("image_too_large");
  // The probe decoder has moved the stream, so it is rewound before the real load.
  memory.Position=0;
  // OnLoad decodes at EndInit, so the image stays valid after the using disposes the stream.
  // Freeze lets other threads use it.
  var image=new System.Windows.Media.Imaging.BitmapImage();image.BeginInit();image.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
  // Setting only the longer side keeps the aspect ratio; 2000×1000 decodes to 512×256.
  if(thumbnail){if(frame.PixelWidth>=frame.PixelHeight)image.DecodePixelWidth=512;else image.DecodePixelHeight=512;}
  image.StreamSource=memory;image.EndInit();image.Freeze();return image;
 }
 public static byte[]? Preview(ClipPayload payload)
 {
  if(Image(payload)is not{} image)return null;
  // Caps the longer side at 512 and never enlarges: 512×256 gives a scale of 1.
  var scale=Math.Min(1,512.0/Math.Max(image.PixelWidth,image.PixelHeight));
  var transformed=new System.Windows.Media.Imaging.TransformedBitmap(image,new System.Windows.Media.ScaleTransform(scale,scale));
  using var mem=new MemoryStream();var enc=new System.Windows.Media.Imaging.PngBitmapEncoder();enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(transformed));enc.Save(mem);return mem.ToArray();
 }
}
/// <summary>
/// Protected values in Windows' PasswordVault: one resource per profile directory, the record id as user name, the value as password.
/// </summary>
internal sealed class SecretVault(string profileDirectory)
{
 /// <summary>
 /// The full path makes relative and absolute spellings of the same directory share one resource.
 /// </summary>
 private readonly string resource="SecureSync "+Path.GetFullPath(profileDirectory);
 /// <summary>
 /// Any COMException from the vault lookup is reported as not found.
 /// </summary>
 public bool Has(SyncRecord record){try{return new Vault().FindAllByResource(resource).Any(c=>c.UserName==record.Metadata.Id);}catch(COMException){return false;}}
 /// <summary>
 /// RetrievePassword must be called before Password holds the stored value.
 /// </summary>
 public ClipPayload ReadAfterConsent(SyncRecord record){var credential=new Vault().Retrieve(resource,record.Metadata.Id);credential.RetrievePassword();return ClipPayload.TextPayload(credential.Password);}
 /// <summary>
 /// Payloads without text throw invalid_payload, so image-only content cannot be stored here.
 /// </summary>
 public void Save(SyncRecord record,ClipPayload payload)=>new Vault().Add(new Credential(resource,record.Metadata.Id,payload.Text??throw new SyncException("invalid_payload")));
}

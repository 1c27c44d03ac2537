/*
 * Runs a single WPF window loaded from an embedded XAML resource and connects its named controls
 * to a download that Engine performs on a worker thread. The constructor resolves the save folder,
 * hooks up the events and calls Refresh, which redraws the controls from two fields: cancel, which
 * is non-null while a download runs, and saved, the last saved path. Start creates the token
 * source, runs Engine.Save through Task.Run and clears cancel in its finally block. Stop and
 * window closing only request cancellation, and a deferred close is completed once Start finishes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;
using System.Windows.Markup;
using Forms = System.Windows.Forms;

namespace ClipPort {
 class Program {
  [DllImport("shell32.dll")] static extern int SHGetKnownFolderPath(ref Guid id, int flags, IntPtr token, out IntPtr path);
  static SolidColorBrush Brush(string hex) { return (SolidColorBrush)new BrushConverter().ConvertFromString(hex); }
  static readonly SolidColorBrush Blue = Brush("#215DE1");
  static readonly SolidColorBrush Ink = Brush("#455D77");
  static readonly SolidColorBrush Red = Brush("#AC343C");
  static readonly SolidColorBrush Green = Brush("#0D7155");
  readonly Window w;
  readonly TextBox url;
  readonly TextBlock status;
  readonly Button go;
  readonly Button open;
  readonly ProgressBar bar;
  string folder, saved;
  bool closing;
  CancellationTokenSource cancel;

  /// <summary>
  /// Looks up a named element in the loaded window and yields null when the name is absent or the
  /// element is of another type.
  /// </summary>
  T Item<T>(string name) where T : class { return w.FindName(name) as T; }

  /// <summary>
  /// Text file holding the chosen save folder between runs; PickFolder writes it and the
  /// constructor reads it.
  /// </summary>
  static string Preference { get { return Path.Combine(Engine.Root, "folder.txt"); } }

  static string Downloads() {
   Guid id = new Guid("374DE290-123F-4565-9164-39C4925E467B");
   IntPtr path;
   // A non-zero result from the shell lookup falls back to a Downloads folder under the user
   // profile.
   if (SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out path) != 0) return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
   // On success the shell-allocated buffer is freed after the string is copied out.
   try { return Marshal.PtrToStringUni(path); }
   finally { Marshal.FreeCoTaskMem(path); }
  }

  void ShowFolderName() {
   TextBlock name = Item<TextBlock>("Destination");
   // Shows the label Downloads when the folder matches the default path ignoring case, otherwise
   // the last path segment; the tooltip carries the full path.
   name.Text = string.Equals(folder, Downloads(), StringComparison.OrdinalIgnoreCase) ? "Downloads" : new DirectoryInfo(folder).Name;
   name.ToolTip = folder;
  }

  /// <summary>
  /// Derives the control state from cancel and saved, so it must run after either one changes.
  /// </summary>
  void Refresh() {
   bool working = cancel != null;
   // When the box is blank or whitespace, the button reads Paste & Download and Clear is hidden.
   bool blank = string.IsNullOrWhiteSpace(url.Text);
   Item<TextBlock>("Hint").Visibility = url.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
   Item<Button>("Clear").Visibility = working || blank ? Visibility.Collapsed : Visibility.Visible;
   Item<TextBlock>("ButtonText").Text = working ? "Cancel download" : blank ? "Paste & Download" : "Download video";
   Item<System.Windows.Shapes.Path>("Arrow").Visibility = working ? Visibility.Collapsed : Visibility.Visible;
   Item<Border>("Format").IsEnabled = Item<Border>("Quality").IsEnabled = Item<Button>("Change").IsEnabled = !working;
   Item<Border>("Format").Opacity = Item<Border>("Quality").Opacity = working ? .66 : 1;
   url.IsReadOnly = working;
   go.Background = working ? Ink : Blue;
   go.IsDefault = !working;
   bar.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
   // Re-enables the button that Stop disabled, so clicks are accepted again once the download has
   // ended.
   go.IsEnabled = true;
   open.Visibility = !working && saved != null ? Visibility.Visible : Visibility.Collapsed;
  }

  void Status(string value, Brush color) {
   status.Text = value;
   status.ToolTip = value;
   status.Foreground = color;
  }

  void ShowFile(string p) {
   try { Process.Start(new ProcessStartInfo(p) { UseShellExecute = true }); }
   catch { Status("Couldn’t open the file or folder.", Red); }
  }

  public Program() {
   var assembly = Assembly.GetExecutingAssembly();
   using (var s = assembly.GetManifestResourceStream("ui.xaml")) w = (Window)XamlReader.Load(s);
   using (var s = assembly.GetManifestResourceStream("icon.png")) {
    var icon = new BitmapImage();
    icon.BeginInit();
    icon.CacheOption = BitmapCacheOption.OnLoad;
    icon.StreamSource = s;
    icon.EndInit();
    w.Icon = icon;
   }
   go = Item<Button>("Go");
   open = Item<Button>("Open");
   url = Item<TextBox>("Url");
   bar = Item<ProgressBar>("Progress");
   status = Item<TextBlock>("Status");
   folder = Downloads();
   try {
    string custom = File.ReadAllText(Preference, Encoding.UTF8).Trim();
    // A stored path is used only if it is rooted and still exists; any read failure, such as a
    // missing file, keeps the default.
    if (Path.IsPathRooted(custom) && Directory.Exists(custom)) folder = custom;
   } catch {}
   ShowFolderName();
   url.TextChanged += delegate {
    // Editing the link while idle forgets the last saved file and clears the status. The url.Clear
    // after a successful save runs while cancel is still set, so that path and status survive it.
    if (cancel == null) { saved = null; Status("", Ink); }
    Refresh();
   };
   url.GotKeyboardFocus += delegate { Item<Border>("InputBox").BorderBrush = Blue; };
   url.LostKeyboardFocus += delegate { Item<Border>("InputBox").BorderBrush = Brush("#C9D5E2"); };
   Item<Button>("Clear").Click += delegate { url.Clear(); url.Focus(); };
   Item<Button>("Change").Click += delegate { PickFolder(); };
   Item<Button>("Folder").Click += delegate { try { Directory.CreateDirectory(folder); ShowFile(folder); } catch { Status("Choose an accessible folder.", Red); } };
   open.Click += delegate { if (saved != null && File.Exists(saved)) ShowFile(saved); else Status("The file was moved or removed.", Red); };
   go.Click += delegate { Start(); };
   w.PreviewKeyDown += delegate(object o, KeyEventArgs a) { if (a.Key == Key.Escape && cancel != null) Stop(); };
   // Closing during a download is refused and turned into a cancel. Start's finally block then
   // calls Close again, which goes through because cancel is null by then.
   w.Closing += delegate(object o, System.ComponentModel.CancelEventArgs a) { if (cancel != null) { a.Cancel = true; closing = true; Stop(); } };
   w.ContentRendered += delegate { url.Focus(); };
   Refresh();
  }

  void PickFolder() {
   using (var dialog = new Forms.FolderBrowserDialog { Description = "Save videos in", SelectedPath = folder, ShowNewFolderButton = true }) {
    if (dialog.ShowDialog() != Forms.DialogResult.OK) return;
    folder = dialog.SelectedPath;
    ShowFolderName();
    // The preference is written only after a confirmed choice; if writing fails, the new folder is
    // kept in memory only.
    try { Directory.CreateDirectory(Engine.Root); File.WriteAllText(Preference, folder, Encoding.UTF8); }
    catch { Status("Folder changed for this session.", Ink); }
   }
  }

  void Stop() {
   if (cancel == null) return;
   // Blocks further clicks until Refresh in Start's finally block re-enables the button.
   go.IsEnabled = false;
   Status("Cancelling…", Ink);
   cancel.Cancel();
  }

  async void Start() {
   // The same button starts and cancels, so a click during a download only requests cancellation.
   if (cancel != null) { Stop(); return; }
   string link;
   try {
    // An empty box takes the clipboard text. Any exception from reading it or from Engine.Link is
    // reported as a missing link, and the method returns before any state changes.
    if (string.IsNullOrWhiteSpace(url.Text)) {
     link = Engine.Link(Clipboard.GetText().Trim());
     url.Text = link;
    }
    else link = Engine.Link(url.Text);
   }
   catch { Status("Copy a video link first, or paste one in the box.", Red); url.Focus(); url.SelectAll(); return; }
   var quality = (UniformGrid)Item<Border>("Quality").Child;
   bool mp4 = Item<RadioButton>("MP4").IsChecked == true;
   // Parses the Tag of the checked quality button as the limit; Single throws unless exactly one
   // button is checked.
   int limit = int.Parse(quality.Children.OfType<RadioButton>().Single(b => b.IsChecked == true).Tag.ToString());
   saved = null;
   var c = new CancellationTokenSource();
   cancel = c;
   bar.IsIndeterminate = true;
   Refresh();
   // Progress callbacks arrive from the worker thread and are marshalled to the dispatcher. They
   // are dropped once their download is no longer current or has been cancelled, so late updates
   // cannot overwrite the cancel message. A negative value makes the bar indeterminate: -1 shows
   // the marquee, while 42 sets the bar to 42.
   var engine = new Engine(c.Token, delegate(string text, double v) {
    w.Dispatcher.BeginInvoke((Action)delegate {
     if (!object.ReferenceEquals(cancel, c) || c.IsCancellationRequested) return;
     Status(text, Ink);
     bar.IsIndeterminate = v < 0;
     if (v >= 0) bar.Value = v;
    });
   });
   // Exceptions are mapped to messages from most to least specific. The finally block resets
   // cancel, disposes the source, redraws, and completes a deferred close.
   try {
    saved = await Task.Run(delegate { return engine.Save(link, folder, limit, mp4); });
    url.Clear();
    Status("Saved  ·  " + engine.Dimensions + "  ·  " + Path.GetFileName(saved), Green);
   }
   catch (OperationCanceledException) { Status("Download cancelled.", Ink); }
   catch (UnauthorizedAccessException) { Status("Can’t write to this folder. Choose another save folder.", Red); }
   catch (PathTooLongException) { Status("The file path is too long. Choose a shorter folder path.", Red); }
   catch (IOException) { Status("Couldn’t save the video. Check free space and folder access.", Red); }
   catch (InvalidOperationException e) { Status(e.Message, Red); }
   catch (Exception e) { Status("Download failed. " + e.Message, Red); }
   finally { cancel = null; c.Dispose(); Refresh(); if (closing) w.Close(); }
  }

  /// <summary>
  /// WPF needs the UI thread in a single-threaded apartment; Run makes the XAML window the main
  /// window.
  /// </summary>
  [STAThread]
  static void Main(string[] args) {
   new Application().Run(new Program().w);
  }
 }
}

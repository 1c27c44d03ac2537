/*
 * Saves one video end to end: validates the pasted link, installs hash-checked bundled tools, runs
 * yt-dlp into a hidden scratch folder inside the target folder, then keeps the original file or
 * builds an MP4 before FileHelper.Save moves it out. Every tool runs through Run, which streams
 * output lines to callbacks and ends the process tree on cancellation. Status text and percentages
 * flow to the report callback, and the converters depend on the scratch folder that Save sets.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace ClipPort {
  class Engine {
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr CreateJobObject(IntPtr attrs, string name);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] static extern bool TerminateJobObject(IntPtr job, uint code);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    internal static string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ClipPort");
    static string Bin { get { return Path.Combine(Root, "tools-v1"); } }
    /// <summary>
    /// Expected SHA-256 of each bundled executable as lowercase hex; only these entries are
    /// verified.
    /// </summary>
    static readonly Dictionary<string, string> digests = new Dictionary<string, string> {
      { "yt-dlp.exe", "4ecf269cf8d492df9a1e5c8b52658a2b531bb18cb7739045229707fa3d8c76b6" },
      { "ffmpeg.exe", "3256173f3f8bffd7df12227c68adf68025edb1832273a9530688a7bb1ed8edec" },
      { "deno.exe",   "0c4af03c7512cd49fb3133539a75d4df13359ea4dc60fbf0029c8303ec061b88" }
    };
    /// <summary>
    /// A missing file, or any changed byte, makes the comparison return false.
    /// </summary>
    static bool Check(string p, string digest) {
      if (!File.Exists(p)) return false;
      using (var f = File.OpenRead(p)) using (var h = SHA256.Create())
        return BitConverter.ToString(h.ComputeHash(f)).Replace("-", "").ToLowerInvariant() == digest;
    }
    /// <summary>
    /// A tool is extracted only when its cached copy fails the hash, first to a uniquely named
    /// .part file, so a half-written file never takes the real name.
    /// </summary>
    internal static void Unpack() {
      Directory.CreateDirectory(Bin);
      using (var z = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("tools.zip"))) {
        foreach (var e in z.Entries) {
          string path = Path.Combine(Bin, e.Name);
          string digest;
          if (!digests.TryGetValue(e.Name, out digest)) {
            // Notices.txt is copied once without a hash, ignoring I/O errors; other unknown
            // entries are skipped.
            if (e.Name == "Notices.txt" && !File.Exists(path))
              try { e.ExtractToFile(path); } catch (IOException) { }
            continue;
          }
          if (Check(path, digest)) continue;
          string part = path + "-" + Guid.NewGuid().ToString("N") + ".part";
          try {
            e.ExtractToFile(part);
            if (!Check(part, digest)) throw new InvalidDataException("The bundled tools did not pass verification.");
            // If another run placed the file first, the move fails and is accepted only when that
            // file matches.
            if (!File.Exists(path)) {
              try { File.Move(part, path); }
              catch (IOException) { if (!Check(path, digest)) throw; }
            } else if (!Check(path, digest)) {
              throw new InvalidDataException("The cached tool files have changed. Reset the ClipPort tools folder.");
            }
          } finally { if (File.Exists(part)) File.Delete(part); }
        }
      }
    }
    /* Keep this strict without making ordinary pasted links fail. */
    public static string Link(string raw) {
      string s = (raw ?? "").Trim();
      if (Regex.IsMatch(s, @"^(www\.|youtu\.be/|youtube\.com/|m\.youtube\.com/|commons\.wikimedia\.org/)", RegexOptions.IgnoreCase))
        s = "https://" + s;
      Uri u;
      // Rejects overlong input, whitespace, quotes, angle brackets, backslashes, non-web schemes,
      // embedded credentials, loopback hosts and host-less URIs with one message.
      if (s.Length > 8192 || Regex.IsMatch(s, @"[\s""<>\\]") || !Uri.TryCreate(s, UriKind.Absolute, out u) || (u.Scheme != "https" && u.Scheme != "http") || u.UserInfo != "" || u.IsLoopback || string.IsNullOrEmpty(u.Host)) throw new ArgumentException("Copy a single video link, then try again.");
      // On youtube.com and its subdomains, the site root, playlists, /@handle and /channel/ pages
      // are refused.
      if (u.Host.ToLowerInvariant() == "youtube.com" || u.Host.ToLowerInvariant().EndsWith(".youtube.com"))
        if (u.AbsolutePath == "/playlist" || u.AbsolutePath.StartsWith("/@") || u.AbsolutePath.StartsWith("/channel/") || u.AbsolutePath == "/") throw new ArgumentException("Use the link to one video, not a channel or playlist.");
      // Commons file pages lose their query and fragment, so ".../wiki/File:X.webm?uselang=de"
      // becomes ".../wiki/File:X.webm".
      if (u.Host.ToLowerInvariant() == "commons.wikimedia.org" && u.AbsolutePath.StartsWith("/wiki/File:", StringComparison.OrdinalIgnoreCase))
        return u.GetLeftPart(UriPartial.Path);
      return u.AbsoluteUri;
    }
    /// <summary>
    /// Quotes one argument for a Windows command line; trailing backslashes are doubled so the
    /// closing quote stays unescaped, e.g. C:\out\ becomes "C:\out\\".
    /// </summary>
    public static string Quote(string arg) {
      if (arg.IndexOf('"') != -1) throw new ArgumentException("Invalid double quote in argument.");
      return "\"" + arg + new string('\\', arg.Length - arg.TrimEnd('\\').Length) + "\"";
    }
    /// <summary>
    /// Size text such as "1920 × 1080" of the saved video, or "MP4" when the output could not be
    /// probed.
    /// </summary>
    public string Dimensions { get; private set; }
    readonly CancellationToken stop;
    readonly Action<string, double> report;
    /// <summary>
    /// Scratch folder of the current Save; Run uses it as working directory and ConvertVideo writes
    /// final.mp4 there.
    /// </summary>
    string work;
    public Engine(CancellationToken c, Action<string, double> notify) { stop = c; report = notify; }
    /// <summary>
    /// Starts a bundled tool, passes each stdout and stderr line to the callbacks, waits for exit
    /// and returns its code.
    /// </summary>
    int Run(string prog, IEnumerable<string> args, Action<string> output, Action<string> error) {
      stop.ThrowIfCancellationRequested();
      var info = new ProcessStartInfo(Path.Combine(Bin, prog), string.Join(" ", args.Select(Quote))) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8, StandardErrorEncoding = Encoding.UTF8, WorkingDirectory = work };
      info.EnvironmentVariables["PYTHONUTF8"] = "1";
      info.EnvironmentVariables["DENO_NO_UPDATE_CHECK"] = "1";
      info.EnvironmentVariables["DENO_NO_PROMPT"] = "1";
      using (var p = new Process { StartInfo = info }) {
        p.OutputDataReceived += (o, v) => { if (v.Data != null) output(v.Data); };
        p.ErrorDataReceived += (o, v) => { if (v.Data != null) error(v.Data); };
        IntPtr job = CreateJobObject(IntPtr.Zero, null);
        try {
          p.Start();
          bool group = job != IntPtr.Zero && AssignProcessToJobObject(job, p.Handle);
          // On cancel the job is terminated, ending child processes too; without a job, or if that
          // call fails, only the tool itself is killed. Errors are swallowed because the process
          // may already have exited.
          using (stop.Register(() => { try { if (!group || !TerminateJobObject(job, 1)) p.Kill(); } catch { } })) {
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            p.WaitForExit();
          }
          // A cancel that killed the tool throws here instead of returning its exit code.
          stop.ThrowIfCancellationRequested();
          return p.ExitCode;
        } finally { if (job != IntPtr.Zero) CloseHandle(job); }
      }
    }
    static string Unjson(string raw) {
      try { return new JavaScriptSerializer().Deserialize<string>(raw); } catch { return null; }
    }
    /// <summary>
    /// Maps tool error text to a user message by substring; checks run in order and the first match
    /// wins, so "HTTP Error 403: Private video" gives the sign-in message.
    /// </summary>
    static string Friendly(string err) {
      string e = err.ToLowerInvariant();
      if (e.Contains("disk") || e.Contains("no space")) return "There isn’t enough disk space. Choose another folder.";
      if (e.Contains("sign in") || e.Contains("login") || e.Contains("private") || e.Contains("members-only")) return "This site requires sign-in. Try another public video.";
      if (e.Contains("unsupported url") || e.Contains("invalid url")) return "That site or link isn’t supported. Try the video’s own page.";
      if (e.Contains("403") || e.Contains("429") || e.Contains("blocked")) return "The site declined this request. Try again later.";
      if (e.Contains("timed out") || e.Contains("resolve") || e.Contains("connection")) return "Connection failed. Check your internet and try again.";
      if (e.Contains("live_status") || e.Contains("is_live")) return "Wait until the live broadcast is over, then try again.";
      if (e.Contains("not available") || e.Contains("unavailable")) return "That video is unavailable. Check the link or try another quality.";
      return "Couldn’t save this video. Check that the link is public and playable.";
    }
    /// <summary>
    /// The link is validated before any tool is unpacked, and the scratch folder is created inside
    /// the target folder, so the final move stays within it.
    /// </summary>
    public string Save(string raw, string folder, int limit, bool mp4 = false) {
      string source = Link(raw);
      report("Getting ready…", -1);
      Unpack();
      stop.ThrowIfCancellationRequested();
      Directory.CreateDirectory(folder);
      work = Path.Combine(folder, ".clipport-" + Guid.NewGuid().ToString("N").Substring(0, 16));
      Directory.CreateDirectory(work);
      // The finally block deletes the scratch folder only if it is a direct .clipport- child of
      // the target folder and not a reparse point; cleanup errors are ignored.
      try {
        try { File.SetAttributes(work, FileAttributes.Hidden); } catch { }
        string title = "Video", result = null, lastError = "";
        // Format sort keys: with limit 720 this starts "res:720,proto:https"; the MP4 variant
        // ranks H.264, AAC and mp4/m4a next, the other ranks frame rate first.
        string sort = (limit > 0 ? "res:" + limit : "res") + ",proto:https," + (mp4 ? "vcodec:h264,acodec:aac,ext:mp4:m4a" : "fps,ext:mp4:m4a,vcodec:h264,acodec:aac");
        bool split = false;
        double high = 0;
        // The --print options emit prefixed lines (S| second format id, T| title, F| final path,
        // P| progress) that the output handler below parses.
        var args = new[] { "--ignore-config", "--no-plugin-dirs", "--no-playlist", "--playlist-end", "1", "--no-cache-dir", "--no-remote-components",
          "--js-runtimes", "deno:" + Path.Combine(Bin, "deno.exe"), "--ffmpeg-location", Bin, "--encoding", "utf-8", "--no-simulate", "--no-color", "--newline",
          "--progress", "--progress-delta", "0.4", "--progress-template", "download:P|%(progress._percent_str)s|%(progress.info_dict.vcodec)s",
          "--print", "before_dl:S|%(requested_formats.1.format_id)s", "--print", "before_dl:T|%(title)j", "--print", "after_move:F|%(filepath)j",
          "--match-filter", "!is_live & !is_upcoming", "--socket-timeout", "22", "--retries", "2", "--extractor-retries", "2",
          "--format-sort-force", "-S", sort, "-f", "bv*+ba/b/bv", "--concurrent-fragments", "4",
          "--abort-on-unavailable-fragments", "-o", "media.%(ext)s", "--", source };
        report("Reading the video link…", -1);
        // Stderr keeps its first line until an ERROR: line appears; after that the latest ERROR:
        // line is kept for Friendly.
        int code = Run("yt-dlp.exe", args, line => {
          // S| prints NA when one combined format was chosen, so any other value means two
          // separate streams.
          if (line.StartsWith("S|")) { split = line.Substring(2).Trim() != "NA"; }
          else if (line.StartsWith("T|")) { title = Unjson(line.Substring(2)) ?? "Video"; report("Starting the download…", -1); }
          else if (line.StartsWith("F|")) result = Unjson(line.Substring(2));
          else if (line.StartsWith("P|")) {
            string[] field = line.Split('|');
            double value;
            if (!double.TryParse(field[1].Trim().TrimEnd('%'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value)) value = -1;
            bool audio = field.Length > 2 && field[2].Trim() == "none";
            if (value < 0) report("Downloading…", high > 0 ? high : -1);
            else {
              // When split, a stream reporting vcodec none fills 95–99 and the other 0–95, so 50%
              // gives 97 or 47.5; a single stream maps 50% to 49.5.
              double phase = split ? (audio ? 95 + value * 0.04 : value * 0.95) : value * 0.99;
              high = Math.Max(high, Math.Min(99, phase));
              report("Downloading   " + Math.Floor(high) + "%", high);
            }
          }
        }, line => { if (line.Contains("ERROR:") || lastError.Length == 0) lastError = line; });
        // Success needs exit code 0 and an existing final path whose folder is exactly the scratch
        // folder.
        if (code != 0 || String.IsNullOrWhiteSpace(result) || !File.Exists(result) || !String.Equals(Path.GetDirectoryName(Path.GetFullPath(result)), work, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException(Friendly(lastError));
        return mp4 ? ConvertVideo(result, folder, title, limit) : SaveOriginal(result, folder, title, limit);
      } finally { try { if (Directory.Exists(work) && Path.GetDirectoryName(work).TrimEnd('\\') == folder.TrimEnd('\\') && Path.GetFileName(work).StartsWith(".clipport-") && (File.GetAttributes(work) & FileAttributes.ReparsePoint) == 0) Directory.Delete(work, true); } catch { } }
    }
    string SaveOriginal(string input, string dir, string title, int limit) {
      /* Leave the source untouched and verify the chosen limit. */
      string info = null;
      int pixels = 0;
      // FFmpeg given only an input prints stream details to stderr; the exit code is ignored and
      // the first Video: line with a WxH size is used.
      Run("ffmpeg.exe", new[] { "-nostdin", "-hide_banner", "-i", input }, s => { }, s => {
        if (info == null && s.Contains("Video:")) {
          var m = Regex.Match(s, @"\b(\d{2,5})x(\d{2,5})\b");
          if (m.Success) {
            int x = int.Parse(m.Groups[1].Value), y = int.Parse(m.Groups[2].Value);
            info = x + " × " + y;
            // The shorter side is compared with limit, so 1920×1080 under a 720 limit is rejected.
            pixels = Math.Min(x, y);
          }
        }
      });
      // Files under 64 bytes count as empty downloads.
      if (info == null || new FileInfo(input).Length < 64) throw new InvalidOperationException("No playable video was found.");
      if (limit > 0 && pixels > limit) throw new InvalidOperationException("Only a larger source is available. Choose Best to keep it or MP4 to resize.");
      Dimensions = info;
      stop.ThrowIfCancellationRequested();
      return FileHelper.Save(dir, title, input);
    }
    /// <summary>
    /// Writes final.mp4 in the scratch folder, copying H.264 video and AAC audio where allowed and
    /// re-encoding otherwise.
    /// </summary>
    string ConvertVideo(string input, string dir, string title, int limit) {
      report("Preparing the MP4…", -1);
      string video = "", sound = "";
      double seconds = 0;
      Run("ffmpeg.exe", new[] { "-nostdin", "-hide_banner", "-i", input }, s => { }, s => {
        if (s.Contains("Video:") && video.Length == 0) video = s;
        if (s.Contains("Audio:") && sound.Length == 0) sound = s;
        var m = Regex.Match(s, @"Duration: (\d+):(\d+):([\d.]+)");
        // Duration hh:mm:ss.ss becomes seconds, e.g. 00:01:30.50 gives 90.5, for the percentage
        // below.
        if (m.Success) seconds = 3600 * double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) + 60 * double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) + double.Parse(m.Groups[3].Value, System.Globalization.CultureInfo.InvariantCulture);
      });
      if (video == "") throw new InvalidOperationException("The link didn’t return a playable video.");
      var dimensions = Regex.Match(video, @"\b(\d{2,5})x(\d{2,5})\b");
      int sourceWidth = 0, sourceHeight = 0; if (dimensions.Success) { sourceWidth = int.Parse(dimensions.Groups[1].Value); sourceHeight = int.Parse(dimensions.Groups[2].Value); }
      // Resizing happens only when the shorter side exceeds limit; an unparsed size stays 0 and
      // never resizes.
      bool resize = limit > 0 && Math.Min(sourceWidth, sourceHeight) > limit;
      // Stream copy needs no resize, H.264 and 8-bit yuv420p; a 10le pixel format forces
      // re-encoding.
      bool copy = !resize && video.Contains("Video: h264") && video.Contains("yuv420p") && !video.Contains("10le");
      string final = Path.Combine(work, "final.mp4");
      var args = new List<string> { "-hide_banner", "-nostdin", "-loglevel", "error", "-progress", "pipe:1", "-nostats", "-i", input, "-map", "0:v:0", "-map", "0:a:0?", "-map_metadata", "-1", "-map_chapters", "-1" };
      if (copy) args.AddRange(new[] { "-c:v", "copy" });
      else args.AddRange(new[] { "-c:v", "libx264", "-pix_fmt", "yuv420p", "-crf", "17", "-preset", "veryfast", "-vf", resize ? (sourceWidth > sourceHeight ? "scale=-2:" + limit : "scale=" + limit + ":-2") : "pad=ceil(iw/2)*2:ceil(ih/2)*2" });
      if (sound.Contains("Audio: aac")) args.AddRange(new[] { "-c:a", "copy" });
      else args.AddRange(new[] { "-c:a", "aac", "-b:a", "192k" });
      args.AddRange(new[] { "-movflags", "+faststart", final });
      int code = Run("ffmpeg.exe", args, s => {
        double value;
        if (s.StartsWith("out_time_us=") && seconds > 0 && double.TryParse(s.Substring(12), out value)) {
          // out_time_us is in microseconds, so dividing by seconds and 10000 yields a percent:
          // 30,000,000 at 60 s gives 50.
          double p = Math.Max(0, Math.Min(99, value / seconds / 10000));
          report((copy ? "Saving MP4" : "Converting to MP4") + "   " + Math.Floor(p) + "%", p);
        }
      }, _ => { });
      if (code != 0 || !File.Exists(final) || new FileInfo(final).Length < 64) throw new InvalidOperationException("MP4 conversion failed. Check free space and try again.");
      stop.ThrowIfCancellationRequested();
      string written = null;
      // The written file is probed again so Dimensions reports the output size, not the source
      // size.
      Run("ffmpeg.exe", new[] { "-nostdin", "-hide_banner", "-i", final }, s => { }, s => { if (written == null && s.Contains("Video:")) { var m = Regex.Match(s, @"\b(\d{2,5})x(\d{2,5})\b"); if (m.Success) written = m.Groups[1].Value + " × " + m.Groups[2].Value; } });
      Dimensions = written ?? "MP4";
      stop.ThrowIfCancellationRequested();
      return FileHelper.Save(dir, title, final);
    }
  }
}

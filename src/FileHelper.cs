/*
 * Makes a Windows-safe file name from a video title and moves a downloaded file into the chosen
 * folder under it, adding " (n)" when the name is taken.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace ClipPort {
  static class FileHelper {
    public static string SanitizeFileName(string title) {
      // Invalid characters act as separators, so "a//b?c" becomes "a_b_c"; bidi control marks and
      // edge dots are then removed.
      string s = string.Join("_", (title ?? "").Split(System.IO.Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries));
      s = Regex.Replace(s, @"[\u200E\u200F\u202A-\u202E\u2066-\u2069]", "").Trim().Trim('.').Trim();
      if (String.IsNullOrWhiteSpace(s)) s = "Video";
      if (Regex.IsMatch(s, @"^(?:con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\.|$)", RegexOptions.IgnoreCase)) s = "_" + s;
      if (s.Length > 112) s = s.Substring(0, 112).TrimEnd('.', ' ');
      // Cutting at 112 characters can split a surrogate pair, so a trailing high surrogate is
      // dropped.
      if (char.IsHighSurrogate(s.Last())) s = s.Substring(0, s.Length - 1);
      return s;
    }

    public static string Save(string dir, string name, string from) {
      string ext = System.IO.Path.GetExtension(from).ToLowerInvariant();
      if (!new[] { ".mp4", ".mov", ".webm", ".mkv", ".avi", ".m4v", ".ts", ".mpg", ".mpeg", ".flv", ".ogv", ".m2ts", ".3gp", ".wmv" }.Contains(ext))
        throw new InvalidOperationException("The original format isn’t supported. Try MP4 instead.");
      string baseName = SanitizeFileName(name);
      if (baseName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
        baseName = baseName.Substring(0, baseName.Length - ext.Length);
      for (int i = 0; i < 10000; i++) {
        string path = System.IO.Path.Combine(dir, baseName + (i > 0 ? " (" + i + ")" : "") + ext);
        if (System.IO.File.Exists(path) || System.IO.Directory.Exists(path)) continue;
        try {
          System.IO.File.Move(from, path);
          return path;
        } catch (System.IO.IOException) {
          // A failed move goes on to the next name only when the target appeared meanwhile; any
          // other failure propagates.
          if (!System.IO.File.Exists(path)) throw;
        }
      }
      throw new System.IO.IOException("Please choose another folder.");
    }
  }
}

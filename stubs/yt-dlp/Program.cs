/*
 * Stand-in for yt-dlp.exe, for the tests under Mono only: the Windows build that ClipPort bundles
 * cannot run here and no video site can be reached. It does the part of a download that Engine
 * relies on: fetches the URL after "--" over HTTP into the -o template (ext from the URL's file
 * name, title its name without the extension) in the working directory, prints the --print lines
 * before and after the download and the --progress-template line after each chunk, and on an HTTP
 * failure writes an ERROR: line to stderr and exits with 1. Other options are accepted and ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Program {
  static readonly Dictionary<string, object> fields = new Dictionary<string, object>();

  // Fills %(name)s with the field's text and %(name)j with its JSON; a field it lacks is NA.
  static string Fill(string template) {
    return Regex.Replace(template, @"%\(([\w.]+)\)([sj])", m => {
      object value;
      if (!fields.TryGetValue(m.Groups[1].Value, out value)) value = "NA";
      return m.Groups[2].Value == "j" ? new JavaScriptSerializer().Serialize(value) : value.ToString();
    });
  }

  static int Main(string[] args) {
    Console.OutputEncoding = new UTF8Encoding(false);
    var prints = new List<string[]>();
    string output = "%(title)s.%(ext)s", progress = null;
    int end = Array.IndexOf(args, "--");
    for (int i = 0; i < end; i++) {
      if (args[i] == "--print") prints.Add(args[++i].Split(new[] { ':' }, 2));
      else if (args[i] == "--progress-template") progress = args[++i].Split(new[] { ':' }, 2).Last();
      else if (args[i] == "-o") output = args[++i];
    }
    var url = new Uri(args[end + 1]);
    string name = Uri.UnescapeDataString(url.Segments.Last());
    fields["title"] = Path.GetFileNameWithoutExtension(name);
    fields["ext"] = Path.GetExtension(name).TrimStart('.');
    string path = Path.Combine(Environment.CurrentDirectory, Fill(output));
    fields["filepath"] = path;
    foreach (var p in prints.Where(p => p[0] == "before_dl")) Console.WriteLine(Fill(p[1]));
    try {
      using (var response = WebRequest.Create(url).GetResponse())
      using (var from = response.GetResponseStream())
      using (var to = File.Create(path)) {
        var buffer = new byte[65536];
        long done = 0;
        for (int n; (n = from.Read(buffer, 0, buffer.Length)) > 0;) {
          to.Write(buffer, 0, n);
          done += n;
          fields["progress._percent_str"] = response.ContentLength > 0 ? string.Format(CultureInfo.InvariantCulture, "{0,5:F1}%", 100.0 * done / response.ContentLength) : "Unknown %";
          if (progress != null) Console.WriteLine(Fill(progress));
        }
      }
    } catch (WebException e) {
      Console.Error.WriteLine("ERROR: " + e.Message);
      return 1;
    }
    foreach (var p in prints.Where(p => p[0] == "after_move")) Console.WriteLine(Fill(p[1]));
    return 0;
  }
}

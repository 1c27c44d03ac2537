using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace ClipPort.Tests {
  /// <summary>
  /// Points Engine.Root at a temporary folder holding the stand-ins, makes a 320×240 clip with
  /// ffmpeg and serves it on this machine's host name: /My clip.mp4 whole, /slow.mp4 one chunk
  /// at a time, /denied.mp4 with 403.
  /// </summary>
  public class Site : IDisposable {
    public readonly string Root = Path.Combine(Path.GetTempPath(), "clipport-test-" + Guid.NewGuid().ToString("N"));
    public readonly string Address;
    readonly HttpListener listener = new HttpListener();
    readonly byte[] clip;

    public Site() {
      Engine.Root = Root;
      string tools = Path.Combine(Root, "tools-v1");
      Directory.CreateDirectory(tools);
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "yt-dlp.exe"), Path.Combine(tools, "yt-dlp.exe"));
      File.Copy("/usr/bin/ffmpeg", Path.Combine(tools, "ffmpeg.exe"));
      string made = Path.Combine(Root, "clip.mp4");
      // Two seconds of test pattern with a sine tone, in H.264 and AAC; waiting for exit ensures
      // the file is complete before it is read.
      using (var p = Process.Start(new ProcessStartInfo("/usr/bin/ffmpeg", "-v error -f lavfi -i testsrc=size=320x240:rate=10 -f lavfi -i sine -t 2 -c:v libx264 -pix_fmt yuv420p -c:a aac " + made) { UseShellExecute = false })) p.WaitForExit();
      clip = File.ReadAllBytes(made);
      // Binding port 0 lets the OS pick a free port, which is released at once so HttpListener can
      // take it.
      var free = new TcpListener(IPAddress.Any, 0);
      free.Start();
      int port = ((IPEndPoint)free.LocalEndpoint).Port;
      free.Stop();
      // The host name is used instead of localhost because Engine.Link refuses loopback links.
      Address = "http://" + Dns.GetHostName() + ":" + port + "/";
      listener.Prefixes.Add(Address);
      listener.Start();
      new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve() {
      while (listener.IsListening) {
        HttpListenerContext c;
        // Closing the listener in Dispose makes GetContext throw, and either exception ends this
        // loop.
        try { c = listener.GetContext(); } catch (HttpListenerException) { return; } catch (ObjectDisposedException) { return; }
        // Each request runs on the thread pool so the slow response does not block others; the
        // empty catch keeps a dropped connection from crashing the test run.
        ThreadPool.QueueUserWorkItem(_ => {
          try {
            string path = c.Request.Url.AbsolutePath;
            if (path == "/denied.mp4") c.Response.StatusCode = 403;
            else if (path == "/slow.mp4") {
              // The declared 16 MiB is far more than the at most 200 KiB written over about 20
              // seconds, so the download stays in progress long enough to be cancelled.
              c.Response.ContentLength64 = 1 << 24;
              for (int i = 0; i < 200; i++) { c.Response.OutputStream.Write(clip, 0, 1024); c.Response.OutputStream.Flush(); Thread.Sleep(100); }
            } else {
              c.Response.ContentLength64 = clip.Length;
              c.Response.OutputStream.Write(clip, 0, clip.Length);
            }
            c.Response.Close();
          } catch { }
        });
      }
    }

    public string Folder() { return Path.Combine(Root, Guid.NewGuid().ToString("N")); }

    public void Dispose() {
      listener.Close();
      Directory.Delete(Root, true);
    }
  }

  /// <summary>
  /// xUnit builds one Site for all tests in this class and disposes it after the last one.
  /// </summary>
  public class JobTests : IClassFixture<Site> {
    readonly Site site;
    public JobTests(Site site) { this.site = site; }

    static Engine NewEngine() { return new Engine(CancellationToken.None, (text, value) => { }); }

    [Fact]
    public void UnpackInstallsTheNotices() {
      Engine.Unpack();
      using (var zip = new ZipArchive(typeof(Engine).Assembly.GetManifestResourceStream("tools.zip")))
      using (var bundled = new StreamReader(zip.GetEntry("Notices.txt").Open()))
        Assert.Equal(bundled.ReadToEnd(), File.ReadAllText(Path.Combine(site.Root, "tools-v1", "Notices.txt")));
    }

    [Fact]
    public void SavesTheOriginalUnderItsTitle() {
      string folder = site.Folder();
      var engine = NewEngine();
      Assert.Equal(Path.Combine(folder, "My clip.mp4"), engine.Save(site.Address + "My%20clip.mp4", folder, 0));
      Assert.Equal("320 × 240", engine.Dimensions);
    }

    [Fact]
    public void RefusesAnOriginalLargerThanTheLimit() {
      // A limit of 120 is below the clip's 240 height, and without the fourth argument the save is
      // refused.
      var e = Assert.Throws<InvalidOperationException>(() => NewEngine().Save(site.Address + "My%20clip.mp4", site.Folder(), 120));
      Assert.Equal("Only a larger source is available. Choose Best to keep it or MP4 to resize.", e.Message);
    }

    [Fact]
    public void ResizesAnMp4ToTheLimit() {
      string folder = site.Folder();
      var engine = NewEngine();
      // With resizing allowed the clip keeps its 4:3 shape: 320 × 120 / 240 gives a width of 160.
      Assert.Equal(Path.Combine(folder, "My clip.mp4"), engine.Save(site.Address + "My%20clip.mp4", folder, 120, true));
      Assert.Equal("160 × 120", engine.Dimensions);
    }

    [Fact]
    public void CancelDuringTheDownloadLeavesNoScratchFolder() {
      string folder = site.Folder();
      var c = new CancellationTokenSource();
      // Cancels on the first progress text that starts with "Downloading", while the slow response
      // is still arriving.
      var engine = new Engine(c.Token, (text, value) => { if (text.StartsWith("Downloading")) c.Cancel(); });
      Assert.ThrowsAny<OperationCanceledException>(() => engine.Save(site.Address + "slow.mp4", folder, 0));
      Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void AFailingSiteGivesAFriendlyMessage() {
      var e = Assert.Throws<InvalidOperationException>(() => NewEngine().Save(site.Address + "denied.mp4", site.Folder(), 0));
      Assert.Equal("The site declined this request. Try again later.", e.Message);
    }
  }
}

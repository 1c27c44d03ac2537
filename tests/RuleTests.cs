/*
 * Checks the input rules without any network: Engine.Link turns pasted text into one http or https
 * video link or throws ArgumentException with a message for the user, Engine.Quote wraps a path
 * for a command line, and FileHelper.Save places a file under a free name.
 */
using System;
using System.IO;
using Xunit;

namespace ClipPort.Tests {
  public class RuleTests {
    [Fact]
    public void LinkAddsTheSchemeToABareShortLink() {
      Assert.Equal("https://youtu.be/abc", Engine.Link(" youtu.be/abc "));
    }

    [Fact]
    public void LinkRefusesWhatIsNotOneWebLink() {
      // Empty text, several words, a non-web scheme, a loopback host and a link with credentials
      // all give the same message.
      foreach (var raw in new[] { "", "two words", "file:///tmp/a.mp4", "http://localhost/v.mp4", "https://user:pw@example.com/v" })
        Assert.Equal("Copy a single video link, then try again.", Assert.Throws<ArgumentException>(() => Engine.Link(raw)).Message);
    }

    [Fact]
    public void LinkRefusesChannelsAndPlaylists() {
      // A site's bare root counts as a channel.
      foreach (var raw in new[] { "https://www.youtube.com/playlist?list=x", "youtube.com/@someone", "m.youtube.com/channel/x", "https://youtube.com/" })
        Assert.Equal("Use the link to one video, not a channel or playlist.", Assert.Throws<ArgumentException>(() => Engine.Link(raw)).Message);
    }

    [Fact]
    public void LinkDropsTheQueryOfACommonsFilePage() {
      Assert.Equal("https://commons.wikimedia.org/wiki/File:X.webm", Engine.Link("commons.wikimedia.org/wiki/File:X.webm?uselang=de#top"));
    }

    [Fact]
    public void QuoteDoublesTrailingBackslashesAndRefusesQuotes() {
      // The trailing backslash is doubled so that it cannot escape the closing quote under the
      // usual Windows argument rules.
      Assert.Equal("\"C:\\out\\\\\"", Engine.Quote("C:\\out\\"));
      Assert.Throws<ArgumentException>(() => Engine.Quote("a\"b"));
    }

    [Fact]
    public void SaveNumbersATakenNameAndRefusesOtherFormats() {
      string dir = Path.Combine(Path.GetTempPath(), "clipport-test-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(dir);
      try {
        File.WriteAllText(Path.Combine(dir, "Clip.mp4"), "taken");
        File.WriteAllText(Path.Combine(dir, "new.MP4"), "new");
        // The extension check ignores case, and because Clip.mp4 is taken the name gets " (1)".
        Assert.Equal(Path.Combine(dir, "Clip (1).mp4"), FileHelper.Save(dir, "Clip.mp4", Path.Combine(dir, "new.MP4")));
        File.WriteAllText(Path.Combine(dir, "tool.exe"), "x");
        Assert.Throws<InvalidOperationException>(() => FileHelper.Save(dir, "Clip", Path.Combine(dir, "tool.exe")));
      } finally { Directory.Delete(dir, true); }
    }
  }
}

/*
 * Loads the embedded ui.xaml and checks that every name the window code looks up is present with
 * the expected element type.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace ClipPort.Tests {
  public class WindowTests {
    [Fact]
    public void EveryNameProgramLooksUpHasItsType() {
      XDocument ui;
      using (var s = typeof(Engine).Assembly.GetManifestResourceStream("ui.xaml")) ui = XDocument.Load(s);
      // Only plain Name attributes are collected, and ToDictionary throws on a repeated name, so
      // names must also be unique.
      var named = ui.Descendants().Where(e => e.Attribute("Name") != null).ToDictionary(e => e.Attribute("Name").Value);
      var expected = new Dictionary<string, string> {
        { "InputBox", "Border" }, { "Url", "TextBox" }, { "Hint", "TextBlock" }, { "Clear", "Button" }, { "Go", "Button" }, { "Arrow", "Path" },
        { "ButtonText", "TextBlock" }, { "Progress", "ProgressBar" }, { "Status", "TextBlock" }, { "Open", "Button" }, { "Format", "Border" },
        { "MP4", "RadioButton" }, { "Quality", "Border" }, { "Destination", "TextBlock" }, { "Change", "Button" }, { "Folder", "Button" }
      };
      foreach (var pair in expected) Assert.Equal(pair.Value, named[pair.Key].Name.LocalName);
      // The quality choices must be the single UniformGrid inside the Quality border.
      var grid = Assert.Single(named["Quality"].Elements());
      Assert.Equal("UniformGrid", grid.Name.LocalName);
      var buttons = grid.Elements().Where(e => e.Name.LocalName == "RadioButton").ToList();
      int limit;
      // Each choice's Tag must parse as an integer limit, and exactly one is checked by default.
      Assert.All(buttons, b => Assert.True(int.TryParse((string)b.Attribute("Tag"), out limit)));
      Assert.Single(buttons, b => (string)b.Attribute("IsChecked") == "True");
    }
  }
}

/*
 * Loads MainWindow.xaml from the Tidr assembly's embedded resources as plain XML. It checks that
 * every element the window code looks up exists by name, with the expected element type. It also
 * checks the range choices, the column counts of the size bars, and the buttons in the list row
 * templates.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tidr.Tests {
  // WPF does not run here: the window's XAML is read as XML, as MainWindow loads it from Tidr.exe.
  public class WindowXamlTests {
    /// <summary>
    /// The XAML namespace that holds the x:Name and x:Class attributes.
    /// </summary>
    static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";

    // Every name MainWindow.cs looks up, with the type it casts to.
    static readonly Dictionary<string, string[]> Looked = new Dictionary<string, string[]> {
      { "Border", new[] { "ChromePill" } },
      { "Ellipse", new[] { "ChromeDot" } },
      { "Button", new[] { "CleanBtn", "CloseChromeBtn", "DoneBtn", "DetailsBtn", "UndoBtn", "BackupsBtn", "BackupsBackBtn",
                          "OpenBackupsBtn", "MenuOpenBtn", "MenuDeleteBtn" } },
      { "CheckBox", new[] { "ChkCache", "ChkCode", "TglDeep", "ChkHistory", "ChkCookies", "ChkPasswords", "ChkAutofill",
                            "TglBackup", "SelectAll" } },
      { "ComboBox", new[] { "RangeBox" } },
      { "Grid", new[] { "MainView", "ResultView", "BackupsView", "Busy", "DriveBar", "BarBefore", "BarAfter" } },
      { "ItemsControl", new[] { "ProfileList", "SafetyList", "BackupList" } },
      { "Popup", new[] { "ProfileMenu" } },
      { "StackPanel", new[] { "BackupRow" } },
      { "TextBlock", new[] { "BusyText", "ProfileCount", "RangeNote", "BigSize", "BigLabel", "SafeLine", "DriveTitle", "FreeNow",
                             "AfterClean", "ChromeText", "ResTitle", "ResFreed", "ResDrive", "ResBefore", "ResAfter", "ResPlus",
                             "ResSummary", "NoBackups", "BackupsInfo" } },
    };

    [Fact]
    public void WindowHoldsEveryElementTheCodeLooksUp() {
      XDocument doc;
      using (var stream = typeof(Program).Assembly.GetManifestResourceStream("Tidr.MainWindow.xaml"))
        doc = XDocument.Load(stream);
      Assert.Equal("Window", doc.Root.Name.LocalName);
      // The root must not carry an x:Class attribute.
      Assert.Null(doc.Root.Attribute(X + "Class"));
      // ToDictionary throws on a repeated x:Name, so a duplicate name also fails this test.
      var named = doc.Descendants().Where(e => e.Attribute(X + "Name") != null)
        .ToDictionary(e => (string)e.Attribute(X + "Name"));

      foreach (var kv in Looked)
        foreach (var name in kv.Value) {
          Assert.True(named.ContainsKey(name), name + " is missing");
          Assert.Equal(kv.Key, named[name].Name.LocalName);
          // Elements named inside a template belong to the template's own name scope, so the
          // window would not find them by name.
          Assert.DoesNotContain(named[name].Ancestors(), a => a.Name.LocalName.EndsWith("Template"));
        }

      // The choices must come in this order, and the last one, "All time", must be the one
      // preselected.
      Assert.Equal(new[] { "Last hour", "Last 24 hours", "Last 7 days", "Last 4 weeks", "All time" },
        named["RangeBox"].Elements().Select(e => (string)e.Attribute("Content")));
      Assert.Equal("True", (string)named["RangeBox"].Elements().Last().Attribute("IsSelected"));

      // DriveBar needs three columns, and the before and after bars two each.
      foreach (var bar in new Dictionary<string, int> { { "DriveBar", 3 }, { "BarBefore", 2 }, { "BarAfter", 2 } })
        Assert.Equal(bar.Value, named[bar.Key].Descendants().Count(e => e.Name.LocalName == "ColumnDefinition"));

      // Each list's row template must hold a button whose Tag is "more" or "restore", and that
      // button must sit inside a DataTemplate.
      foreach (var row in new Dictionary<string, string> { { "ProfileList", "more" }, { "BackupList", "restore" } })
        Assert.Contains(named[row.Key].Descendants(), e => e.Name.LocalName == "Button" && (string)e.Attribute("Tag") == row.Value
          && e.Ancestors().Any(a => a.Name.LocalName == "DataTemplate"));
    }
  }
}

/*
 * Loads the built setup executable once and checks its embedded resources through that shared
 * assembly. The layout resource must be a WPF Window holding each named page and control with the
 * expected element type, plus two brush keys. The config resource must have three non-empty lines,
 * and the icon, artwork and payload resources must exist and be non-empty.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Xunit;

public class ResourceTests
{
    /// <summary>
    /// Five levels up from the test output folder is the repository root, and the test's own
    /// configuration folder name is reused so the matching build is checked.
    /// </summary>
    static readonly Assembly Setup = Assembly.LoadFile(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../RugPatrolSetup/bin",
        new DirectoryInfo(AppContext.BaseDirectory).Parent.Name, "net48/RugPatrolSetup.exe")));

    static string Read(string name) { using (var reader = new StreamReader(Setup.GetManifestResourceStream(name))) return reader.ReadToEnd(); }

    [Fact]
    public void LayoutHoldsEveryElementTheWizardFinds()
    {
        XNamespace x = "http://schemas.microsoft.com/winfx/2006/xaml", wpf = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        var window = XDocument.Parse(Read("SetupLayout")).Root;
        Assert.Equal(wpf + "Window", window.Name);
        // ToDictionary throws on a repeated x:Name, so duplicate names also fail this test.
        var named = window.Descendants().Where(element => element.Attribute(x + "Name") != null).ToDictionary(element => (string)element.Attribute(x + "Name"), element => element.Name.LocalName);
        foreach (var page in new[] { "Welcome", "Options", "Installing", "Finished", "PinHelp" }) Assert.Contains(page, named.Keys);
        // Each entry is "ElementType Name"; a missing name yields null and fails the comparison.
        foreach (var kind in new[] { "Image Artwork", "TextBlock StepWelcome", "TextBlock StepOptions", "TextBlock StepInstall", "TextBlock StepFinish", "TextBlock Version", "TextBlock Message",
            "Button Next", "Button Back", "Button Cancel", "Button Browse", "TextBox Folder", "Label FolderLabel", "CheckBox Desktop", "CheckBox Pin", "CheckBox Run" })
            Assert.Equal(kind.Split(' ')[0], named.TryGetValue(kind.Split(' ')[1], out var found) ? found : null);
        var keys = window.Element(wpf + "Window.Resources").Elements().Select(brush => (string)brush.Attribute(x + "Key")).ToList();
        Assert.Contains("Accent", keys); Assert.Contains("Muted", keys);
    }

    [Fact]
    public void ConfigAndEveryOtherResourceAreThere()
    {
        // TrimEnd stops a final newline from counting as an extra empty line, and Trim strips the
        // carriage return left by CRLF endings.
        var config = Read("SetupConfig").TrimEnd().Split('\n').Select(line => line.Trim()).ToArray();
        Assert.Equal(3, config.Length); Assert.DoesNotContain("", config);
        foreach (var name in new[] { "SetupIcon", "SetupArtwork", "InstallPayload" })
            using (var stream = Setup.GetManifestResourceStream(name)) { Assert.NotNull(stream); Assert.True(stream.Length > 0, name); }
    }
}

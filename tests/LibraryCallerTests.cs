/*
 * Runs a small app built on the library inside the in-process shell and checks each hook it uses:
 * extra game-page notes, an added command bar button, a replacement general settings section, an
 * answered variable request and a settings-change event. The launch handler sets every hook before
 * navigating to GamePage. The test then scripts the user through console input, and each assertion
 * reads the captured console text afterwards.
 */
using System;
using System.IO;
using PriviFen.App;
using PriviFen.PCE;
using Windows.ApplicationModel.Activation;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

/// <summary>An app of its own that uses the library's hooks, run in the phone shell.</summary>
[Collection("in process")]
public class LibraryCallerTests
{
    /// <summary>
    /// Created once for the class; the RequestVariable handler hands this folder back for the key
    /// saveRamDirectory, so the .sav file checked later is expected here.
    /// </summary>
    private static readonly string SaveRam = Directory.CreateTempSubdirectory("sram").FullName;

    public sealed class CallerSection : ISettingsFlyoutSection
    {
        public UIElement Control { get; } = new TextBlock { Text = "Caller's own section" };
    }

    private sealed class CallerApp : Application
    {
        protected override void OnLaunched(LaunchActivatedEventArgs e)
        {
            // All hooks are set before Navigate creates the GamePage; the test expects these notes
            // after the default note, joined by a newline.
            Configurations.Default.GamePageAdditonalNotes = "Pinch to save.";
            Configurations.Default.SettingsFlyoutGeneralSectionType = typeof(CallerSection);
            Events.Settings.GamePageAddCommands += (s, a) => a.BottomCommandBar.PrimaryCommands.Add(new AppBarButton { Label = "cheats" });
            Events.Settings.RequestVariable += (s, a) => { if (a.Key == "saveRamDirectory") a.Value = SaveRam; };
            Events.Settings.TouchpadSettingChanged += (s, a) => Console.WriteLine("caller: touchpad setting changed");
            var frame = new Frame();
            Window.Current.Content = frame;
            frame.Navigate(typeof(GamePage), new OELaunchArguments
            {
                Machine = PceMachine.Default,
                BundledGamePath = "Files/Games/Tongueman's Logic.pce",
                BundledGameName = "Bundled",
                GameFileTypes = new[] { ".pce" },
            });
            Window.Current.Activate();
        }
    }

    [Fact]
    public void Caller_AddsCommandsNotesASettingsSectionAndAnswersVariables()
    {
        var input = Console.In;
        var output = Console.Out;
        var printed = new StringWriter();
        // Each line is one shell command; the menu power-off is what the test relies on to write
        // the .sav file, and pivot 4 is where the caller's section is expected.
        Console.SetIn(new StringReader(string.Join("\n",
            "screen", "tap Bundled", "tap ...", "tap power", "answer Power OFF",
            "tap ...", "tap settings", "select _pivot 4", "screen", "select _pivot 1", "select _cbTouchpadActionButtons 1")));
        Console.SetOut(printed);
        // Console is process-wide, so both streams are restored in finally even when Start throws.
        try { Application.Start(p => new CallerApp()); }
        finally { Console.SetIn(input); Console.SetOut(output); }

        var text = printed.ToString();
        Assert.Contains("TextBlock _textNote \"Tap browse to open a game file.\\nPinch to save.\"", text);
        Assert.Contains("[purchase] [cheats] [...]", text);
        Assert.True(File.Exists(Path.Combine(SaveRam, "Tongueman's Logic.sav")), text);
        Assert.Contains("TextBlock \"Caller's own section\"", text);
        Assert.Contains("caller: touchpad setting changed", text);
    }
}

/*
 * Drives the app through a Phone harness with scripted commands (tap, pick, select, wait, screen,
 * answer and others), then asserts on the returned text, on the settings map and on files in the
 * local folder. Run covers one whole session, while Start, Send and Quit split a session so files
 * or settings can be read partway through. Kill ends a session without a clean quit. Screens and
 * Frames pull the snapshots and presented-frame counts out of the text, indexed in the order the
 * script asked for screen.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Xunit;

/// <summary>One test a job, each running the app from its start command as its users do.</summary>
public class JobTests
{
    /// <summary>
    /// Tapping the bundled game's button by its caption starts the built-in game, so tests that
    /// need a running game begin their scripts with this command.
    /// </summary>
    private const string Bundled = "tap Tongueman's Logic";

    [Fact]
    public void Launch_ShowsTheGamePageAndSavesTheAppsConfiguration()
    {
        using var phone = new Phone();
        var output = phone.Run("screen");

        Assert.Contains("Button _buttonBundledGame \"Tongueman's Logic\"", output);
        Assert.Contains("TextBlock _textNote \"Tap browse to open a game file.\"", output);
        Assert.Contains("app bar (compact): [browse] [power: off] [reset] [purchase] [...]", output);
        var settings = phone.Settings();
        // Every settings entry is an array, and these tests read the stored value at index 1.
        Assert.Equal("1", settings["config.control.touchpad.controlstyle"][1]);
        Assert.Equal("1.0", settings["config.version"][1]);
        // Both folders must exist right after launch, before any game has been played.
        Assert.True(Directory.Exists(Path.Combine(phone.LocalFolder, "sram")));
        Assert.True(Directory.Exists(Path.Combine(phone.LocalFolder, "SAVES")));
    }

    [Fact]
    public void PlayBundledGame_FramesReachTheGameScreen()
    {
        using var phone = new Phone();
        var output = phone.Run(Bundled, "wait 200", "screen", "wait 200", "screen");

        var frames = Phone.Frames(output);
        // The snapshots are 200 ms apart, so the first count must be positive and the second
        // larger, showing that frames keep arriving. The output is passed as the failure message
        // so a failure shows the whole run.
        Assert.True(frames[0] > 0 && frames[1] > frames[0], output);
        Assert.Contains("frames presented, 256x224", output);
        // While a game runs, the app bar shrinks to minimal and shows only the menu button.
        Assert.Contains("app bar (minimal): [...]", output);
    }

    [Fact]
    public void OpenGameFromStorage_PlaysAZippedGameAndRefusesTooLargeOrEmptyOnes()
    {
        using var phone = new Phone();
        // 5 * 1024 * 1024 + 1 is 5,242,881 bytes, one byte past 5 MiB, and the test expects this
        // file to be refused.
        var tooLarge = phone.Game("big.pce", 5 * 1024 * 1024 + 1);
        var noGame = phone.Zip("nogame.zip", "readme.txt", 10);
        var zipped = phone.Zip("game.zip", "roms/game.pce", 3000);
        // As the other tests show, the first tap on browse opens the browse page and the second
        // opens the file picker from there.
        var output = phone.Run(
            "tap browse", "tap browse", "pick " + tooLarge, "screen",
            "tap browse", "tap browse", "pick " + noGame, "screen",
            "tap browse", "tap browse", "pick " + zipped, "wait 200", "screen");

        var screens = Phone.Screens(output);
        // Neither the too-large file nor the zip without a .pce entry starts a game, so the first
        // two snapshots still show the start page.
        Assert.All(screens.Take(2), s => Assert.Contains("Button _buttonBundledGame", s));
        Assert.Contains("picker: choose a file of .zip, .pce to Play", output);
        // The zip's game sits in a roms/ subfolder and still plays, and it presents 320x224 frames
        // rather than the bundled game's 256x224.
        Assert.Contains("frames presented, 320x224", screens[2]);
    }

    [Fact]
    public void RecentGames_ListsTenGamesPlayedFromStorageAndPlaysTheChosenOne()
    {
        using var phone = new Phone();
        var commands = new[] { "tap browse", "screen", "tap cancel" }.ToList();
        // Eleven games are played, each after opening the menu with "tap ...", so the list must
        // drop the oldest: game10 down to game1 remain and game0 falls out.
        for (int i = 0; i < 11; i++) commands.AddRange(new[] { "tap ...", "tap browse", "tap browse", "pick " + phone.Game("game" + i + ".pce", 100) });
        // The picked name has no extension, yet the check below looks for state.pcess, which must
        // not appear among the recent games.
        commands.AddRange(new[] { "tap ...", "tap save", "tap save as...", "pick " + Path.Combine(phone.Files, "state") });
        // With the list ordered 0 game10, 1 game9, 2 game8, index 3 is game7, and after
        // deactivation the tile must name that game.
        commands.AddRange(new[] { "tap ...", "tap browse", "screen", "select _listViewRecent 3", "deactivate" });
        var output = phone.Run(commands.Concat(new[] { "tile" }).ToArray());

        var screens = Phone.Screens(output);
        // Before any game has been played from storage, the list holds a single placeholder item.
        Assert.Contains("ListView _listViewRecent: selected -1; items: 0 \"recent\"", screens[0]);
        Assert.Contains("items: 0 \"game10.pce\", 1 \"game9.pce\", 2 \"game8.pce\"", screens[1]);
        // The newline right after game1 shows it is the last item, so the list stops at ten
        // entries.
        Assert.Contains("9 \"game1.pce\"\n", screens[1]);
        Assert.DoesNotContain("state.pcess", screens[1]);
        Assert.Contains("tile: game7,", output);
    }

    [Fact]
    public void GameFolder_BrowsesFoldersAndPlaysTheChosenGame()
    {
        using var phone = new Phone();
        phone.Game("b.pce", 100, first: 3);
        phone.Game("sub/c.pce", 100);
        File.WriteAllText(Path.Combine(phone.Files, "notes.txt"), "not a game");
        // This folder is picked as the game folder and then deleted, so the next session must fall
        // back to the browse placeholder.
        var removedFolder = Directory.CreateTempSubdirectory("gone").FullName;
        var output = phone.Run(
            "tap browse", "tap cancel", "screen",
            "tap browse", "back", "screen",
            "tap browse", "tap folder", "pick " + phone.Files, "screen",
            "select _listViewBrowse 0", "screen", "tap up", "screen",
            "select _listViewBrowse 1", "wait 200", "screen",
            "tap ...", "tap browse", "tap folder", "pick " + removedFolder);
        Directory.Delete(removedFolder);
        var afterRemoval = phone.Run("tap ...", "tap browse", "select _pivot 1", "screen");

        var screens = Phone.Screens(output);
        // Cancelling the picker and pressing back both return to the game page.
        Assert.All(screens.Take(2), s => Assert.StartsWith("GamePage", s));
        Assert.All(screens.Take(2), s => Assert.Contains("Button _buttonBundledGame", s));
        // Folders come first with a trailing slash, notes.txt is left out, and up is disabled at
        // the chosen top folder.
        Assert.Contains("ListView _listViewBrowse: selected -1; items: 0 \"sub/\", 1 \"b.pce\"\n", screens[2]);
        Assert.Contains("[up (disabled)]", screens[2]);
        Assert.Contains("items: 0 \"c.pce\"\n", screens[3]);
        Assert.Contains("[up]", screens[3]);
        // Going up from sub brings back the same listing, so index 1 is b.pce, which then plays at
        // 320x240.
        Assert.Contains("items: 0 \"sub/\", 1 \"b.pce\"\n", screens[4]);
        Assert.Contains("frames presented, 320x240", screens[5]);
        Assert.Contains("ListView _listViewBrowse: selected -1; items: 0 \"browse\"\n", afterRemoval);
    }

    [Fact]
    public void RomsPicker_ShowsPlaceholdersWithoutAFolderAndForAnEmptyOne()
    {
        using var phone = new Phone();
        var output = phone.Run("tap browse", "select _pivot 1", "screen", "tap folder", "pick " + phone.Files, "screen");

        var screens = Phone.Screens(output);
        Assert.Contains("ListView _listViewBrowse: selected -1; items: 0 \"browse\"\n", screens[0]);
        // An empty folder shows one item with empty text, which differs from the browse
        // placeholder shown when no folder is set.
        Assert.Contains("ListView _listViewBrowse: selected -1; items: 0 \"\"\n", screens[1]);
    }

    [Fact]
    public void PowerAndReset_AskWhileConfirmationsAreOn()
    {
        using var phone = new Phone();
        phone.Start();
        // Cancelling both the power and reset dialogs leaves the game running, so the bar stays
        // minimal.
        var kept = phone.Send(Bundled, "tap ...", "tap power", "answer Cancel", "tap ...", "tap reset", "answer Cancel", "screen");
        var off = phone.Send("tap ...", "tap reset", "answer Reset", "tap ...", "tap power", "answer Power OFF", "screen");
        // After power is turned back on, confirmations are switched off on settings tab 4, so the
        // next power tap switches off with no dialog.
        var on = phone.Send("tap power", "screen", "tap ...", "tap settings", "select _pivot 4", "tap Ask for confirmations", "back", "tap ...", "tap power", "screen");
        phone.Quit();

        Assert.Contains("app bar (minimal): [...]", kept);
        Assert.Contains("dialog \"Reset Game\"", off);
        Assert.Contains("[power: off]", off);
        // Powering off must leave the game's save under sram, named after the game.
        Assert.True(File.Exists(Path.Combine(phone.LocalFolder, "sram", "Tongueman's Logic.sav")));
        Assert.Contains("app bar (minimal): [...]", Phone.Screens(on)[0]);
        Assert.DoesNotContain("dialog", on);
        Assert.Contains("[power: off]", Phone.Screens(on)[1]);
    }

    [Fact]
    public void QuickSaveAndLoad_FromTheMenusAndByPinch()
    {
        using var phone = new Phone();
        // The first save menu has no plain save entry because no state has been saved to a file
        // yet. Pinching in asks to save and pinching out asks to load. The 2100 ms wait after
        // cancelling lets the earlier toast disappear, so screens[3] shows none.
        var output = phone.Run("tap ...", "tap settings", "back", Bundled, "tap ...", "tap save", "screen", "tap quick save", "screen",
            "tap ...", "tap load", "tap quick load", "screen",
            "pinch in", "answer Cancel", "wait 2100", "screen", "pinch in", "answer Save", "screen", "pinch out", "answer Load", "screen");

        var screens = Phone.Screens(output);
        Assert.Contains("menu: [quick save] [save as...]", screens[0]);
        Assert.Contains("Toast _toast \"Quick state SAVED.\"", screens[1]);
        Assert.Contains("Toast _toast \"Quick state LOADED.\"", screens[2]);
        Assert.DoesNotContain("Toast", screens[3]);
        Assert.Contains("dialog \"Pinch In confirmation\"", output);
        Assert.Contains("Toast _toast \"Quick state SAVED.\"", screens[4]);
        Assert.Contains("Toast _toast \"Quick state LOADED.\"", screens[5]);
        // Quick saves are expected in a file named save in the local folder.
        Assert.True(File.Exists(Path.Combine(phone.LocalFolder, "save")));
    }

    [Fact]
    public void SaveStateToFile_SaveAsThenSaveThenLoadFrom()
    {
        using var phone = new Phone();
        var state = Path.Combine(phone.Files, "slot.pcess");
        phone.Start();
        // The picked name has no extension, yet the state is then read back as slot.pcess.
        phone.Send(Bundled, "tap ...", "tap save", "tap save as...", "pick " + Path.Combine(phone.Files, "slot"));
        var saved = File.ReadAllBytes(state);
        // After 100 ms more of play, a plain save rewrites the same file, so its bytes must differ
        // from the first save.
        var again = phone.Send("wait 100", "tap ...", "tap save", "screen", "tap save");
        var resaved = File.ReadAllBytes(state);
        var loaded = phone.Send("tap ...", "tap load", "tap load from...", "pick " + state, "wait 100", "screen");
        File.Delete(state);
        // Saving after the file has been deleted must not stop the game, so frames still rise
        // between the last two snapshots.
        var removed = phone.Send("tap ...", "tap save", "tap save", "wait 100", "screen", "wait 100", "screen");
        phone.Quit();

        Assert.NotEmpty(saved);
        Assert.Contains("menu: [quick save] [save] [save as...]", again);
        Assert.NotEqual(saved, resaved);
        Assert.Contains("picker: choose a file of .pcess to Load", loaded);
        Assert.True(Phone.Frames(loaded)[0] > 0);
        Assert.True(Phone.Frames(removed)[1] > Phone.Frames(removed)[0], removed);
    }

    [Fact]
    public void Settings_ChangesAreSavedAndShownWhenReopened()
    {
        using var phone = new Phone();
        // Pivot indexes 1 to 4 select the tabs being changed. A fresh session then reopens
        // settings to confirm that every change was kept.
        var about = phone.Run("tap ...", "tap settings", "screen",
            "select _pivot 1", "tap _switchTouchpadPlayer", "select _cbTouchpadActionButtons 2", "select _cbTouchpadSize 0", "tap Handedness",
            "select _pivot 2", "tap Sound", "slide _sliderVolume 35",
            "select _pivot 3", "tap Sepia", "tap Low",
            "select _pivot 4", "tap Ask for confirmations", "tap Use back button as menu");
        var reopened = Phone.Screens(phone.Run("tap ...", "tap settings", "select _pivot 1", "screen", "select _pivot 2", "screen", "select _pivot 3", "screen", "select _pivot 4", "screen"));

        // Pivot index 0, shown first, carries the contact links and the version.
        Assert.Contains("HyperlinkButton _hyperLinkEmail \"support@retrogames.example\"", about);
        Assert.Contains("HyperlinkButton _hyperLinkWebsite \"http://retrogames.example/\"", about);
        Assert.Contains("TextBlock _textVersion \"1.0.0.0\"", about);
        Assert.Contains("ToggleSwitch _switchTouchpadPlayer \"Player order\": P2 / P1 (off)", reopened[0]);
        Assert.Contains("ComboBox _cbTouchpadActionButtons \"Action buttons\": selected 2", reopened[0]);
        Assert.Contains("ComboBox _cbTouchpadSize \"Size\": selected 0", reopened[0]);
        Assert.Contains("ToggleSwitch _switchTouchpadHandedness \"Handedness\": Left-handed (off)", reopened[0]);
        Assert.Contains("ToggleSwitch _switchSoundOn \"Sound\": Off (off)", reopened[1]);
        Assert.Contains("Slider _sliderVolume \"Volume\": 35", reopened[1]);
        Assert.Contains("RadioButton _rbQualityLevel3 \"Low\": checked", reopened[2]);
        Assert.Contains("RadioButton _rbColorSepia \"Sepia\": checked", reopened[2]);
        Assert.Contains("ToggleSwitch _switchAskForConfirmations \"Ask for confirmations\": Off (off)", reopened[3]);
        Assert.Contains("CheckBox _cbUseBackAsMenu \"Use back button as menu\": checked", reopened[3]);
    }

    [Fact]
    public void SuspendResumeAndRestart_KeepTheStateAndBringBackTheLastGame()
    {
        using var phone = new Phone();
        var game = phone.Game("last.pce", 100);
        phone.Start();
        // While suspended, the frame count must stay the same across a 200 ms wait, and the live
        // tile must be updated.
        var suspended = phone.Send("tap browse", "tap browse", "pick " + game, "wait 200", "suspend", "screen", "wait 200", "screen");
        var resumed = phone.Send("resume", "wait 200", "screen");
        phone.Quit();
        // A new session after a clean quit brings back the last game with no dialog.
        var restarted = phone.Run("wait 200", "screen", "tile");
        phone.Start();
        phone.Send("wait 200");
        // Killing the session skips the clean quit, so the next launch asks about a crash, and
        // starting over returns to the start page.
        phone.Kill();
        var afterCrash = phone.Run("answer No, Start Over", "screen");

        var frames = Phone.Frames(suspended);
        Assert.Equal(frames[0], frames[1]);
        Assert.Contains("tile: last, image ms-appdata:///local/livetile.jpg (", suspended);
        Assert.True(Phone.Frames(resumed)[0] > frames[1]);
        Assert.True(File.Exists(Path.Combine(phone.LocalFolder, "temp")));
        Assert.True(Phone.Frames(restarted)[0] > 0);
        Assert.DoesNotContain("dialog", restarted);
        Assert.Contains("tile: last,", restarted);
        Assert.Contains("dialog \"Crash Happened\"", afterCrash);
        Assert.Contains("Button _buttonBundledGame", afterCrash);
    }

    [Fact]
    public void WindowDeactivated_SavesAndPausesTheGameThenGoesOn()
    {
        using var phone = new Phone();
        phone.Start();
        // Deactivation must pause play like suspension does, and it must also update the tile.
        var deactivated = phone.Send(Bundled, "wait 200", "deactivate", "screen", "wait 200", "screen");
        var activated = phone.Send("activate", "wait 200", "screen");
        phone.Quit();

        var frames = Phone.Frames(deactivated);
        Assert.Equal(frames[0], frames[1]);
        Assert.Contains("tile: Tongueman's Logic, image ms-appdata:///local/livetile.jpg (", deactivated);
        Assert.True(Phone.Frames(activated)[0] > frames[1]);
    }

    [Fact]
    public void BackButton_GoesBackAndOpensTheMenuOverARunningGame()
    {
        using var phone = new Phone();
        var output = phone.Run("tap browse", "back", "screen", "tap ...", "tap settings", "select _pivot 4", "tap Use back button as menu", "back", "screen",
            Bundled, "screen", "back", "wait 600", "screen");

        var screens = Phone.Screens(output);
        Assert.StartsWith("GamePage", screens[0]);
        Assert.StartsWith("GamePage", screens[1]);
        // Once back works as the menu, the app bar is hidden while a game runs, and pressing back
        // opens it in full.
        Assert.DoesNotContain("app bar", screens[2]);
        Assert.Contains("app bar (compact, open): [browse] [power: on] [reset] [purchase] [save] [load] [settings] [...]", screens[3]);
    }

    [Fact]
    public void Trial_PurchaseShowsWhileUnpaidAndAnOldTrialAsksToPurchase()
    {
        using var phone = new Phone();
        var fresh = phone.Run("tap purchase", "screen");
        var settings = phone.Settings();
        // Setting the install date two days back, written as MM-dd-yyyy into the settings file,
        // makes the next launch treat the trial as expired.
        settings["config.phone.license.installeddate"][1] = DateTime.Now.AddDays(-2).ToString("MM-dd-yyyy");
        File.WriteAllText(Path.Combine(phone.LocalFolder, ".settings.json"), JsonSerializer.Serialize(settings));
        var expired = phone.Run("answer Purchase", "screen");

        // A purchase that does not complete leaves the purchase button in place.
        Assert.Contains("store: the purchase was not completed", fresh);
        Assert.Contains("[purchase]", fresh);
        Assert.DoesNotContain("Trial has expired", fresh);
        Assert.Contains("dialog \"Trial has expired.\"", expired);
        Assert.Contains("store: the purchase was not completed", expired);
        Assert.Contains("[purchase]", Phone.Screens(expired)[0]);
    }

    [Fact]
    public void TurningThePhone_ScaleAndAlignmentFollowAndAreSaved()
    {
        using var phone = new Phone();
        phone.Start();
        phone.Send(Bundled, "rotate landscape", "wait 300");
        var landscape = phone.Settings();
        phone.Send("rotate portrait", "wait 300");
        var portrait = phone.Settings();
        phone.Quit();

        Assert.Equal("1", landscape["config.video.layout.preset"][1]);
        // The landscape scale fits the 224 lines into 480, so 480/224 ≈ 2.1429. The portrait width
        // scale, saved under the keys ending in 2, is 480/256 = 1.875. Both are compared to 4
        // decimal places.
        Assert.Equal(480f / 224, float.Parse(landscape["config.video.layout.scale"][1], System.Globalization.CultureInfo.InvariantCulture), 4);
        Assert.Equal("1", landscape["config.video.layout.alignment"][1]);
        Assert.Equal(480f / 256, float.Parse(portrait["config.video.layout.scale2"][1], System.Globalization.CultureInfo.InvariantCulture), 4);
        Assert.Equal("0", portrait["config.video.layout.alignment2"][1]);
    }
}

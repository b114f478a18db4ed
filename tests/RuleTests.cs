/*
 * Checks the project's classes directly in the test process: Configurations round-trips and parses
 * the local settings store, PhoneConfigurations judges the trial date, and GameLoop applies size,
 * file-type and state-save rules when loading games. The tests share Configurations.Default,
 * PceMachine.Default and the local settings store. The class therefore joins the 'in process'
 * collection, which xUnit runs one test at a time, and the game-loop test restores what it changed
 * in finally.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading.Tasks;
using PriviFen.App;
using PriviFen.Engine;
using PriviFen.Inputs;
using PriviFen.PCE;
using PriviFen.Video;
using Windows.Storage;
using Windows.System;
using Xunit;

/// <summary>The rules the jobs rest on, through the project's own classes.</summary>
[Collection("in process")]
public class RuleTests
{
    /// <summary>
    /// The raw store behind Configurations, used to plant text directly and to check which keys
    /// exist.
    /// </summary>
    private static Windows.Foundation.Collections.IPropertySet Stored => ApplicationData.Current.LocalSettings.Values;

    [Fact]
    public void Configurations_SaveAndLoadKeepEveryStoredType()
    {
        var saved = new Configurations
        {
            VideoLayoutPreset = VideoLayouts.Screenshot, VideoScale2 = 1.875f, VideoEffect = VideoEffects.Sepia,
            AudioEnabled = false, AudioVolume = 35, TouchpadConnectOrder = OETouchpadPlayerMappingOrders.P2P1Order,
            KeyboardCustomization1P = new[] { VirtualKey.A, VirtualKey.Up }, GamepadMapping1P = new[] { 1, 25, 20 },
        };
        saved.Save();
        var loaded = new Configurations();
        loaded.Load();

        Assert.Equal(VideoLayouts.Screenshot, loaded.VideoLayoutPreset);
        Assert.Equal(1.875f, loaded.VideoScale2);
        Assert.Equal(VideoEffects.Sepia, loaded.VideoEffect);
        Assert.False(loaded.AudioEnabled);
        Assert.Equal(35, loaded.AudioVolume);
        Assert.Equal(OETouchpadPlayerMappingOrders.P2P1Order, loaded.TouchpadConnectOrder);
        // Keys are stored as each key's numeric value followed by '|', here 65 for A and 38 for
        // Up.
        Assert.Equal("65|38|", loaded.KeyboardCustomization1PValue);
        Assert.Equal(new[] { VirtualKey.A, VirtualKey.Up }, loaded.KeyboardCustomization1P);
        Assert.Equal(new[] { 1, 25, 20 }, loaded.GamepadMapping1P);
    }

    [Fact]
    public void Configurations_SkipFramesIsClampedAndZeroRemovesIt()
    {
        var configurations = new Configurations();
        // Values above the range are clamped, so 9 reads back as 5; zero deletes the stored key
        // instead of writing 0, and the getter then reports 0.
        configurations.SkipFrames = 9;
        Assert.Equal(5, configurations.SkipFrames);
        configurations.SkipFrames = 0;
        Assert.False(Stored.ContainsKey("config.video.layout.skipframes"));
        Assert.Equal(0, configurations.SkipFrames);
    }

    [Fact]
    public void Configurations_StoredTextIsReadUpToItsFaults()
    {
        var configurations = new Configurations();
        // Parsing stops at the first entry that is not a number, so 1,2,x,4, yields only 1 and 2.
        Stored["config.control.gamepad.1p.mappings"] = "1,2,x,4,";
        configurations.Load();
        Assert.Equal(new[] { 1, 2 }, configurations.GamepadMapping1P);

        Stored["conig.control.gamepad.hid.knowndevice.mappings"] = "pad|5,6\nstick|1,2\n";
        Assert.Equal(2, configurations.HIDGamepadMappings.Count);
        // A name repeated across lines makes the whole mapping set come back empty, not just the
        // duplicate.
        Stored["conig.control.gamepad.hid.knowndevice.mappings"] = "pad|5,6\npad|1,2\n";
        Assert.Empty(configurations.HIDGamepadMappings);

        // The expected text is built only from A and Up; key 116 adds nothing.
        Assert.Equal("A↑", configurations.GetCustomizedKeysDisplayText(VirtualKey.A, VirtualKey.Up, (VirtualKey)116));
    }

    [Fact]
    public void TrialExpiresWhenItIsOlderThanADay()
    {
        var phone = new PhoneConfigurations();
        // The date is stored as MM-dd-yyyy text; two days back counts as expired, today does not.
        Stored["config.phone.license.installeddate"] = DateTime.Now.AddDays(-2).ToString("MM-dd-yyyy");
        Assert.True(phone.IsTrialLicenseExpired);
        Stored["config.phone.license.installeddate"] = DateTime.Now.ToString("MM-dd-yyyy");
        Assert.False(phone.IsTrialLicenseExpired);
    }

    [Fact]
    public async Task GameLoop_RefusesTooLargeGamesAndZipsWithoutOneAndKeepsStateOnlyForALoadedGame()
    {
        var folder = Directory.CreateTempSubdirectory("games").FullName;
        File.WriteAllBytes(Path.Combine(folder, "big.pce"), new byte[101]);
        File.WriteAllBytes(Path.Combine(folder, "game.pce"), new byte[100]);
        foreach (var (name, entry, size) in new[] { ("big.zip", "a.bin", 5000), ("empty.zip", "a.txt", 10), ("small.zip", "a.pce", 50) })
            using (var zip = ZipFile.Open(Path.Combine(folder, name), ZipArchiveMode.Create))
            using (var stream = zip.CreateEntry(entry).Open())
                stream.Write(new byte[size].Select((b, i) => (byte)i).ToArray());
        var loop = new GameLoop();
        // With these limits the 101-byte file is refused and the 100-byte one accepted, so a game
        // may be exactly MaximumGameSize.
        loop.Initialize(new OELaunchArguments { Machine = PceMachine.Default, MaximumGameSize = 100, MaximumCompressedGameSize = 200, GameFileTypes = new[] { ".zip", ".pce" } });
        var file = (Func<string, StorageFile>)(name => StorageFile.GetFileFromPathAsync(Path.Combine(folder, name)).Result);

        try
        {
            // Nothing is loaded yet, so there is no state to restore.
            Assert.False(await loop.TemporaryLoadAsync());
            Assert.False(await loop.LoadGameAsync(file("big.pce"), false));
            // big.zip holds only a 5000-byte a.bin and empty.zip only a.txt; neither entry has a
            // listed extension, and both are refused.
            Assert.False(await loop.LoadGameAsync(file("big.zip"), false));
            Assert.False(await loop.LoadGameAsync(file("empty.zip"), false));
            Assert.False(loop.IsGameLoaded);
            Assert.True(await loop.LoadGameAsync(file("game.pce"), false));
            Assert.True(loop.IsGameLoaded);
            // A loaded game is not enough to save state; saving succeeds only after the machine is
            // powered on.
            Assert.False(await loop.TemporarySaveAsync());
            PceMachine.Default.Power(true);
            Assert.True(await loop.TemporarySaveAsync());
            Assert.True(await loop.TemporaryLoadAsync());

            // With in-memory loading off, the accepted zip's entry is written to temp.pce in the
            // local folder, whose 50-byte length is checked.
            Configurations.Default.ShouldLoadGameInMemory = false;
            Assert.False(await loop.LoadGameAsync(file("empty.zip"), false));
            Assert.True(await loop.LoadGameAsync(file("game.pce"), false));
            Assert.True(await loop.LoadGameAsync(file("small.zip"), false));
            Assert.Equal(50, new FileInfo(Path.Combine(ApplicationData.Current.LocalFolder.Path, "temp.pce")).Length);
        }
        finally
        {
            // Shared defaults are put back so later tests start powered off with in-memory loading
            // on.
            Configurations.Default.ShouldLoadGameInMemory = true;
            PceMachine.Default.Power(false);
            loop.Stop();
        }
    }
}

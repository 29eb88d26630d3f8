using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace CalbeVik.Tests;

/// <summary>Each test starts the stand-in game with the plugin, in a folder of its own, and reads what it prints.</summary>
public class UpgradeTests : IDisposable
{
    private const string Furnace = "place furnace 3 3\ngo 3 3\n";
    private const string AllIngots = "give IronIngot 99\ngive CopperIngot 99\ngive RefinedQuartz 99\ngive GoldIngot 99\n";
    /// <summary>
    /// Each test gets its own folder, so the host's BepInEx/ and saves/ folders, which are created
    /// under its working directory, do not carry over between tests; Dispose deletes the folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("upgrade").FullName;
    private string Config => Path.Combine(_dir, "BepInEx", "config", "calbevik.furnaceupgrade.cfg");
    private string SlotFile(string slot = "slot1") => Path.Combine(_dir, "saves", slot, "buildupgrade_Furnace.json");

    public void Dispose() => Directory.Delete(_dir, true);

    private string Run(string commands, string option = null)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _dir, RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Stubs.dll"));
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BuildUpgrade.dll"));
        if (option != null) start.ArgumentList.Add(option);
        using var host = Process.Start(start);
        host.StandardInput.Write(commands);
        // Closing standard input ends the host's read loop, so ReadToEnd returns once every
        // command has run.
        host.StandardInput.Close();
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // The host prints "[Exception]" for anything thrown inside a frame, so any script that
        // makes the mod throw fails here.
        Assert.DoesNotContain("Exception", output);
        return output;
    }

    private void EditConfig(string from, string to) => File.WriteAllText(Config, File.ReadAllText(Config).Replace(from, to));

    private static int Sounds(string output) => Regex.Matches(output, "sound PLACE").Count;

    [Fact]
    public void LoadWritesTheConfigReadsItBackAndPatchesTheGame()
    {
        string output = Run(Furnace + "show\n");
        Assert.Contains("[Info   :Furnace Upgrade] Améliorations de Four chargées (4 paliers)", output);
        Assert.Contains("row SCT Upgrade Row: \"Upgrade (basic → Iron)", output);
        Assert.Contains("# Default value: 0.6\nHoldSeconds = 0.6", File.ReadAllText(Config));

        // These edits need the file written by the first run, where Key starts at U and
        // HoldSeconds at 0.6.
        EditConfig("Key = U", "Key = K");
        EditConfig("HoldSeconds = 0.6", "HoldSeconds = 9");
        output = Run(Furnace + "give IronIngot 10\nhold U 3.5\nhold K 2.9\nshow\nhold K 3.1\nshow\n");
        // The hold time is clamped to 3 s and only the configured key counts.
        Assert.Equal(1, Sounds(output));
        Assert.Contains("HoldSeconds = 3", File.ReadAllText(Config));
        // The base task time of 4 s divided by the Iron tier's speed of 1.25 gives 3.2 s.
        Assert.Contains("task 3.2 s", output);
    }

    [Fact]
    public void HoldingTheKeyPaysTheScaledCostAndWritesTheTier()
    {
        // With costs 1.5, the Iron tier asks 15 iron, and the Copper tier asks 15 copper plus 8
        // iron (5 × 1.5 = 7.5 comes out as 8). So 14 + 9 = 23 iron covers both tiers and leaves
        // none.
        string output = Run("costs 1.5\n" + Furnace + "give IronIngot 14\nhold U 1\ngive IronIngot 9\ngive CopperIngot 15\n"
            + "hold U 0.5\nshow\nhold U 1.5\nshow\nhold U 0.7\nshow\n");
        var shows = output.Split("prompt:");
        // 15 iron is one too many for 14; half a second is short of the 0.6 s hold; one hold raises one tier only.
        Assert.Equal(0, Sounds(shows[0]));
        Assert.Equal(1, Sounds(shows[1]));
        Assert.Contains("sound PLACE (SFX, volume 0.5, pitch 1.3)", output);
        Assert.Equal(2, Sounds(output));
        Assert.Contains("resources: IronIngot 0, CopperIngot 0", shows[3]);
        string saved = Regex.Replace(File.ReadAllText(SlotFile()), @"\s", "");
        Assert.Contains("\"x\":3,\"y\":3,\"level\":2,\"paid\":[2,15,3,15,2,8]", saved);
    }

    [Fact]
    public void PromptRowAndFallbackLineDescribeTheNextTier()
    {
        string output = Run(Furnace + "give IronIngot 4\nshow\n" + AllIngots + "hold U 0.7\nhold U 0.7\nhold U 0.7\nhold U 0.7\nshow\nsalvage 0.25\nlang fr\nshow\n");
        var shows = output.Split("prompt:");
        Assert.Contains("row Delete Row: \"Delete\" key X", shows[1]);
        // 4 iron against the 10 that the Iron tier needs leaves 6 missing; the fill reads 0.00
        // because no key is being held.
        Assert.Contains("row SCT Upgrade Row: \"Upgrade (basic → Iron): 10 iron ingots  <color=#ff8080>(6 iron missing)</color>\" key U fill 0.00 shown", shows[1]);
        Assert.Contains("\"Furnace Gold (max level)\" key —", shows[2]);
        // A salvage bonus of 0.25 on top of the base 50 % gives the 75 % shown.
        Assert.Contains("\"Four Or (niveau max)  <color=#ffcc66>· retrait : 75 % rendu</color>\"", shows[3]);
        Assert.DoesNotContain("gui:", output);

        // Without the delete row, the next tier is described in an OnGUI box instead.
        // Assert.Single shows the box is drawn only while the player stands on the furnace, not at
        // 5 5.
        output = Run(Furnace + "show\ngo 5 5\nshow\n", "--no-delete-row");
        Assert.Contains("gui: [U] Upgrade (basic → Iron): 10 iron ingots  <color=#ff8080>(10 iron missing)</color>", output);
        Assert.Single(Regex.Matches(output, "gui:"));
    }

    [Fact]
    public void TiersRaiseTheStatsFromTheGameValues()
    {
        string output = Run(Furnace + "show\n" + AllIngots + "hold U 0.7\nhold U 0.7\nshow\nhold U 0.7\nhold U 0.7\nshow\n");
        var shows = output.Split("prompt:");
        Assert.Contains("consumption 2, reserve 100, capacity 10, task 4 s, input 10, output 1 s", shows[1]);
        // At the Copper tier, consumption is 2 × 1.2 = 2.4, reserve and capacity are doubled, task
        // time is 4 / 1.5 = 2.667 s and input is 15. At Gold, the values are 2 × 1.5 = 3, 100 × 3,
        // 10 × 4, 4 / 2.5 = 1.6 s and 1 / 2.5 = 0.4 s.
        Assert.Contains("consumption 2.4, reserve 200, capacity 20, task 2.667 s, input 15, output 0.667 s", shows[2]);
        Assert.Contains("consumption 3, reserve 300, capacity 40, task 1.6 s, input 25, output 0.4 s", shows[3]);
    }

    [Fact]
    public void TierTintsGlowsAndLightsTheBuilding()
    {
        string output = Run(Furnace + "give IronIngot 10\nhold U 0.7\nframes 30\nshow\nvision protanopia\nshow\n");
        var shows = output.Split("prompt:");
        Assert.Contains("colour RGBA(0.45, 0.60, 1.00, 1.00), material SCT Upgrade Glow 1 glow RGBA(0.45, 0.60, 1.00, 1.00)", shows[1]);
        // Base light scales of 3 and 1.5, times the first factor 1.5, give 4.5 and 2.25.
        Assert.Contains("light 4.5 / 2.25", shows[1]);
        // Protanopia exchanges the glow's red and blue channels: 0.45, 0.60, 1.00 becomes 1.00,
        // 0.60, 0.45.
        Assert.Contains("glow RGBA(1.00, 0.60, 0.45, 1.00)", shows[2]);

        EditConfig("Glow = true", "Glow = false");
        // An unparseable factor is dropped, so "3" serves tier 2 and every tier past it.
        EditConfig("LightFactors = 1.5, 2.25, 3, 4, 5", "LightFactors = 2, x, 3");
        output = Run("place furnace 5 5\ngo 5 5\n" + AllIngots + "hold U 0.7\nshow\nhold U 0.7\nhold U 0.7\nshow\n");
        shows = output.Split("prompt:");
        Assert.Contains("colour RGBA(0.45, 0.60, 1.00, 1.00), material Sprites-Default,", shows[1]);
        // Factors 2 and 3 remain: tier 1 gives 3 × 2 = 6 and 1.5 × 2 = 3, and tier 3 uses 3,
        // giving 9 and 4.5.
        Assert.Contains("light 6 / 3", shows[1]);
        Assert.Contains("light 9 / 4.5", shows[2]);
    }

    [Fact]
    public void TiersAreKeptPerSaveSlot()
    {
        string old = Path.Combine(_dir, "BepInEx", "CalbeVik", "Furnace.json");
        Directory.CreateDirectory(Path.GetDirectoryName(old));
        // A tier file outside any slot folder, holding a level-2 furnace at 5 5; the run must
        // delete it and carry that level 2 into slot1's save.
        File.WriteAllText(old, "{\"entries\":[{\"x\":5,\"y\":5,\"level\":2,\"paid\":[]}]}");
        string output = Run(Furnace + "give IronIngot 10\nhold U 0.7\nslot slot2\nshow\nslot slot1\nshow\n");
        var shows = output.Split("prompt:");
        Assert.Contains("Upgrade (basic → Iron)", shows[1]);
        // The same furnace shows level 0 in slot2 and has its Iron tier back in slot1.
        Assert.Contains("Upgrade (Iron → Copper)", shows[2]);
        Assert.False(File.Exists(old));
        Assert.Contains("\"level\": 2", File.ReadAllText(SlotFile()));

        // A building placed where an upgraded one stood starts at level 0.
        output = Run("place furnace 5 5\ngo 5 5\nshow\n");
        Assert.Contains("Upgrade (basic → Iron)", output);
        Assert.DoesNotContain("\"level\": 2", File.ReadAllText(SlotFile()));
        Directory.CreateDirectory(Path.GetDirectoryName(SlotFile("slot3")));
        File.WriteAllText(SlotFile("slot3"), "not json");
        output = Run("slot slot3\n" + Furnace + "give IronIngot 10\nhold U 0.7\n");
        Assert.Contains("[Warning:Furnace Upgrade] Paliers illisibles", output);
        // The unreadable file is copied to .bak with its text unchanged.
        Assert.Equal("not json", File.ReadAllText(SlotFile("slot3") + ".bak"));
    }

    [Fact]
    public void PickingUpAnUpgradedFurnaceGivesBackItsIngots()
    {
        const string TierTwo = Furnace + "give IronIngot 15\ngive CopperIngot 10\nhold U 0.7\nhold U 0.7\npickup 3 3\nshow\n";
        // The second round starts from 15 iron and 10 copper, gives 15 and 10 more and pays 15 and
        // 10 again, so the refunded 10 iron and 7 copper bring the totals to 25 and 17.
        var shows = Run(TierTwo + "salvage 0.25\n" + TierTwo).Split("prompt:");
        // Without salvage, the whole payment comes back: all 15 iron and 10 copper that were
        // given.
        Assert.Contains("resources: IronIngot 15, CopperIngot 10", shows[1]);
        // 50 % plus the perks' 25 %, rounded down per payment: iron 10 + 5 gives 7 + 3.
        Assert.Contains("resources: IronIngot 25, CopperIngot 17", shows[2]);
        Assert.DoesNotContain("\"x\"", File.ReadAllText(SlotFile()));
    }

    [Fact]
    public void LoadingTheSaveAppliesItsTiersAndDeletingItClearsThem()
    {
        Run(Furnace + "give IronIngot 10\nhold U 0.7\n");
        // The load applies the first run's save: consumption 2 × 1.1, reserve 100 × 1.5 and
        // capacity 10 × 1.5 show the Iron tier.
        var shows = Run("load\ngo 3 3\nshow\ndelete\nshow\n").Split("prompt:");
        Assert.Contains("colour RGBA(0.45, 0.60, 1.00, 1.00), material SCT Upgrade Glow 1 glow RGBA(0.45, 0.60, 1.00, 1.00), consumption 2.2, reserve 150, capacity 15", shows[1]);
        Assert.Contains("Upgrade (basic → Iron)", shows[2]);
        Assert.False(File.Exists(SlotFile()));
    }

    [Fact]
    public void VanillaModeAndTheModSwitchedOffShowLevelZeroAndKeepTiers()
    {
        // The hold made in vanilla mode gains nothing, so only one sound is counted. Vanilla mode
        // shows level-0 stats and hides the row, and turning it off brings back the Iron values: 4
        // / 1.25 = 3.2 s, input 12 and 1 / 1.25 = 0.8 s.
        string output = Run(Furnace + AllIngots + "hold U 0.7\nvanilla on\nhold U 0.7\nshow\nvanilla off\nshow\n");
        var shows = output.Split("prompt:");
        Assert.Equal(1, Sounds(output));
        Assert.Matches("row SCT Upgrade Row: .* hidden", shows[1]);
        Assert.Contains("task 4 s, input 10, output 1 s, light 3 / 1.5", shows[1]);
        Assert.Contains("task 3.2 s, input 12, output 0.8 s, light 4.5 / 2.25", shows[2]);

        // With Enabled set to false, the save is neither applied nor upgraded, and the first run's
        // level 1 stays in the file.
        EditConfig("Enabled = true", "Enabled = false");
        output = Run("load\ngo 3 3\n" + AllIngots + "hold U 0.7\nshow\n");
        Assert.Equal(0, Sounds(output));
        Assert.Contains("colour RGBA(1.00, 1.00, 1.00, 1.00), material Sprites-Default, consumption 2, reserve 100, capacity 10, task 4 s", output);
        Assert.Contains("\"level\": 1", File.ReadAllText(SlotFile()));
    }
}

/*
 * Checks per-survivor profiles and the saving of vaults with a run. The profiles file holds, per
 * body, an "A|Body|index" line for the active build and "B|Body|name|queue" lines for builds;
 * tests write it, start a game with Session.Boot, and read it back after body, queue and run-end
 * commands. Save tests go through the save and load commands, or write the save's JSON by hand,
 * then read the vault screens or the sync a rejoining player receives.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ItemVault;
using RoR2;
using Xunit;

public class ProfileSaveTests
{
    private static readonly string Profiles = Path.Combine(Game.ConfigFolder, "com.dranodex.itemvault.profiles.txt");
    private static readonly string SaveFile = Path.Combine(Game.Folder, "run.sav");

    /// <summary>A fresh run whose game has just started (no survivor yet) and loaded the given profiles
    /// file, with profiles on.</summary>
    private static void FreshWithProfiles(params string[] lines)
    {
        Game.Fresh();
        File.WriteAllLines(Profiles, lines);
        // Clearing currentSurvivor lets the next body command count as the game's first body;
        // profiles are switched on only after Boot has read the file.
        ItemVaultPlugin.Instance.currentSurvivor = null;
        Session.Boot();
        ItemVaultPlugin.ProfilesEnabled.Value = true;
    }

    [Fact]
    public void FirstBodyGetsAProfileWhoseBuildTakesTheQueueEdits()
    {
        FreshWithProfiles("A|HuntressBody|0", "B|HuntressBody|Сборка 1|Knurl");
        ItemVaultPlugin.CommandQueueConfig.Value = "Hoof";
        // The Huntress lines are taken over by the first body, Commando, keeping index 0, and the
        // build's queue becomes the current Queue setting, Hoof.
        Game.Do("body CommandoBody");
        Assert.Contains("A|CommandoBody|0" + Environment.NewLine + "B|CommandoBody|Сборка 1|Hoof", File.ReadAllText(Profiles));
        Game.Vault("click Очередь Команды", "click Soldier Syringe");
        // Queue edits go into the active build in the profiles file while the config keeps Hoof;
        // with profiles off the screen shows that config queue again.
        Assert.Contains("B|CommandoBody|Сборка 1|Hoof,Syringe", File.ReadAllText(Profiles));
        Assert.Contains("Queue = Hoof" + Environment.NewLine, Game.Config);
        ItemVaultPlugin.ProfilesEnabled.Value = false;
        string queue = Game.Do("show");
        Assert.Contains("{Goat Hoof x1 1}", queue);
        Assert.DoesNotContain("{Soldier Syringe x1 1}", queue);
    }

    [Fact]
    public void ActiveLineOfTheProfilesFilePicksTheBuildClampedToThoseRead()
    {
        // Commando's 1 picks its second build; Huntress's 7 is beyond the two builds read and ends
        // at 1; Engi's 1 with one build ends at 0, and its empty queue is written as a trailing
        // "|".
        string[] file = { "A|CommandoBody|1", "B|CommandoBody|Сборка 1|Hoof", "B|CommandoBody|Сборка 2|Ukulele*2", "A|HuntressBody|7",
            "B|HuntressBody|Сборка 1|Hoof", "B|HuntressBody|Сборка 2|Behemoth", "A|EngiBody|1", "B|EngiBody|Сборка 1" };
        FreshWithProfiles(file);
        Assert.Contains("{Ukulele x2 1}", Game.Do("body CommandoBody") + Game.Vault("click Очередь Команды"));
        FreshWithProfiles(file);
        Assert.Contains("{Brilliant Behemoth x1 1}", Game.Do("body HuntressBody") + Game.Vault("click Очередь Команды"));
        FreshWithProfiles(file);
        Game.Do("body EngiBody");
        Assert.Contains("A|EngiBody|0" + Environment.NewLine + "B|EngiBody|Сборка 1|" + Environment.NewLine, File.ReadAllText(Profiles));
    }

    [Fact]
    public void ResetAfterRunRestoresOrClearsTheQueuesUsedInTheRun()
    {
        foreach (QueueReset reset in new[] { QueueReset.Restore, QueueReset.Clear })
        {
            FreshWithProfiles("A|CommandoBody|0", "B|CommandoBody|Сборка 1|Hoof");
            ItemVaultPlugin.ResetAfterRun.Value = reset;
            Game.Do("body CommandoBody");
            Game.Vault("click Очередь Команды", "click Soldier Syringe");
            Assert.Contains("Сборка 1|Hoof,Syringe", File.ReadAllText(Profiles));
            Game.Do("endrun");
            // Restore puts back the queue the build had at the start of the run, Hoof; Clear
            // leaves it empty.
            Assert.Contains("B|CommandoBody|Сборка 1|" + (reset == QueueReset.Restore ? "Hoof" : "") + Environment.NewLine, File.ReadAllText(Profiles));
        }
    }

    [Fact]
    public void SavedRunBringsBackEachVaultAndTheSharedOne()
    {
        Game.Fresh();
        // Two syringes and a feather are gathered, then a hoof cube; the right-click moves the
        // feather to where the shared inventory screen later shows it.
        Game.Do("drop Syringe 2", "drop Feather 1", "wait 1", "command on", "drop Hoof 1", "wait 2");
        Game.Vault("rclick Hopoo Feather");
        Game.Do("save " + SaveFile, "endrun", "newrun");
        // The new run starts with an empty vault, so all that is shown after loading comes from
        // the save file.
        Assert.Contains("Всего: 0", Game.Vault());
        string vault = Game.Do("load " + SaveFile) + Game.Vault();
        Assert.Contains("Хранилища восстановлены из сохранения ProperSave", vault);
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.Contains("{Артефакт Команды ?}", vault);
        Assert.Contains("{Goat Hoof}", Game.Do("click Артефакт Команды", "show"));
        Assert.Contains("{Hopoo Feather x1}", Game.Do("click Назад", "click Общий инвентарь", "show"));
    }

    [Fact]
    public void VaultOfAPlayerWhoIsAwayIsKeptInTheRunAndInItsSaves()
    {
        Game.Fresh();
        NetworkUser bob = Session.Join("Bob");
        ItemVaultPlugin.GiveToVault(bob, Game.Find("Syringe"), 3);
        Game.Do("wait 0.1");
        Session.Leave(bob);
        // The away user's 3 items must come back on rejoining, and again after two rounds of
        // saving and loading while that user is gone.
        Assert.Equal(3, ItemsOfBobComingBack());
        Game.Do("save " + SaveFile, "load " + SaveFile, "save " + SaveFile, "load " + SaveFile);
        Assert.Equal(3, ItemsOfBobComingBack());
    }

    /// <summary>Bob joins again, counts the items of the first sync he gets and leaves.</summary>
    private static int ItemsOfBobComingBack()
    {
        NetworkUser bob = Session.Join("Bob");
        // -1 stays if no sync reaches the handler and fails the caller's comparison; the handler
        // is registered before the wait in which the sync must arrive.
        int count = -1;
        bob.client.RegisterHandler(SyncTests.MsgVaultSync, message => count = message.ReadMessage<VaultSyncMessage>().entries.Sum(e => e.count));
        Game.Do("wait 0.1");
        Session.Leave(bob);
        return count;
    }

    [Fact]
    public void SavedLinesThatCannotBeReadAreSkipped()
    {
        Game.Fresh();
        // Trace: the Ukulele line comes before any U line and is not counted; Nope, count x, a
        // missing count and count 0 are skipped; Feather x2 is kept; the first C line keeps only
        // its Syringe option and the second, with no readable option, is dropped; after S, Knurl
        // lands in the shared inventory. Total: Feather 2 plus one choice is 3.
        string text = "I|Ukulele|1\nU|" + ItemVaultPlugin.UserKey(Session.local) + "\nI|Nope|2\nI|Syringe|x\nI|Syringe\nI|Syringe|0\nI|Feather|2\n"
            + "C|Hoof|1|Nope,Syringe\nC|Hoof|1|Nope\nS\nI|Knurl|1\n";
        // The save is a JSON object mapping the plugin's key to its text.
        File.WriteAllText(SaveFile, JsonSerializer.Serialize(new Dictionary<string, string> { { "gameimprovement.ItemVault", text } }));
        string vault = Game.Do("load " + SaveFile) + Game.Vault();
        Assert.Contains("Всего: 3", vault);
        Assert.Contains("{Hopoo Feather x2}", vault);
        string options = Game.Do("click Артефакт Команды", "show");
        Assert.Contains("{Soldier Syringe}", options);
        Assert.DoesNotContain("Goat Hoof", options);
        Assert.Contains("{Titanic Knurl x1}", Game.Do("click Назад", "click Общий инвентарь", "show"));
    }
}

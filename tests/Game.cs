// Test helper: loads the plugin once through the example's host, starts a fresh run per test and
// plays the example's commands, returning what they print.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ItemVault;
using RoR2;
using RoR2.UI;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Its static state serves every test class, one console capture and one game session, which is why
/// the assembly turns off parallel test runs.
/// </summary>
internal static class Game
{
    /// <summary>
    /// Collects everything written to the console; Take hands it out and empties it.
    /// </summary>
    private static readonly StringWriter output = new StringWriter();
    /// <summary>
    /// A GUID makes the folder unique per test process, so config and profile files from earlier
    /// runs are never read.
    /// </summary>
    public static readonly string Folder = Path.Combine(Path.GetTempPath(), "itemvault-tests-" + Guid.NewGuid().ToString("N"));
    public static readonly string StartLog;

    static Game()
    {
        // The console is redirected before the plugin starts, so its load messages end up in
        // StartLog.
        Console.SetOut(output);
        Host.Start(Folder);
        StartLog = Take();
    }

    public static string ConfigFolder
    {
        get { return Path.Combine(Folder, "BepInEx", "config"); }
    }

    public static string Config
    {
        get { return File.ReadAllText(Path.Combine(ConfigFolder, "com.dranodex.itemvault.cfg")); }
    }

    /// <summary>A new run with the default settings, the local player alone and nothing on screen.</summary>
    public static void Fresh()
    {
        // ToArray copies the other users first, so Session.Leave does not change the sequence
        // being walked.
        foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.Where(u => u != Session.local).ToArray())
        {
            Session.Leave(user);
        }
        foreach (PauseScreenController pause in UnityEngine.Object.FindObjectsOfType<PauseScreenController>())
        {
            UnityEngine.Object.DestroyImmediate(pause.gameObject);
        }
        // ResetAfterRun is turned off before EndRun so ending the previous test's run neither
        // restores nor clears its queues.
        ItemVaultPlugin.ResetAfterRun.Value = QueueReset.Off;
        Session.SetCommand(false);
        Session.EndRun();
        ItemVaultPlugin.Enabled.Value = true;
        ItemVaultPlugin.CollectEquipment.Value = true;
        ItemVaultPlugin.CollectLunar.Value = true;
        ItemVaultPlugin.CollectVoid.Value = true;
        ItemVaultPlugin.CollectCommand.Value = true;
        ItemVaultPlugin.CollectInterval.Value = 0.5f;
        ItemVaultPlugin.CollectPerTick.Value = 5;
        ItemVaultPlugin.GiveInterval.Value = 0.5f;
        ItemVaultPlugin.GivePerTick.Value = 5;
        ItemVaultPlugin.ProfilesEnabled.Value = false;
        ItemVaultPlugin.CommandQueueLoop.Value = false;
        ItemVaultPlugin.CommandQueueConfig.Value = "";
        // Settings are reset between ending and starting the run, so the new run begins with them;
        // the chat log and captured output are then emptied so the next Do returns only its own
        // text.
        Session.StartRun();
        Chat.log.Clear();
        Take();
    }

    public static string Do(params string[] commands)
    {
        foreach (string command in commands)
        {
            Host.Do(command);
        }
        return Take();
    }

    /// <summary>Opens the vault from the pause menu, runs the commands and shows the screen.</summary>
    public static string Vault(params string[] commands)
    {
        return Do(new[] { "pause", "click Хранилище" }.Concat(commands).Concat(new[] { "show" }).ToArray());
    }

    public static int Count(string text, string pattern)
    {
        // Escaping makes the pattern match literally, so dots or brackets in names are not read as
        // regex syntax.
        return Regex.Matches(text, Regex.Escape(pattern)).Count;
    }

    public static PickupIndex Find(string name)
    {
        return PickupCatalog.FindPickupIndex(name);
    }

    private static string Take()
    {
        string text = output.ToString();
        // Clearing the builder keeps the same writer the console now points to.
        output.GetStringBuilder().Clear();
        return text;
    }
}

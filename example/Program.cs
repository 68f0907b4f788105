// The host's part: loads ItemVault as BepInEx does, starts a run on the stand-ins and plays it from
// commands typed one a line on standard input (see the README for the list).
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using ItemVault;
using RoR2;
using RoR2.UI;
using UnityEngine;

public static class Host
{
    /// <summary>
    /// Each non-blank line is trimmed, echoed after "&gt; " and run. The loop ends when ReadLine
    /// returns null at end of input, so a piped file of commands plays through and then exits.
    /// </summary>
    public static void Main()
    {
        Start(Directory.GetCurrentDirectory());
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line.Trim().Length > 0)
            {
                Console.WriteLine("> " + line.Trim());
                Do(line.Trim());
            }
        }
    }

    /// <summary>BepInEx loads the plugin, the game finishes loading and a run starts.</summary>
    public static void Start(string workFolder)
    {
        // This must be set before the plugin is added, because the BaseUnityPlugin constructor
        // combines this path with the plugin's GUID to open its .cfg file.
        Paths.ConfigPath = Path.Combine(workFolder, "BepInEx", "config");
        Directory.CreateDirectory(Paths.ConfigPath);
        // The plugin has to exist before Boot and StartRun. The load and run-start events those
        // calls raise only reach handlers that are already registered.
        new GameObject("BepInEx_Manager").AddComponent<ItemVaultPlugin>();
        Session.Boot();
        Session.StartRun();
    }

    /// <summary>Runs one command, then lets a moment (two frames) pass.</summary>
    public static void Do(string line)
    {
        // Splitting drops repeated spaces, so words[0] is the command, and the line needs at least
        // one word. Main ensures this by skipping blank lines. rest is the remainder, rejoined
        // with single spaces.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = string.Join(" ", words.Skip(1));
        int number;
        float seconds;
        switch (words[0])
        {
            case "drop":
                // The count defaults to 1 when it is missing or not a whole number: "drop Hoof 3"
                // drops three and "drop Hoof x" drops one. A count of zero or less drops nothing.
                number = words.Length > 2 && int.TryParse(words[2], out number) ? number : 1;
                Console.WriteLine(Session.Drop(words.Length > 1 ? words[1] : "", number) ? "Dropped " + number + " x " + words[1] : "Unknown item: " + (words.Length > 1 ? words[1] : ""));
                break;
            case "command":
                // Only the exact text "on" enables the artifact; anything else, including nothing,
                // turns it off.
                Session.SetCommand(rest == "on");
                Console.WriteLine("Command artifact " + (rest == "on" ? "on" : "off"));
                break;
            case "join":
                Session.Join(rest);
                Console.WriteLine(rest + " joined the run");
                break;
            case "body":
                Console.WriteLine(Session.SpawnBody(rest) ? "Local body spawned as " + rest : "Unknown body: " + rest);
                break;
            case "wait":
                // Read with the invariant culture, so "0.5" is half a second on any locale;
                // unreadable text waits 0.
                Engine.Wait(float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds) ? seconds : 0f);
                break;
            case "pause":
                PauseScreenController.Open();
                Console.WriteLine("Pause menu open");
                break;
            case "show":
                Console.WriteLine(HostScreen.Show());
                break;
            case "click":
            case "rclick":
                // Modifiers count anywhere in the line, but only those right after the command are
                // cut from the name. For example, "click shift ctrl Resume" clicks "Resume" with
                // both held.
                bool shift = words.Contains("shift");
                bool ctrl = words.Contains("ctrl");
                string text = string.Join(" ", words.Skip(1).SkipWhile(w => w == "shift" || w == "ctrl"));
                if (!HostScreen.Click(text, words[0] == "rclick", shift, ctrl))
                {
                    Console.WriteLine("Nothing shown is called " + text);
                }
                break;
            case "inventory":
                // With no master there is no inventory, so no items print and the equipment line
                // reads "none".
                Inventory inventory = Session.local.master != null ? Session.local.master.inventory : null;
                foreach (PickupDef def in PickupCatalog.allPickups)
                {
                    // Only items held at least once print, in catalog order. Equipment and coin
                    // pickups carry ItemIndex.None and are skipped.
                    if (inventory != null && def.itemIndex != ItemIndex.None && inventory.GetItemCount(def.itemIndex) > 0)
                    {
                        Console.WriteLine(Language.GetString(def.nameToken) + " x" + inventory.GetItemCount(def.itemIndex));
                    }
                }
                // With no equipment, FindPickupIndex gives PickupIndex.none, whose def is null, so
                // "none" prints.
                PickupDef equipment = inventory != null ? PickupCatalog.GetPickupDef(PickupCatalog.FindPickupIndex(inventory.currentEquipmentIndex)) : null;
                Console.WriteLine("Equipment: " + (equipment != null ? Language.GetString(equipment.nameToken) : "none"));
                break;
            case "ground":
                foreach (GenericPickupController pickup in UnityEngine.Object.FindObjectsOfType<GenericPickupController>())
                {
                    Console.WriteLine("Pickup: " + Name(pickup.pickup.pickupIndex));
                }
                foreach (PickupPickerController picker in UnityEngine.Object.FindObjectsOfType<PickupPickerController>())
                {
                    Console.WriteLine("Command cube: " + string.Join(", ", picker.offered.Select(Name)));
                }
                break;
            case "give":
                PickupIndex index = PickupCatalog.FindPickupIndex(words.Length > 1 ? words[1] : "");
                // Unlike drop, a missing or unreadable count here is 0, and an unknown name
                // reaches GiveToVault as PickupIndex.none.
                number = words.Length > 2 && int.TryParse(words[2], out number) ? number : 0;
                Console.WriteLine("GiveToVault: " + ItemVaultPlugin.GiveToVault(Session.local, index, number));
                break;
            case "teleport":
                Session.Teleport();
                break;
            case "save":
                ProperSave.SaveFile.Save(rest);
                Console.WriteLine("Saved to " + rest);
                break;
            case "load":
                ProperSave.Loading.Load(rest);
                Console.WriteLine("Loaded " + rest);
                break;
            case "endrun":
                Session.EndRun();
                Console.WriteLine("Run ended");
                break;
            case "newrun":
                Session.StartRun();
                Console.WriteLine("New run started");
                break;
            default:
                Console.WriteLine("Unknown command: " + words[0]);
                break;
        }
        // These frames pass after every command, even an unknown one or a failed click.
        Engine.Frame();
        Engine.Frame();
    }

    private static string Name(PickupIndex index)
    {
        PickupDef def = PickupCatalog.GetPickupDef(index);
        // An index with no catalog entry, such as PickupIndex.none, prints as "?".
        return def != null ? Language.GetString(def.nameToken) : "?";
    }
}

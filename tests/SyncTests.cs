/*
 * Checks the networked side of the vault, where a joined remote player's client receives sync
 * messages and sends action messages over its own connection. The host is expected to apply those
 * actions to that player's vault and inventory alone. JoinBob stores every sync Bob's client
 * receives in instance fields that the assertions then read. Act sends one action and waits
 * briefly so the host can process it before the next check. The last test round-trips a sync
 * message through NetworkWriter and NetworkReader without the harness.
 */
using System.Collections.Generic;
using System.Linq;
using ItemVault;
using RoR2;
using UnityEngine.Networking;
using Xunit;

public class SyncTests
{
    /// <summary>
    /// Fixed message ids: the host sends syncs on the first, and the tests send actions on the
    /// second.
    /// </summary>
    internal const short MsgVaultSync = 18774;
    private const short MsgVaultAction = 18775;
    /// <summary>
    /// xUnit builds a new instance for each test, so these fields start empty and are filled only
    /// by Bob's sync handler.
    /// </summary>
    private VaultSyncMessage last;
    private string status;

    /// <summary>A fresh run that Bob joins; his client keeps the last sync the host sends him.</summary>
    private NetworkUser JoinBob()
    {
        Game.Fresh();
        Game.Do("join Bob");
        // The newest network user is last in the list, so right after the join this is Bob.
        NetworkUser bob = NetworkUser.readOnlyInstancesList.Last();
        bob.client.RegisterHandler(MsgVaultSync, message =>
        {
            // As the client does, the last non-empty status stands.
            last = message.ReadMessage<VaultSyncMessage>();
            status = last.status.Length > 0 ? last.status : status;
        });
        return bob;
    }

    /// <summary>
    /// A null pickup goes out as -1. The amount is sent unchecked so the host's clamping can be
    /// tested.
    /// </summary>
    private static void Act(NetworkUser user, byte action, int entryId, string pickup, int amount)
    {
        VaultActionMessage message = new VaultActionMessage();
        message.action = action;
        message.entryId = entryId;
        message.pickup = pickup == null ? -1 : Game.Find(pickup).value;
        message.amount = amount;
        user.client.Send(MsgVaultAction, message);
        Game.Do("wait 0.1");
    }

    [Fact]
    public void RemotePlayersActionsArriveFromItsConnectionAndActOnItsVaultOnly()
    {
        NetworkUser bob = JoinBob();
        Game.Do("drop Syringe 2", "wait 2");
        // Two dropped syringes are split across two players, so Bob's vault and the host's each
        // hold one.
        VaultEntry entry = Assert.Single(last.entries);
        Assert.Equal(1, entry.count);
        Assert.Equal(2, last.playerNumber);
        Assert.Equal(2, last.playerCount);
        // Bob's take reaches Bob's inventory and empties only his entry, leaving the host's vault
        // copy and inventory untouched.
        Act(bob, VaultActionMessage.Take, entry.id, null, 1);
        Game.Do("wait 1");
        Assert.Empty(last.entries);
        Assert.Equal(1, bob.master.inventory.GetItemCount(PickupCatalog.GetPickupDef(Game.Find("Syringe")).itemIndex));
        Assert.Contains("{Soldier Syringe x1}", Game.Vault());
        Assert.DoesNotContain("Soldier Syringe", Game.Do("inventory"));
    }

    [Fact]
    public void ActionWithoutAConnectionSaysSo()
    {
        Game.Fresh();
        // The vault is already open in the pause menu before the disconnect, so the click is made
        // with no connection.
        Game.Do("drop Syringe 1", "wait 2", "pause", "click Хранилище");
        NetworkManager.singleton.client.Disconnect();
        try
        {
            Assert.Contains("Нет соединения с хостом.", Game.Do("click Soldier Syringe", "show"));
        }
        finally
        {
            // Reconnecting in finally keeps a client for later tests even when the assertion
            // fails.
            NetworkManager.singleton.client.Connect();
        }
        Assert.DoesNotContain("Soldier Syringe", Game.Do("inventory"));
    }

    [Fact]
    public void AmountsAreClampedAndAChoiceAcceptsOnlyItsOwnOptions()
    {
        NetworkUser bob = JoinBob();
        // With 1500 in the vault, a take of 5000 is clamped to 1000, leaving 500. A take of 0
        // still takes one, leaving 499.
        ItemVaultPlugin.GiveToVault(bob, Game.Find("Syringe"), 1500);
        Game.Do("wait 0.1");
        int id = last.entries[0].id;
        Act(bob, VaultActionMessage.Take, id, null, 5000);
        Assert.Equal(500, last.entries[0].count);
        Act(bob, VaultActionMessage.Take, id, null, 0);
        Assert.Equal(499, last.entries[0].count);

        // With the command setting on, the next item arrives as a choice entry. Choosing an option
        // outside its list leaves the entry, while choosing its own item resolves it.
        Game.Do("command on");
        ItemVaultPlugin.GiveToVault(bob, Game.Find("Hoof"), 1);
        Game.Do("wait 0.1");
        VaultEntry choice = last.entries.Single(e => e.IsChoice);
        Act(bob, VaultActionMessage.Choose, choice.id, "Feather", 1);
        Assert.Contains(last.entries, e => e.IsChoice);
        Act(bob, VaultActionMessage.Choose, choice.id, "Hoof", 1);
        Assert.Equal("Выбрано: Goat Hoof x1", status);
        Assert.DoesNotContain(last.entries, e => e.IsChoice);
    }

    [Fact]
    public void SyncMessageIsReadBackEqual()
    {
        // Every field gets a distinct value, so a field skipped or swapped in serialization shows
        // up in the comparison.
        VaultSyncMessage sent = new VaultSyncMessage();
        sent.status = "Взято: x";
        sent.playerNumber = 2;
        sent.playerCount = 3;
        sent.adminMode = true;
        sent.pendingGive = 4;
        sent.pendingDrop = 5;
        sent.entries.Add(new VaultEntry { id = 1, pickup = new PickupIndex(3), count = 6 });
        // The entries cover no options, two options and an empty option array, so null and empty
        // must each come back as they were sent.
        sent.entries.Add(new VaultEntry { id = 2, pickup = new PickupIndex(1), count = 2, options = new[] { new PickupIndex(0), new PickupIndex(1) } });
        sent.shared.Add(new VaultEntry { id = 7, pickup = new PickupIndex(2), count = 1, options = new PickupIndex[0] });
        sent.queueKnown = true;
        sent.queue.Add(new QueueSlot { pickup = new PickupIndex(4), count = 9 });
        sent.positions[1] = 2;
        sent.progress[1] = 3;
        NetworkWriter writer = new NetworkWriter();
        sent.Serialize(writer);
        VaultSyncMessage read = new VaultSyncMessage();
        read.Deserialize(new NetworkReader(writer.ToArray()));

        Assert.Equal(new object[] { "Взято: x", 2, 3, true, 4, 5, true, 2, 3 },
            new object[] { read.status, read.playerNumber, read.playerCount, read.adminMode, read.pendingGive, read.pendingDrop, read.queueKnown, read.positions[1], read.progress[1] });
        Assert.Equal(Describe(sent.entries.Concat(sent.shared)), Describe(read.entries.Concat(read.shared)));
        Assert.Equal(new[] { 4, 9 }, new[] { read.queue[0].pickup.value, read.queue[0].count });
        Assert.Null(read.entries[0].options);
    }

    /// <summary>
    /// Flattens each entry to id:pickup:count:options, with a dash for null options and an empty
    /// string for an empty array, so the two compare differently.
    /// </summary>
    private static IEnumerable<string> Describe(IEnumerable<VaultEntry> entries)
    {
        return entries.Select(e => e.id + ":" + e.pickup.value + ":" + e.count + ":" + (e.options == null ? "-" : string.Join(",", e.options.Select(o => o.value))));
    }
}

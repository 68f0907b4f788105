/*
 * Checks the Command artifact side of the vault: cubes gathered from the ground become stored
 * choices that the player resolves from a list of options. The command queue, edited on its own
 * screen from the catalog, hands out queued items for cubes of a matching section, and is saved as
 * text in the config. The parsing helpers TextToQueue, QueueToText and NextFromQueue are also
 * called directly, and screens are matched by the labels and "{Name xN}" entries the plugin
 * prints.
 */
using System.Collections.Generic;
using System.Linq;
using ItemVault;
using RoR2;
using Xunit;

public class CommandTests
{
    [Fact]
    public void CommandDropsBecomeChoicesThatTurnIntoTheChosenItem()
    {
        Game.Fresh();
        // With the artifact on, three syringe drops become three cubes that are all gathered,
        // leaving none on the ground and one choice entry x3 in the vault.
        Assert.DoesNotContain("Command cube", Game.Do("command on", "drop Syringe 3", "wait 2", "ground"));
        Assert.Contains("{Артефакт Команды ? x3}", Game.Vault());
        string options = Game.Do("click Артефакт Команды", "show");
        Assert.Contains("осталось 3", options);
        Assert.Contains("{Soldier Syringe}", options);
        Assert.Contains("{Goat Hoof}", options);
        // The options are the syringe's section, Syringe and Hoof, but not the feather from
        // another section.
        Assert.DoesNotContain("Hopoo Feather", options);
        string chosen = Game.Do("click Goat Hoof", "show");
        // A plain click resolves one cube (3 left becomes 2); the shift-click then resolves the
        // other two, giving Goat Hoof x3 and removing the choice entry.
        Assert.Contains("Выбрано: Goat Hoof x1", chosen);
        Assert.Contains("осталось 2", chosen);
        string vault = Game.Do("click shift Goat Hoof", "show");
        Assert.Contains("{Goat Hoof x3}", vault);
        Assert.DoesNotContain("Артефакт Команды", vault);
    }

    [Fact]
    public void QueueIsEditedFromTheCatalogAndSavedInTheConfig()
    {
        Game.Fresh();
        // Two plain clicks give Syringe x2; the shift-click and right-click on Hopoo Feather
        // together leave x9.
        string queue = Game.Vault("click Очередь Команды", "click Soldier Syringe", "click Soldier Syringe", "click shift Hopoo Feather", "rclick Hopoo Feather", "show");
        Assert.Contains("Очередь: Обычные" + System.Environment.NewLine + "{Soldier Syringe x2 1}", queue);
        Assert.Contains("{Hopoo Feather x9 1}", queue);
        Assert.Contains("Необычные" + System.Environment.NewLine + "{Hopoo Feather}" + System.Environment.NewLine + "{Ukulele}", queue);
        // The queue is written to the config at once as internal names with *count.
        Assert.Contains("Queue = Syringe*2,Feather*9", Game.Config);
        Assert.Contains("[Цикл: вкл]", Game.Do("click Цикл", "show"));
        Assert.Contains("Loop = true", Game.Config);
        Assert.Contains("Очередь пуста.", Game.Do("click Очистить очередь", "show"));
        // An empty queue is written as a blank value followed directly by the line end.
        Assert.Contains("Queue = " + System.Environment.NewLine, Game.Config);
    }

    [Fact]
    public void QueuedItemOfTheCubesTierIsGivenStraightAndLoopsOrIsUsedUp()
    {
        Game.Fresh();
        Game.Vault("click Очередь Команды", "click Soldier Syringe", "click Soldier Syringe", "click Цикл");
        // The hoof's cube shares the syringe's section, so the queued syringe goes straight to the
        // inventory; with loop on the slot keeps x2 and shows progress 1/2.
        string queue = Game.Do("command on", "drop Hoof 1", "wait 2", "show");
        Assert.Contains("{Soldier Syringe x2 >1  1/2}", queue);
        Assert.Contains("Soldier Syringe x1", Game.Do("inventory"));
        // With loop off the next cube takes one from the slot, leaving x1, which the config writes
        // without *count.
        queue = Game.Do("click Цикл", "drop Hoof 1", "wait 2", "show");
        Assert.Contains("{Soldier Syringe x1 1}", queue);
        Assert.Contains("Soldier Syringe x2", Game.Do("inventory"));
        Assert.Contains("Queue = Syringe", Game.Config);
        // A feather's cube matches no queued section and is stored as a choice; Назад leaves the
        // queue screen for the vault.
        Assert.Contains("{Артефакт Команды ?}", Game.Do("drop Feather 1", "wait 2", "click Назад", "show"));
    }

    [Fact]
    public void ApplyQueueGivesQueuedItemsForStoredChoices()
    {
        Game.Fresh();
        Assert.Contains("Очередь Команды пуста.", Game.Do("command on", "drop Hoof 2", "wait 2") + Game.Vault("click Применить очередь"));
        // One queued Hoof against two stored hoof choices gives one item and leaves the other
        // choice in place.
        string vault = Game.Do("click Очередь Команды", "click Goat Hoof", "click Назад", "click Применить очередь", "show");
        Assert.Contains("Выдано по очереди: 1", vault);
        Assert.Contains("{Артефакт Команды ?}", vault);
        Assert.Contains("Goat Hoof x1", Game.Do("wait 1", "inventory"));
    }

    [Fact]
    public void GiveToVaultPutsItemsInTheVaultThroughChoicesAndTheQueue()
    {
        Game.Fresh();
        // The give command prints GiveToVault's result: an unknown name or a count of 0 gives
        // false, as does a null user.
        Assert.Contains("GiveToVault: True", Game.Do("give Syringe 3"));
        Assert.Contains("GiveToVault: False", Game.Do("give Nope 3"));
        Assert.Contains("GiveToVault: False", Game.Do("give Syringe 0"));
        Assert.False(ItemVaultPlugin.GiveToVault(null, Game.Find("Syringe"), 1));
        Assert.Contains("{Soldier Syringe x3}", Game.Vault());
        // With Feather queued, one Ukulele cube becomes a Feather in the inventory and one stays a
        // choice, so no Ukulele stack appears in the vault.
        Game.Do("click Очередь Команды", "click Hopoo Feather", "click Назад", "command on", "give Ukulele 2");
        string vault = Game.Do("show");
        Assert.Contains("{Артефакт Команды ?}", vault);
        Assert.DoesNotContain("Ukulele", vault);
        Assert.Contains("Hopoo Feather x1", Game.Do("wait 1", "inventory"));
    }

    [Fact]
    public void QueueTextMergesRepeatsAndSkipsWhatItCannotRead()
    {
        Game.Fresh();
        List<QueueSlot> queue = new List<QueueSlot>();
        // Trace: Syringe*2 and Syringe merge into 3; Hoof*0 and Feather*x are kept with count 1;
        // *3 has no name, Nope is no pickup and the trailing part is blank, so all three are
        // skipped. QueueToText then leaves *1 off.
        ItemVaultPlugin.TextToQueue("Syringe*2, Syringe, Hoof*0, Feather*x, *3, Nope, ", queue);
        Assert.Equal(new[] { "Syringe:3", "Hoof:1", "Feather:1" }, queue.Select(s => PickupCatalog.GetPickupDef(s.pickup).internalName + ":" + s.count));
        Assert.Equal("Syringe*3,Hoof,Feather", ItemVaultPlugin.QueueToText(queue));
    }

    [Fact]
    public void QueueLoopsCountByCountOrUsesSlotsUp()
    {
        Game.Fresh();
        // Feather is not among the options, so its slot is passed by. With loop, Syringe*2 and
        // Hoof cycle and all three slots stay; without it the syringe and hoof slots are used up,
        // only the feather slot remains, and PickupIndex.none comes back.
        List<PickupIndex> options = new List<PickupIndex> { Game.Find("Syringe"), Game.Find("Hoof") };
        foreach (bool loop in new[] { true, false })
        {
            PlayerVault vault = new PlayerVault();
            vault.loop = loop;
            ItemVaultPlugin.TextToQueue("Syringe*2,Feather,Hoof", vault.queue);
            string given = string.Join(",", Enumerable.Range(0, 5).Select(i => vault.NextFromQueue(options)).Select(p => p == PickupIndex.none ? "-" : PickupCatalog.GetPickupDef(p).internalName));
            Assert.Equal(loop ? "Syringe,Syringe,Hoof,Syringe,Syringe" : "Syringe,Syringe,Hoof,-,-", given);
            Assert.Equal(loop ? 3 : 1, vault.queue.Count);
        }
    }

    [Fact]
    public void CatalogShowsDroppablePickupsBySectionThenName()
    {
        Game.Fresh();
        List<string> names = ItemVaultPlugin.GetCatalog().Select(p => PickupCatalog.GetPickupDef(p).internalName).ToList();
        Assert.Equal(new[] { "Hoof", "Syringe", "Feather", "Ukulele", "Behemoth", "Knurl", "Glass", "VoidBear", "VoidClover", "VoidMissile", "VoidBoss", "StarShard", "Missile", "Fruit", "Meteor" }, names);
        PickupDef star = PickupCatalog.GetPickupDef(Game.Find("StarShard"));
        // SortKey is called twice to show that a Star pickup's key is at least 60 and the same
        // each time; 50, which PickupKey gives for PickupIndex.none, names the catch-all section.
        int key = ItemVaultPlugin.SortKey(star);
        Assert.True(key >= 60);
        Assert.Equal(key, ItemVaultPlugin.SortKey(star));
        Assert.Equal("Особые: Star", ItemVaultPlugin.SectionName(key));
        Assert.Equal(50, ItemVaultPlugin.PickupKey(PickupIndex.none));
        Assert.Equal("Прочие", ItemVaultPlugin.SectionName(50));
    }
}

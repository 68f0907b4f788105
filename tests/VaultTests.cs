/*
 * Exercises the vault screen through the game harness. Items dropped in a fresh run are collected
 * into the vault after a short wait. Clicks on entries then take, throw, delete or share them,
 * depending on the left-click mode and the shift and ctrl modifiers. Each test checks the rendered
 * text from Game.Vault or Game.Do together with the inventory or ground listing, so both the
 * screen and the game state are verified.
 */
using System.Collections.Generic;
using System.Linq;
using ItemVault;
using RoR2;
using Xunit;

public class VaultTests
{
    [Fact]
    public void VaultScreenListsEntriesAndBackReturnsToThePauseMenu()
    {
        Game.Fresh();
        // The wait lets the drops be collected, and the total counts units: 2 + 1 = 3.
        string vault = Game.Do("drop Syringe 2", "drop Knurl 1", "wait 2") + Game.Vault();
        Assert.Contains("Хранилище предметов", vault);
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.Contains("{Titanic Knurl x1}", vault);
        Assert.Contains("Всего: 3", vault);
        string back = Game.Do("click Назад", "show");
        Assert.DoesNotContain("Хранилище предметов", back);
        Assert.Contains("Paused", back);
        Assert.Contains("[Хранилище]", back);
    }

    [Fact]
    public void TakenItemsReachTheInventoryInBatches()
    {
        Game.Fresh();
        // Deliveries are limited to two items per one-second batch.
        ItemVaultPlugin.GivePerTick.Value = 2;
        ItemVaultPlugin.GiveInterval.Value = 1f;
        Game.Do("drop Syringe 12", "wait 3");
        // Shift-click takes ten of the twelve, leaving two in the vault.
        string vault = Game.Vault("click shift Soldier Syringe");
        Assert.Contains("Взято: Soldier Syringe x10", vault);
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.DoesNotContain("Soldier Syringe x3", Game.Do("inventory"));
        // Right after the take the pending count is 10 or 8, depending on whether the first batch
        // of two has already gone out.
        Assert.Matches("Выдаётся: (8|10)", Game.Vault());
        List<int> seen = new List<int>();
        // Sampling every half second for seven seconds: at two per second the count only ever
        // rises by 0 or 2, some early interval adds nothing, and it ends at ten.
        for (int i = 0; i < 14; i++)
        {
            Game.Do("wait 0.5");
            seen.Add(Session.local.master.inventory.GetItemCount(PickupCatalog.GetPickupDef(Game.Find("Syringe")).itemIndex));
        }
        Assert.All(seen.Zip(seen.Skip(1), (a, b) => b - a), step => Assert.True(step == 0 || step == 2));
        Assert.Contains(0, seen.Zip(seen.Skip(1), (a, b) => b - a).Take(8));
        Assert.Equal(10, seen.Last());
        Assert.DoesNotContain("Выдаётся", Game.Vault());
        // Ctrl+shift takes the two that remain.
        Assert.Contains("Взято: Soldier Syringe x2", Game.Do("click ctrl shift Soldier Syringe", "show"));
    }

    [Fact]
    public void TakenEquipmentReplacesTheCurrentOneWhichGoesBackIntoTheVault()
    {
        Game.Fresh();
        Game.Do("drop Missile 1", "drop Fruit 1", "wait 2");
        // Taking the launcher equips it. Taking the fruit then swaps it out, and the launcher goes
        // back into the vault.
        Game.Vault("click Disposable Missile Launcher");
        string vault = Game.Do("click Foreign Fruit", "show");
        Assert.Contains("Снаряжение: Foreign Fruit", vault);
        Assert.Contains("{Disposable Missile Launcher x1}", vault);
        Assert.Contains("Equipment: Foreign Fruit", Game.Do("inventory"));
    }

    [Fact]
    public void TakeAllTakesEveryPlainItemButNotEquipmentOrChoices()
    {
        Game.Fresh();
        // Command is switched on only after the first wait, so just the feather becomes a choice
        // entry. Take-all moves the syringes and hoof, three units, and leaves the launcher and
        // the choice.
        Game.Do("drop Syringe 2", "drop Hoof 1", "drop Missile 1", "wait 1", "command on", "drop Feather 1", "wait 2");
        string vault = Game.Vault("click Взять все");
        Assert.Contains("Взято предметов: 3", vault);
        Assert.Contains("{Disposable Missile Launcher x1}", vault);
        Assert.Contains("{Артефакт Команды ?}", vault);
        Assert.Contains("Soldier Syringe x2", Game.Do("wait 1", "inventory"));
    }

    [Fact]
    public void RightClickSendsToTheSharedVaultAndAClickTakesBack()
    {
        Game.Fresh();
        Game.Do("drop Syringe 3", "wait 2");
        // A shift right-click sends the whole stack of three to the shared vault. A plain click in
        // the shared view takes one back.
        Assert.Contains("Отправлено в общий инвентарь: 3", Game.Vault("rclick shift Soldier Syringe"));
        string shared = Game.Do("click Общий инвентарь", "show");
        Assert.Contains("{Soldier Syringe x3}", shared);
        Assert.Contains("Всего: 3", shared);
        shared = Game.Do("click Soldier Syringe", "show");
        Assert.Contains("Забрано из общего инвентаря: 1", shared);
        Assert.Contains("{Soldier Syringe x2}", shared);
        Assert.Contains("{Soldier Syringe x1}", Game.Do("click Назад", "show"));
    }

    [Fact]
    public void DropModeThrowsItemsThatStayOnTheGround()
    {
        Game.Fresh();
        Game.Do("drop Syringe 3", "wait 2");
        // One click on the mode button switches to throwing, so a shift-click throws all three,
        // and they stay on the ground.
        string vault = Game.Vault("click ЛКМ: взять", "click shift Soldier Syringe");
        Assert.Contains("Выбрасывается на землю: 3", vault);
        Assert.Contains("[ЛКМ: выбросить]", vault);
        Assert.Equal(3, Game.Count(Game.Do("wait 3", "ground"), "Pickup: Soldier Syringe"));
        Assert.Contains("Всего: 0", Game.Vault());
    }

    [Fact]
    public void DeleteModeRemovesUnits()
    {
        Game.Fresh();
        Game.Do("drop Syringe 3", "wait 2");
        // Two clicks reach delete mode. A plain click then removes one unit, and nothing reaches
        // the inventory.
        string vault = Game.Vault("click ЛКМ: взять", "click ЛКМ: выбросить", "click Soldier Syringe");
        Assert.Contains("Удалено: 1", vault);
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.Contains("[ЛКМ: удалить]", vault);
        Assert.DoesNotContain("Soldier Syringe", Game.Do("inventory"));
    }
}

/*
 * Checks the automatic gathering of dropped pickups into the vault. Each test calls Game.Fresh for
 * default settings and a new run, changes settings through the plugin's config entries, and plays
 * commands such as drop, wait and ground through Game.Do. It then reads the printed ground or
 * vault screen, where "Pickup:" lines are pickups still lying and "{Name xN}" entries are stacks
 * in the vault.
 */
using System;
using ItemVault;
using RoR2;
using Xunit;

public class CollectTests
{
    [Fact]
    public void LoadLogsWritesEverySettingAndPutsTheVaultButtonAboveExit()
    {
        Game.Fresh();
        // StartLog holds what Game's static constructor captured while the plugin loaded, since
        // Game.Do output only holds text printed after the last call.
        Assert.Contains("ItemVault 1.5.0 loaded", Game.StartLog);
        Assert.Contains("ProperSave найден", Game.StartLog);
        string config = Game.Config;
        // Only section headers and "Key = " prefixes are matched, so the test holds whatever
        // values earlier settings left.
        foreach (string line in new[] { "[General]", "Enabled = ", "CollectEquipment = ", "CollectLunar = ", "CollectVoid = ", "CollectCommand = ",
            "[Performance]", "CollectInterval = ", "CollectPerTick = ", "GiveInterval = ", "GivePerTick = ",
            "[CommandQueue]", "Queue = ", "Loop = ", "Profiles = ", "ResetAfterRun = ", "[Admin]", "AdminMode = " })
        {
            Assert.Contains(line, config);
        }
        // The pause screen prints one button per line, so the vault's button must sit on the line
        // right before the quit button.
        Assert.Contains("[Хранилище]" + Environment.NewLine + "[Quit to Menu]", Game.Do("pause", "show"));
    }

    [Fact]
    public void DroppedItemsLeaveTheGroundForTheVaultInBatches()
    {
        Game.Fresh();
        ItemVaultPlugin.CollectPerTick.Value = 2;
        ItemVaultPlugin.CollectInterval.Value = 1f;
        // Five separate pickups, two taken per batch, one-second interval: 3 still lie after 0.8
        // s, 1 after 1.8 s and none after 2.8 s, so the first batch goes before a full interval
        // has passed.
        Game.Do("drop Syringe 3", "drop Feather 2", "wait 0.8");
        Assert.Equal(3, Game.Count(Game.Do("ground"), "Pickup:"));
        Game.Do("wait 1");
        Assert.Equal(1, Game.Count(Game.Do("ground"), "Pickup:"));
        Assert.DoesNotContain("Pickup:", Game.Do("wait 1", "ground"));
        string vault = Game.Vault();
        Assert.Contains("{Soldier Syringe x3}", vault);
        Assert.Contains("{Hopoo Feather x2}", vault);
    }

    [Fact]
    public void CollectFiltersLeaveTheirPickupsOnTheGround()
    {
        Game.Fresh();
        ItemVaultPlugin.CollectLunar.Value = false;
        ItemVaultPlugin.CollectVoid.Value = false;
        UniquePickup temp = new UniquePickup(Game.Find("Hoof"));
        temp.isTempItem = true;
        UniquePickup rental = new UniquePickup(Game.Find("Ukulele"));
        rental.isRental = true;
        Session.Drop(temp, 1);
        Session.Drop(rental, 1);
        string ground = Game.Do("drop LunarCoin 1", "drop Glass 1", "drop Meteor 1", "drop VoidBear 1", "drop Missile 1", "drop Syringe 1", "wait 2", "ground");
        // The first two stay although no setting for temporary or rental pickups is off; the other
        // four stay with the lunar and void filters off, while the missile launcher and syringe
        // are still taken.
        foreach (string left in new[] { "Goat Hoof", "Ukulele", "Lunar Coin", "Shaped Glass", "Glowing Meteorite", "Safer Spaces" })
        {
            Assert.Contains("Pickup: " + left, ground);
        }
        Assert.DoesNotContain("Disposable Missile Launcher", ground);
        Assert.DoesNotContain("Soldier Syringe", ground);

        ItemVaultPlugin.CollectEquipment.Value = false;
        // Turning CollectEquipment off, and then Enabled off, each leave a fresh drop lying after
        // two seconds.
        Assert.Contains("Pickup: Foreign Fruit", Game.Do("drop Fruit 1", "wait 2", "ground"));
        ItemVaultPlugin.Enabled.Value = false;
        Assert.Contains("Pickup: Soldier Syringe", Game.Do("drop Syringe 1", "wait 2", "ground"));
    }

    [Fact]
    public void EachSectionIsDealtAmongThePlayersInTurn()
    {
        Game.Fresh();
        // The three syringes go to player 1, 2, 1, leaving the local player x2; the single
        // feather, in another section, also lands with player 1, so the turn starts over for each
        // section.
        string vault = Game.Do("join Bob", "drop Syringe 3", "drop Feather 1", "wait 2") + Game.Vault();
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.Contains("{Hopoo Feather x1}", vault);
        Assert.Contains("Вы игрок 1 из 2", vault);
    }

    [Fact]
    public void CollectFromMapGathersPickupsAndCommandCubesLeftLying()
    {
        Game.Fresh();
        ItemVaultPlugin.Enabled.Value = false;
        // With Enabled off nothing is gathered on its own; with the Command artifact on, the hoof
        // drops as a command cube instead of a pickup.
        string ground = Game.Do("drop Syringe 2", "wait 1", "command on", "drop Hoof 1", "wait 1", "ground");
        Assert.Equal(2, Game.Count(ground, "Pickup: Soldier Syringe"));
        Assert.Contains("Command cube: ", ground);
        string vault = Game.Vault("click Собрать с карты");
        // Two syringes plus one cube make 3 found; batch size 5 and interval 0.5 come from Fresh's
        // defaults.
        Assert.Contains("Найдено на карте: 3. Собираю по 5 каждые 0.5 с.", vault);
        vault = Game.Do("wait 1", "show");
        Assert.Contains("{Soldier Syringe x2}", vault);
        Assert.Contains("{Артефакт Команды ?}", vault);
        Assert.Equal("", Game.Do("ground"));
    }
}

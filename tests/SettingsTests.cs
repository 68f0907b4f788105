/*
 * Drives the game harness through the vault's settings screen and admin mode, checking both the
 * rendered labels and the values written to the config text. Each test starts from Game.Fresh.
 * Later Game.Do steps continue from whatever screen or dialog the previous call left open, so the
 * order of calls within a test matters.
 */
using ItemVault;
using RoR2;
using Xunit;

public class SettingsTests
{
    [Fact]
    public void SettingsFlipAndCycleValuesIntoTheConfigFile()
    {
        Game.Fresh();
        // One click on each setting moves it from its default to the value asserted below. The
        // trailing show step renders the screen into the returned text.
        string settings = Game.Vault("click Настройки", "click Собирать лунные предметы", "click Предметов за порцию сбора", "click Пауза между порциями (с)", "click Выдача игроку: предметов за порцию", "show");
        Assert.Contains("[Собирать лунные предметы:  ВЫКЛ]", settings);
        Assert.Contains("[Предметов за порцию сбора:  10]", settings);
        Assert.Contains("[Пауза между порциями (с):  1]", settings);
        Assert.Contains("[Выдача игроку: предметов за порцию:  10]", settings);
        string config = Game.Config;
        Assert.Contains("CollectLunar = false", config);
        Assert.Contains("CollectPerTick = 10", config);
        Assert.Contains("CollectInterval = 1", config);
        Assert.Contains("GivePerTick = 10", config);
        // Starting from a value past the last step shows that a click wraps the cycle: from 50 the
        // next value is 1.
        ItemVaultPlugin.CollectPerTick.Value = 50;
        Assert.Contains("[Предметов за порцию сбора:  1]", Game.Do("click Предметов за порцию сбора", "show"));
    }

    [Fact]
    public void AdminModeSpawnsItemsBlocksTheExitAndEndsWithTheRun()
    {
        Game.Fresh();
        // Turning admin mode on first asks for confirmation, and answering no leaves it off.
        Assert.Contains("Включить админ-режим?", Game.Vault("click Настройки", "click Админ-режим"));
        Assert.DoesNotContain("Админ-режим (спавн предметов):  ВКЛ", Game.Do("click Нет", "show"));
        string settings = Game.Do("click Админ-режим", "click Да, включить", "show");
        Assert.Contains("[Админ-режим (спавн предметов):  ВКЛ]", settings);
        // Enabling it posts exactly one chat notice, which is the baseline for the chat count
        // checked after the teleports.
        Assert.Contains("хост включил админ-режим", Assert.Single(Chat.log));
        Assert.Contains("AdminMode = true", Game.Config);
        // While admin mode is on, a second click only informs. Once that is dismissed, going back
        // shows the admin entry on the pause screen.
        Assert.Contains("Админ-режим уже включён", Game.Do("click Админ-режим", "show"));
        Assert.Contains("[Админ]", Game.Do("click Понятно", "click Назад", "show"));

        ItemVaultPlugin.Enabled.Value = false;
        // Spawning still works with the plugin's Enabled setting off. A plain click drops one item
        // on the ground, while a shift-click adds ten straight to the vault.
        Assert.Contains("Заспавнено: Ukulele", Game.Do("click Админ", "click Ukulele", "show"));
        Assert.Contains("Pickup: Ukulele", Game.Do("wait 1", "ground"));
        Assert.Contains("Добавлено в хранилище: Hopoo Feather x10", Game.Do("click shift Hopoo Feather", "show"));
        Assert.Contains("{Hopoo Feather x10}", Game.Do("click Назад", "show"));

        // Three teleport attempts leave no stage change and add only two chat lines, the first
        // being the block notice, for three in all.
        string teleports = Game.Do("teleport", "teleport", "wait 3.2", "teleport");
        Assert.DoesNotContain("Stage 2", teleports);
        Assert.Equal(3, Chat.log.Count);
        Assert.Contains("переход на следующую локацию заблокирован", Chat.log[1]);

        Game.Do("click Админ");
        // Turning admin mode off while the admin screen is open makes the next spawn refuse.
        ItemVaultPlugin.AdminMode.Value = false;
        Assert.Contains("Админ-режим выключен у хоста.", Game.Do("click Ukulele", "show"));
        ItemVaultPlugin.AdminMode.Value = true;
        // Ending the run writes admin mode off even though it was switched back on, and a new run
        // can teleport again.
        Game.Do("endrun");
        Assert.Contains("AdminMode = false", Game.Config);
        Assert.Contains("Stage 2", Game.Do("newrun", "teleport"));
    }
}

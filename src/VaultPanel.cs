/*
 * Builds and runs a uGUI panel made entirely at runtime over the game's pause screen, showing the
 * synced vault, the shared inventory, the Command-artifact choice and queue, settings, and an
 * admin catalog. Open tears down any previous submenu, creates the panel and calls Build, which
 * lays out the title, info line, two scroll views and a button row once. After that, Update
 * compares builtVersion with ItemVaultPlugin.Instance.version and, when they differ, Rebuild
 * clears the upper list and refills it for the current Mode. Any handler that changes what is
 * shown sets builtVersion to -1 so the list is redrawn on the next frame. Clicks never change
 * items locally; they go through the plugin's SendAction and queue methods.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ItemVault
{
    // Our own list panel opened from the pause menu.
    // No native element prefabs are used.
    internal class VaultPanel : MonoBehaviour
    {
        /// <summary>
        /// Text shown in the info and catalog lines only; the amount actually sent with a click
        /// always comes from ItemVaultPlugin.ClickAmount().
        /// </summary>
        private const string AmountHint = "Shift ×10, Ctrl ×100, Shift+Ctrl ×1000";
        private const float ButtonHeight = 48f;
        /// <summary>
        /// Vault and Admin both draw through RebuildVault; Queue and Admin are the two modes that
        /// also show the catalog below the list.
        /// </summary>
        private enum Mode { Vault, Choose, Queue, Admin, Shared, Settings }
        /// <summary>
        /// The click-mode button cycles Take, Drop, Delete, then back to Take; it decides what a
        /// left click on a vault cell sends.
        /// </summary>
        private enum ClickMode { Take, Drop, Delete }

        private PauseScreenController pause;
        /// <summary>
        /// The pause screen's exit button, cloned by ItemVaultPlugin.CloneMenuButton for every
        /// button here so they match the native menu style.
        /// </summary>
        private GameObject buttonTemplate;
        /// <summary>
        /// Font of the template button's label; when null, NewText leaves the TextMeshPro default
        /// font in place.
        /// </summary>
        private TMP_FontAsset font;
        private TextMeshProUGUI title;
        private TextMeshProUGUI info;
        /// <summary>
        /// Content of the upper scroll view; Rebuild destroys all of its children each time, so
        /// nothing placed here survives a redraw.
        /// </summary>
        private RectTransform grid;
        /// <summary>
        /// Recreated by Rebuild for every mode except Queue and Settings, which put their own
        /// sections and buttons straight into grid.
        /// </summary>
        private RectTransform cells;            // grid for the current list
        private TextMeshProUGUI catalogLabel;
        private GameObject catalogScroll;
        /// <summary>
        /// Filled once by BuildCatalog and then reused for both Queue and Admin, so it is never
        /// cleared.
        /// </summary>
        private RectTransform catalogGrid;
        private GameObject takeAllButton;
        private GameObject collectMapButton;
        private GameObject sharedButton;
        private GameObject applyButton;
        private GameObject settingsButton;
        private GameObject clickModeButton;
        private ClickMode clickMode = ClickMode.Take;
        private GameObject queueButton;
        private GameObject adminButton;
        private GameObject loopButton;
        private GameObject clearButton;

        private Mode mode = Mode.Vault;
        /// <summary>
        /// Id of the vault entry being resolved while in Choose mode; Rebuild leaves Choose as soon
        /// as no client entry has this id.
        /// </summary>
        private int choosingId;
        /// <summary>
        /// Setting this to -1 forces Rebuild on the next Update as long as plugin.version differs
        /// from -1.
        /// </summary>
        private int builtVersion = -1;
        private bool catalogBuilt = false;

        /// <summary>
        /// Must run after pause's panels exist: it replaces any submenu stored in the pause screen,
        /// builds the panel under rootPanel, registers it as the submenu and switches which pause
        /// panels are visible.
        /// </summary>
        public static void Open(PauseScreenController pause)
        {
            // Remove a panel a previous pause screen left behind (unusual pause screens).
            GameObject old = (GameObject)ItemVaultPlugin.submenuObjectField.GetValue(pause);
            // Unity's object truth test makes a destroyed or missing submenu count as false, so
            // only a live leftover is destroyed.
            if (old) Destroy(old);

            GameObject go = new GameObject("ItemVaultPanel", typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            // Passing false keeps the new rect's local values, so Stretch then makes it fill the
            // root panel exactly.
            rt.SetParent(pause.rootPanel, false);
            Stretch(rt, Vector2.zero, Vector2.one);

            VaultPanel panel = go.AddComponent<VaultPanel>();
            panel.pause = pause;
            panel.buttonTemplate = pause.exitGameButton;
            TextMeshProUGUI templateLabel = pause.exitGameButton.GetComponentInChildren<TextMeshProUGUI>(true);
            // Borrowing the native label's font keeps the panel's text in the game's typeface;
            // NewText applies it to every label.
            if (templateLabel != null) panel.font = templateLabel.font;
            panel.Build();

            // Stored in the same field read above, so the next Open on this pause screen finds and
            // destroys this panel.
            ItemVaultPlugin.submenuObjectField.SetValue(pause, go);
            pause.pausePanel.gameObject.SetActive(false);
            pause.gameMenuPanel.gameObject.SetActive(true);
            pause.mainPanel.gameObject.SetActive(false); // close the menu until back is pressed
        }

        // ------------------------------------------------------------------ building

        private void Build()
        {
            // A translucent full-screen Image; as a raycast target by default it also catches
            // clicks aimed at whatever lies behind the panel.
            Image bg = gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.6f);

            RectTransform box = NewRect("Box", transform);
            // The box covers 76% of the width and 84% of the height, centred, because both anchor
            // pairs are symmetric about 0.5.
            Stretch(box, new Vector2(0.12f, 0.08f), new Vector2(0.88f, 0.92f));
            Image boxImage = box.gameObject.AddComponent<Image>();
            boxImage.color = new Color(0.09f, 0.1f, 0.12f, 0.96f);
            Outline outline = box.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.55f, 0.6f, 0.65f, 0.6f);
            outline.effectDistance = new Vector2(2f, -2f);

            // Children are stacked top to bottom and fill the width; fixed heights come from
            // SetHeight, and only the two scroll views stretch.
            VerticalLayoutGroup layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(24, 24, 18, 18);
            layout.spacing = 10f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            title = NewText("Title", box, 40f, TextAlignmentOptions.Center);
            SetHeight(title.gameObject, 50f);

            info = NewText("Info", box, 22f, TextAlignmentOptions.Center);
            info.color = new Color(0.8f, 0.82f, 0.85f);
            SetHeight(info.gameObject, 30f);

            // Scrollable vault list.
            grid = NewScrollGrid("Scroll", box, 1f, true);

            catalogLabel = NewText("CatalogLabel", box, 22f, TextAlignmentOptions.Left);
            catalogLabel.color = new Color(0.8f, 0.82f, 0.85f);
            SetHeight(catalogLabel.gameObject, 30f);

            // Flexible weight 2 against the vault list's 1, so when both are visible the spare
            // height is split one third to the list and two thirds to the catalog; for 300 spare
            // pixels that is 100 and 200.
            catalogGrid = NewScrollGrid("CatalogScroll", box, 2f, true);
            // NewScrollGrid returns the content rect, whose parent is the scroll view itself;
            // hiding that parent hides the catalog's background, mask and scrolling together.
            catalogScroll = catalogGrid.parent.gameObject; // the whole scroll view

            RectTransform buttons = NewRect("Buttons", box);
            SetHeight(buttons.gameObject, ButtonHeight);
            HorizontalLayoutGroup row = buttons.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 10f;
            row.childControlWidth = true;
            row.childControlHeight = true;
            row.childForceExpandWidth = true;
            row.childForceExpandHeight = true;

            ItemVaultPlugin plugin = ItemVaultPlugin.Instance;
            // Actions that do not refer to a single entry pass id 0 and PickupIndex.none.
            takeAllButton = AddButton(buttons, "Взять все", () => plugin.SendAction(VaultActionMessage.TakeAll, 0, PickupIndex.none));
            collectMapButton = AddButton(buttons, "Собрать с карты", () => plugin.SendAction(VaultActionMessage.CollectMap, 0, PickupIndex.none));
            sharedButton = AddButton(buttons, "Общий инвентарь", () => SetMode(Mode.Shared));
            applyButton = AddButton(buttons, "Применить очередь", () => plugin.SendAction(VaultActionMessage.ApplyQueue, 0, PickupIndex.none));
            queueButton = AddButton(buttons, "Очередь Команды", () => SetMode(Mode.Queue));
            settingsButton = AddButton(buttons, "Настройки", () => SetMode(Mode.Settings));
            adminButton = AddButton(buttons, "Админ", () => SetMode(Mode.Admin));
            // Cell click handlers capture the click mode when they are built, so after cycling
            // builtVersion is reset to make Rebuild attach handlers for the new mode.
            clickModeButton = AddButton(buttons, "", () =>
            {
                clickMode = clickMode == ClickMode.Take ? ClickMode.Drop
                    : clickMode == ClickMode.Drop ? ClickMode.Delete : ClickMode.Take;
                UpdateLabels();
                builtVersion = -1;
            });
            loopButton = AddButton(buttons, "", () =>
            {
                // Flips the saved config value itself, so the loop setting persists; the label is
                // refreshed here and the plugin is told through QueueChanged.
                ItemVaultPlugin.CommandQueueLoop.Value = !ItemVaultPlugin.CommandQueueLoop.Value;
                UpdateLabels();
                plugin.QueueChanged();
            });
            clearButton = AddButton(buttons, "Очистить очередь", () => plugin.QueueClear());
            // Back always returns to Vault first; only from Vault does it destroy this panel.
            AddButton(buttons, "Назад", () => { if (mode != Mode.Vault) SetMode(Mode.Vault); else Destroy(gameObject); });

            // The click-mode and loop buttons are created with empty labels, so UpdateLabels must
            // run before the panel is first shown.
            UpdateLabels();
            SetMode(Mode.Vault);
        }

        /// <summary>
        /// Wraps the cloned native button with a fixed-height LayoutElement whose width comes only
        /// from flexibleWidth.
        /// </summary>
        private GameObject AddButton(Transform row, string label, UnityAction onClick)
        {
            GameObject go = ItemVaultPlugin.CloneMenuButton(buttonTemplate, row, label, onClick);
            LayoutElement le = go.GetComponent<LayoutElement>();
            if (le == null) le = go.AddComponent<LayoutElement>();
            le.minHeight = ButtonHeight;
            le.preferredHeight = ButtonHeight;
            le.flexibleHeight = 0f;
            le.minWidth = 0f;
            le.preferredWidth = 0f;
            // With preferredWidth 0 and the same flexible weight, every active button gets an
            // equal share; inactive children are skipped by the layout, so the three Queue-mode
            // buttons each take a third of the row.
            le.flexibleWidth = 1f; // split the row width evenly

            // Keep long labels ("Очередь Команды") and values ("Цикл: выкл") inside the button;
            // shrink the font instead of overflowing beyond it.
            foreach (TextMeshProUGUI text in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                // Auto-sizing between 12 and 20 with no wrapping keeps a long label on one line
                // inside the button.
                text.enableAutoSizing = true;
                text.fontSizeMin = 12f;
                text.fontSizeMax = 20f;
                text.enableWordWrapping = false;
            }
            return go;
        }

        /// <summary>
        /// Only the loop and click-mode buttons have changing labels; the delete label uses a
        /// TextMeshPro rich-text colour tag to show it in red.
        /// </summary>
        private void UpdateLabels()
        {
            SetButtonText(loopButton, ItemVaultPlugin.CommandQueueLoop.Value ? "Цикл: вкл" : "Цикл: выкл");
            string clickLabel = clickMode == ClickMode.Drop ? "ЛКМ: выбросить"
                : clickMode == ClickMode.Delete ? "<color=#ff5050>ЛКМ: удалить</color>"
                : "ЛКМ: взять";
            SetButtonText(clickModeButton, clickLabel);
        }

        private static void SetButtonText(GameObject button, string label)
        {
            // Sets every TextMeshPro label under the button, including inactive ones, so any
            // second label in the cloned template shows the same text.
            foreach (TextMeshProUGUI text in button.GetComponentsInChildren<TextMeshProUGUI>(true))
                text.text = label;
        }

        /// <summary>
        /// Switches the visible view: clears the plugin's status text, shows or hides each button
        /// and the catalog for the new mode, builds the catalog on first need and marks the list
        /// for a rebuild.
        /// </summary>
        private void SetMode(Mode newMode)
        {
            mode = newMode;
            ItemVaultPlugin.Instance.clientStatus = ""; // a fresh start, not the old error
            bool vault = mode == Mode.Vault;
            takeAllButton.SetActive(vault);
            collectMapButton.SetActive(vault);
            sharedButton.SetActive(vault);
            applyButton.SetActive(vault);
            settingsButton.SetActive(vault);
            queueButton.SetActive(vault);
            clickModeButton.SetActive(vault);
            // AdminActive is read only here, so the admin button appears the next time the mode is
            // set, for example when Back leaves Settings after admin mode is enabled.
            adminButton.SetActive(vault && ItemVaultPlugin.Instance.AdminActive);
            loopButton.SetActive(mode == Mode.Queue);
            clearButton.SetActive(mode == Mode.Queue);
            bool catalog = mode == Mode.Queue || mode == Mode.Admin;
            catalogLabel.gameObject.SetActive(catalog);
            catalogScroll.SetActive(catalog);
            // The label is set even when hidden, so the catalog always opens with the text for the
            // current mode.
            catalogLabel.text = mode == Mode.Admin
                ? "Админ: нажмите на предмет, чтобы заспавнить его рядом с собой"
                : "Все предметы — нажмите, чтобы добавить в очередь   (" + AmountHint + ")";
            // BuildCatalog sets catalogBuilt itself, so the catalog's cells are created only once
            // per panel.
            if (catalog && !catalogBuilt) BuildCatalog();
            builtVersion = -1;
        }

        // ------------------------------------------------------------------ refresh

        private void Update()
        {
            // Rebuild only when the synced list has a new version.
            if (builtVersion != ItemVaultPlugin.Instance.version)
                Rebuild();
        }

        /// <summary>The same entry as last sync's, looked up by id, or null if it is gone.</summary>
        private VaultEntry FindClientEntry(int id)
        {
            // List.Find returns the first entry whose id matches, or null when none does.
            return ItemVaultPlugin.Instance.clientEntries.Find(e => e.id == id);
        }

        /// <summary>
        /// Records the version before drawing; when SetMode runs inside it, builtVersion drops back
        /// to -1 and one more rebuild follows on the next frame.
        /// </summary>
        private void Rebuild()
        {
            ItemVaultPlugin plugin = ItemVaultPlugin.Instance;
            builtVersion = plugin.version;

            // Checked before anything is drawn, so RebuildChoose is only reached while the chosen
            // entry still exists.
            if (mode == Mode.Choose && FindClientEntry(choosingId) == null)
                SetMode(Mode.Vault); // the choice got taken from elsewhere

            // Destroy takes effect at the end of the frame, so the old children are gone before
            // the next one is drawn.
            for (int i = grid.childCount - 1; i >= 0; i--)
                Destroy(grid.GetChild(i).gameObject);

            // Modes that show one flat grid share this single Section, reached through cells by
            // the per-mode methods.
            if (mode != Mode.Queue && mode != Mode.Settings)
            {
                cells = NewRect("Section", grid);
                AddGrid(cells);
            }

            // Admin falls through to RebuildVault, so admin mode lists the vault above while the
            // catalog below spawns items.
            if (mode == Mode.Choose) RebuildChoose(plugin);
            else if (mode == Mode.Shared) RebuildShared(plugin);
            else if (mode == Mode.Settings) RebuildSettings();
            else if (mode == Mode.Queue) RebuildQueue(plugin);
            else RebuildVault(plugin);
        }

        /// <summary>
        /// Fills cells with one cell per client vault entry; the info line is replaced entirely by
        /// clientStatus when that is set.
        /// </summary>
        private void RebuildVault(ItemVaultPlugin plugin)
        {
            int total = 0;
            // Sum of all stack counts; entries of 3 and 5 give a total of 8.
            foreach (VaultEntry entry in plugin.clientEntries) total += entry.count;
            title.text = mode == Mode.Admin ? "Админ-режим" : "Хранилище предметов";
            // The player position is only shown when more than one player is present; pending give
            // and drop counts only when above zero.
            string players = plugin.clientPlayerCount > 1
                ? "Вы игрок " + plugin.clientPlayerNumber + " из " + plugin.clientPlayerCount + "   ·   "
                : "";
            info.text = string.IsNullOrEmpty(plugin.clientStatus)
                ? players + "Всего: " + total
                  + (plugin.clientPendingGive > 0 ? "   ·   Выдаётся: " + plugin.clientPendingGive : "")
                  + (plugin.clientPendingDrop > 0 ? "   ·   Выбрасывается: " + plugin.clientPendingDrop : "")
                  + "   ·   ЛКМ — " + ClickModeVerb() + ", ПКМ — в общий   ·   " + AmountHint
                : plugin.clientStatus;

            foreach (VaultEntry entry in plugin.clientEntries)
            {
                // The handler is chosen by the click mode at rebuild time; each lambda captures
                // this iteration's entry.
                UnityAction onClick;
                if (clickMode == ClickMode.Drop)
                    onClick = () => plugin.SendAction(VaultActionMessage.Drop, entry.id, PickupIndex.none, ItemVaultPlugin.ClickAmount());
                else if (clickMode == ClickMode.Delete)
                    onClick = () => plugin.SendAction(VaultActionMessage.Delete, entry.id, PickupIndex.none, ItemVaultPlugin.ClickAmount());
                else if (entry.IsChoice)
                    onClick = () => { choosingId = entry.id; SetMode(Mode.Choose); };
                else
                    onClick = () => plugin.SendAction(VaultActionMessage.Take, entry.id, PickupIndex.none, ItemVaultPlugin.ClickAmount());
                // Right click always sends ToShared with the click amount, whatever the left-click
                // mode.
                AddCell(cells, entry.pickup, entry.count, entry.IsChoice, onClick, null,
                    () => plugin.SendAction(VaultActionMessage.ToShared, entry.id, PickupIndex.none, ItemVaultPlugin.ClickAmount()));
            }
        }

        private string ClickModeVerb()
        {
            switch (clickMode)
            {
                case ClickMode.Drop: return "выбросить на землю";
                case ClickMode.Delete: return "УДАЛИТЬ";
                default: return "взять";
            }
        }

        /// <summary>
        /// Lists the shared entries; a left click sends FromShared for that entry's id, and these
        /// cells have no right-click action.
        /// </summary>
        private void RebuildShared(ItemVaultPlugin plugin)
        {
            int total = 0;
            foreach (VaultEntry entry in plugin.clientShared) total += entry.count;
            title.text = "Общий инвентарь";
            info.text = string.IsNullOrEmpty(plugin.clientStatus)
                ? "Всего: " + total + "   ·   Нажмите, чтобы забрать себе   ·   " + AmountHint
                : plugin.clientStatus;
            foreach (VaultEntry entry in plugin.clientShared)
                AddCell(cells, entry.pickup, entry.count, entry.IsChoice,
                    () => plugin.SendAction(VaultActionMessage.FromShared, entry.id, PickupIndex.none, ItemVaultPlugin.ClickAmount()));
        }

        /// <summary>
        /// Settings rows go straight into grid, whose vertical layout gives each button a
        /// full-width row; each click flips or cycles a config value and redraws so the label shows
        /// the new value.
        /// </summary>
        private void RebuildSettings()
        {
            title.text = "Настройки ItemVault";
            // NetworkServer.active is true on the host, which is when these settings apply
            // directly.
            info.text = NetworkServer.active
                ? "Вы хост: сбор, раздача и админ-режим работают по вашим настройкам."
                : "В онлайне сбор и админ-режим работают по настройкам хоста.";

            AddToggle("Автосбор предметов", ItemVaultPlugin.Enabled);
            AddToggle("Собирать активные предметы", ItemVaultPlugin.CollectEquipment);
            AddToggle("Собирать лунные предметы", ItemVaultPlugin.CollectLunar);
            AddToggle("Собирать предметы Пустоты", ItemVaultPlugin.CollectVoid);
            AddToggle("Артефакт Команды: класть выбор в хранилище", ItemVaultPlugin.CollectCommand);

            // Each click advances to the next value in the list, wrapping at the end.
            AddCycle("Предметов за порцию сбора", ItemVaultPlugin.CollectPerTick, new[] { 1, 2, 3, 5, 10, 20, 50 });
            AddCycle("Пауза между порциями (с)", ItemVaultPlugin.CollectInterval, new[] { 0.1f, 0.25f, 0.5f, 1f, 2f });
            AddCycle("Выдача игроку: предметов за порцию", ItemVaultPlugin.GivePerTick, new[] { 1, 2, 3, 5, 10, 20, 50, 100 });
            AddCycle("Выдача игроку: пауза между порциями (с)", ItemVaultPlugin.GiveInterval, new[] { 0.1f, 0.25f, 0.5f, 1f, 2f });

            bool admin = ItemVaultPlugin.Instance.AdminActive;
            AddSettingButton("Админ-режим (спавн предметов):  " + (admin ? "ВКЛ" : "ВЫКЛ"), OnAdminClicked);
            // Informational only: the button opens a dialog and changes nothing.
            AddSettingButton("Блок перехода на следующую локацию:  " + (admin ? "ВКЛ (пока включён админ-режим)" : "ВЫКЛ"),
                () => ShowDialog("Блок перехода",
                    "Блок перехода включается вместе с админ-режимом и выключается только вместе с ним — в конце забега.",
                    "Понятно", null, null));
        }

        /// <summary>
        /// Has three outcomes: a notice when not the server, a notice when AdminMode is already on,
        /// otherwise a confirmation whose yes enables admin mode.
        /// </summary>
        private void OnAdminClicked()
        {
            if (!NetworkServer.active)
            {
                ShowDialog("Вы не хост", "Вы не хост и не можете включить админ-режим. Включить его может только хост игры.",
                    "Понятно", null, null);
                return;
            }
            if (ItemVaultPlugin.AdminMode.Value)
            {
                ShowDialog("Админ-режим уже включён", "Выключить админ-режим нельзя до конца забега. Он выключится сам, когда забег закончится.",
                    "Понятно", null, null);
                return;
            }
            ShowDialog("Включить админ-режим?",
                "Что будет:\n"
                + "• Появится кнопка «Админ» — спавн любых предметов. Ей смогут пользоваться все игроки.\n"
                + "• Телепорт перестанет переносить на следующую локацию — забег останется на этой карте.\n"
                + "• Все игроки увидят в чате, что админ-режим включён.\n"
                + "• Выключить его нельзя до конца забега. Он выключится сам, когда забег закончится.\n\n"
                + "Режим нужен для тестов мода, а не для обычной игры.",
                "Да, включить", () => { ItemVaultPlugin.Instance.EnableAdminMode(); builtVersion = -1; }, "Нет");
        }

        /// <summary>Own confirmation dialog.
        /// <paramref name="noLabel"/> null — only a "yes" button (informational dialogs).</summary>
        private void ShowDialog(string header, string body, string yesLabel, UnityAction onYes, string noLabel)
        {
            GameObject overlay = new GameObject("ItemVaultDialog", typeof(RectTransform));
            RectTransform o = (RectTransform)overlay.transform;
            o.SetParent(transform, false);
            Stretch(o, Vector2.zero, Vector2.one);
            overlay.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.75f);

            RectTransform box = NewRect("Box", o);
            Stretch(box, new Vector2(0.3f, 0.3f), new Vector2(0.7f, 0.7f));
            box.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.13f, 0.16f, 0.98f);
            Outline outline = box.gameObject.AddComponent<Outline>();
            outline.effectColor = new Color(0.9f, 0.4f, 0.35f, 0.8f);
            outline.effectDistance = new Vector2(2f, -2f);

            VerticalLayoutGroup layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(28, 28, 20, 20);
            layout.spacing = 12f;
            layout.childControlWidth = true;
            layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;

            TextMeshProUGUI head = NewText("Header", box, 32f, TextAlignmentOptions.Center);
            head.text = header;
            SetHeight(head.gameObject, 44f);

            TextMeshProUGUI text = NewText("Body", box, 21f, TextAlignmentOptions.TopLeft);
            text.text = body;
            text.color = new Color(0.85f, 0.87f, 0.9f);
            text.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;

            RectTransform row = NewRect("Buttons", box);
            SetHeight(row.gameObject, ButtonHeight);
            HorizontalLayoutGroup hlayout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            hlayout.spacing = 12f;
            hlayout.childControlWidth = true;
            hlayout.childControlHeight = true;
            hlayout.childForceExpandWidth = true;
            hlayout.childForceExpandHeight = true;
            // The overlay is destroyed before onYes runs, so the callback sees the panel without
            // the dialog.
            AddButton(row, yesLabel, () => { Destroy(overlay); if (onYes != null) onYes(); });
            if (noLabel != null) AddButton(row, noLabel, () => Destroy(overlay));
        }

        private void AddSettingButton(string label, UnityAction onClick)
        {
            // Added to grid, so Rebuild removes it with everything else on the next redraw.
            GameObject btn = AddButton(grid, label, onClick);
            foreach (TextMeshProUGUI text in btn.GetComponentsInChildren<TextMeshProUGUI>(true))
                text.alignment = TextAlignmentOptions.Center;
        }

        private void AddToggle(string label, ConfigEntry<bool> entry)
        {
            // The lambda captures the config entry, so the click flips the saved value itself and
            // the rebuild redraws the label.
            AddSettingButton(label + ":  " + (entry.Value ? "ВКЛ" : "ВЫКЛ"), () => { entry.Value = !entry.Value; builtVersion = -1; });
        }

        private void AddCycle(string label, ConfigEntry<int> entry, int[] values)
        {
            AddSettingButton(label + ":  " + entry.Value, () =>
            {
                // IndexOf returns -1 for a value not in the list, and (-1 + 1) % length picks the
                // first value; with the list 1, 2, 3, 5, 10, 20, 50, a stored 5 becomes 10, 50
                // wraps to 1 and 7 becomes 1.
                int index = Array.IndexOf(values, entry.Value);
                entry.Value = values[(index + 1) % values.Length];
                builtVersion = -1;
            });
        }

        private void AddCycle(string label, ConfigEntry<float> entry, float[] values)
        {
            AddSettingButton(label + ":  " + entry.Value, () =>
            {
                // Same cycling for floats; IndexOf compares exactly, so any stored value not in
                // the list restarts at the first entry.
                int index = Array.IndexOf(values, entry.Value);
                entry.Value = values[(index + 1) % values.Length];
                builtVersion = -1;
            });
        }

        /// <summary>
        /// choice is non-null because Rebuild leaves Choose mode when the entry is gone; its
        /// options are drawn with count 0, so no count badge appears.
        /// </summary>
        private void RebuildChoose(ItemVaultPlugin plugin)
        {
            VaultEntry choice = FindClientEntry(choosingId);
            title.text = "Артефакт Команды: выберите предмет (осталось " + choice.count + ")";
            info.text = string.IsNullOrEmpty(plugin.clientStatus)
                ? "Выбранный предмет попадёт в хранилище   ·   " + AmountHint
                : plugin.clientStatus;
            foreach (PickupIndex index in choice.options)
            {
                // Sends Choose with the choice entry's id and the option clicked, so the server
                // knows which pending choice is being resolved.
                AddCell(cells, index, 0, false, () => plugin.SendAction(VaultActionMessage.Choose, choice.id, index, ItemVaultPlugin.ClickAmount()));
            }
        }

        /// <summary>
        /// Draws one section per distinct SlotKey, in the order each key first appears in the
        /// queue, and one cell per slot of that key.
        /// </summary>
        private void RebuildQueue(ItemVaultPlugin plugin)
        {
            bool loop = ItemVaultPlugin.CommandQueueLoop.Value;
            title.text = "Очередь Артефакта Команды";
            info.text = plugin.queue.Count == 0
                ? "Очередь пуста. Добавьте предметы снизу."
                : (loop
                    ? "Цикл: стаки по кругу.   ЛКМ — добавить, ПКМ — убрать.   " + AmountHint
                    : "Стаки выдаются один раз.   ЛКМ — добавить, ПКМ — убрать.   " + AmountHint);

            // One section per pickup, in queue order.
            List<int> keys = new List<int>();
            foreach (QueueSlot slot in plugin.queue)
            {
                int key = ItemVaultPlugin.SlotKey(slot);
                // Skips keys already seen so each section appears once while keeping
                // first-appearance order.
                if (!keys.Contains(key)) keys.Add(key);
            }
            foreach (int key in keys)
            {
                List<int> slots = plugin.SlotsForKey(key);
                int n = slots.Count;
                // The first slot of the group sets the header colour; white is used when no pickup
                // definition is found.
                PickupDef def = PickupCatalog.GetPickupDef(plugin.queue[slots[0]].pickup);
                RectTransform section = AddSection(grid, "Очередь: " + ItemVaultPlugin.SectionName(key), def != null ? def.baseColor : Color.white);
                // The stored position is wrapped into the group's range; position 5 in a group of
                // 3 slots marks the third slot.
                int current = ItemVaultPlugin.GetOrZero(plugin.clientPositions, key) % n;
                for (int i = 0; i < n; i++)
                {
                    int index = slots[i];
                    QueueSlot slot = plugin.queue[index];
                    string corner = (i + 1).ToString();
                    if (loop && i == current)
                        corner = ">" + (i + 1) + "  " + ItemVaultPlugin.GetOrZero(plugin.clientProgress, key) + "/" + slot.count;
                    // Copied into a loop-local so each left-click closure adds this slot's pickup;
                    // index is also loop-local, so right click removes this slot.
                    PickupIndex pickedSlot = slot.pickup;
                    AddCell(section, pickedSlot, slot.count, false,
                        () => plugin.QueueAdd(pickedSlot, ItemVaultPlugin.ClickAmount()),
                        corner,
                        () => plugin.QueueRemove(index, ItemVaultPlugin.ClickAmount()));
                }
            }
        }

        /// <summary>
        /// Adds a bold header line and a grid below it to a vertically stacked list, returning the
        /// grid for the cells.
        /// </summary>
        private RectTransform AddSection(RectTransform list, string header, Color color)
        {
            TextMeshProUGUI label = NewText("Header", list, 22f, TextAlignmentOptions.BottomLeft);
            label.text = header;
            label.color = color;
            label.fontStyle = FontStyles.Bold;
            label.margin = new Vector4(12f, 0f, 0f, 0f);
            SetHeight(label.gameObject, 32f);
            RectTransform sectionGrid = NewRect("Section", list);
            AddGrid(sectionGrid);
            return sectionGrid;
        }

        /// <summary>
        /// A header is started whenever the sort key differs from the previous pickup's, so
        /// grouping follows the order GetCatalog yields; pickups with no definition are skipped.
        /// </summary>
        private void BuildCatalog()
        {
            catalogBuilt = true;
            int currentKey = int.MinValue;
            RectTransform section = null;
            foreach (PickupIndex index in ItemVaultPlugin.GetCatalog())
            {
                PickupDef def = PickupCatalog.GetPickupDef(index);
                if (def == null) continue;
                int key = ItemVaultPlugin.SortKey(def);
                if (section == null || key != currentKey)
                {
                    currentKey = key;
                    section = AddSection(catalogGrid, ItemVaultPlugin.SectionName(key), def.baseColor);
                }
                // The mode is read at click time, so the one catalog spawns items in Admin and
                // adds to the queue in Queue.
                AddCell(section, index, 0, false, () =>
                {
                    if (mode == Mode.Admin)
                        ItemVaultPlugin.Instance.SendAction(VaultActionMessage.Spawn, 0, index, ItemVaultPlugin.ClickAmount());
                    else
                        ItemVaultPlugin.Instance.QueueAdd(index, ItemVaultPlugin.ClickAmount());
                });
            }
        }

        private void AddCell(RectTransform parent, PickupIndex index, int count, bool isChoice, UnityAction onClick)
        {
            AddCell(parent, index, count, isChoice, onClick, null);
        }

        private void AddCell(RectTransform parent, PickupIndex index, int count, bool isChoice, UnityAction onClick, string corner)
        {
            AddCell(parent, index, count, isChoice, onClick, corner, null);
        }

        /// <summary>
        /// Builds one clickable pickup cell; when the pickup has no definition nothing is added and
        /// the callbacks are dropped.
        /// </summary>
        private void AddCell(RectTransform parent, PickupIndex index, int count, bool isChoice, UnityAction onClick,
            string corner, UnityAction onRightClick)
        {
            PickupDef def = PickupCatalog.GetPickupDef(index);
            if (def == null) return;

            RectTransform cell = NewRect("Cell", parent);
            Image bg = cell.gameObject.AddComponent<Image>();
            Color tier = def.baseColor;
            // The background is the tier colour at 35% brightness; a tier colour of (1, 0.5, 0)
            // gives (0.35, 0.175, 0).
            bg.color = new Color(tier.r * 0.35f, tier.g * 0.35f, tier.b * 0.35f, 0.95f);
            Outline outline = cell.gameObject.AddComponent<Outline>();
            outline.effectColor = tier; // colors come from the item's tier, like in-game
            outline.effectDistance = new Vector2(2f, -2f);

            Button button = cell.gameObject.AddComponent<Button>();
            button.targetGraphic = bg;
            button.navigation = new Navigation { mode = Navigation.Mode.None }; // no keyboard/gamepad highlight
            ColorBlock colors = button.colors;
            // The tint multiplies the graphic's colour, so values above 1 brighten the dark
            // background on hover; (0.35, 0.175, 0) becomes (0.56, 0.28, 0).
            colors.highlightedColor = new Color(1.6f, 1.6f, 1.6f, 1f);
            colors.pressedColor = new Color(0.7f, 0.7f, 0.7f, 1f);
            button.colors = colors;
            button.onClick.AddListener(onClick);
            if (onRightClick != null)
                cell.gameObject.AddComponent<RightClickHandler>().onRightClick = onRightClick;

            // Mouse-over with a real description.
            TooltipProvider tooltip = cell.gameObject.AddComponent<TooltipProvider>();
            tooltip.titleColor = def.darkColor;
            tooltip.bodyColor = new Color(0.6f, 0.6f, 0.6f);
            // Choice cells get fixed tooltip text; other cells use the pickup's name and
            // description tokens.
            if (isChoice)
            {
                tooltip.overrideTitleText = "Артефакт Команды";
                tooltip.overrideBodyText = "Нажмите, чтобы выбрать предмет этого уровня.";
            }
            else
            {
                tooltip.titleToken = def.nameToken;
                tooltip.bodyToken = ItemVaultPlugin.DescriptionToken(def);
            }

            Sprite sprite = ItemVaultPlugin.GetIcon(index);
            if (sprite != null && !isChoice)
            {
                RectTransform iconRt = NewRect("Icon", cell);
                Stretch(iconRt, Vector2.zero, Vector2.one);
                iconRt.offsetMin = new Vector2(6f, 6f);
                iconRt.offsetMax = new Vector2(-6f, -6f);
                Image icon = iconRt.gameObject.AddComponent<Image>();
                icon.sprite = sprite;
                icon.preserveAspect = true;
                // Turning off raycasts on the icon lets clicks reach the cell's background Image,
                // which is the button's target.
                icon.raycastTarget = false;
            }
            else if (!isChoice)
            {
                TextMeshProUGUI fallback = NewText("Name", cell, 14f, TextAlignmentOptions.Center);
                Stretch(fallback.rectTransform, Vector2.zero, Vector2.one);
                fallback.text = ItemVaultPlugin.DisplayName(def);
            }

            if (isChoice)
            {
                TextMeshProUGUI mark = NewText("Choice", cell, 52f, TextAlignmentOptions.Center);
                Stretch(mark.rectTransform, Vector2.zero, Vector2.one);
                mark.text = "?";
                mark.color = tier; // tier-colored
            }

            // Counts above 1 always get a badge, a count of 1 only for non-choice cells, and 0
            // never; a choice entry with count 3 shows "x3", with count 1 only the question mark.
            if (count > 1 || (count == 1 && !isChoice))
            {
                TextMeshProUGUI countLabel = NewText("Count", cell, 20f, TextAlignmentOptions.BottomRight);
                Stretch(countLabel.rectTransform, Vector2.zero, Vector2.one);
                countLabel.rectTransform.offsetMax = new Vector2(-6f, -2f);
                countLabel.text = "x" + count;
                countLabel.fontStyle = FontStyles.Bold;
                countLabel.outlineWidth = 0.25f;
            }

            // Queue cells use this top-left label for the slot number and loop progress.
            if (!string.IsNullOrEmpty(corner))
            {
                TextMeshProUGUI queueCount = NewText("Corner", cell, 18f, TextAlignmentOptions.TopLeft);
                Stretch(queueCount.rectTransform, Vector2.zero, Vector2.one);
                queueCount.rectTransform.offsetMin = new Vector2(5f, 0f);
                queueCount.rectTransform.offsetMax = new Vector2(0f, -3f);
                queueCount.text = corner;
                queueCount.fontStyle = FontStyles.Bold;
                queueCount.outlineWidth = 0.25f;
            }
        }

        // ------------------------------------------------------------------ UI helpers

        private RectTransform NewScrollGrid(string name, Transform parent, float flexible, bool sections)
        {
            // The scroll view's own rect is the viewport; RectMask2D clips cells scrolled outside
            // it, and minHeight 100 keeps it from collapsing.
            RectTransform sr = NewRect(name, parent);
            LayoutElement le = sr.gameObject.AddComponent<LayoutElement>();
            le.flexibleHeight = flexible;
            le.minHeight = 100f;
            Image bg = sr.gameObject.AddComponent<Image>();
            bg.color = new Color(0f, 0f, 0f, 0.35f);
            sr.gameObject.AddComponent<RectMask2D>();
            ScrollRect scrollRect = sr.gameObject.AddComponent<ScrollRect>();
            scrollRect.horizontal = false;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 40f;

            RectTransform content = NewRect("Grid", sr);
            // Anchored across the top with a top pivot, so the content grows downward as cells are
            // added.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.offsetMin = Vector2.zero;
            content.offsetMax = Vector2.zero;
            if (sections)
            {
                // Auto-sized layout: headers and their grids stacked vertically.
                VerticalLayoutGroup v = content.gameObject.AddComponent<VerticalLayoutGroup>();
                v.childControlWidth = true;
                v.childControlHeight = true;
                v.childForceExpandWidth = true;
                v.childForceExpandHeight = false;
                v.padding = new RectOffset(0, 0, 4, 12);
            }
            else
            {
                AddGrid(content);
            }
            // Sizing content to its preferred height is what gives the ScrollRect something taller
            // than the viewport to scroll.
            ContentSizeFitter fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.content = content;
            scrollRect.viewport = sr;
            return content;
        }

        private static void AddGrid(RectTransform rt)
        {
            // Fixed 80-pixel cells wrap into as many columns as fit; a content width of 800 fits
            // 8, since 12 + 8 × 80 + 7 × 8 + 12 is 720 and a ninth would need 808.
            GridLayoutGroup g = rt.gameObject.AddComponent<GridLayoutGroup>();
            g.cellSize = new Vector2(80f, 80f);
            g.spacing = new Vector2(8f, 8f);
            g.padding = new RectOffset(12, 12, 8, 8);
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            RectTransform rt = (RectTransform)go.transform;
            // Passing false keeps the local position, rotation and scale, which suits rects placed
            // by layouts and anchors.
            rt.SetParent(parent, false);
            return rt;
        }

        private static void Stretch(RectTransform rt, Vector2 min, Vector2 max)
        {
            rt.anchorMin = min;
            rt.anchorMax = max;
            // Zero offsets make the rect cover exactly its anchor region; the scale is reset too.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
        }

        private static void SetHeight(GameObject go, float height)
        {
            // Equal min and preferred height with no flexible height keep the element at exactly
            // this height inside a layout group.
            LayoutElement le = go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
        }

        private TextMeshProUGUI NewText(string name, Transform parent, float size, TextAlignmentOptions align)
        {
            RectTransform rt = NewRect(name, parent);
            TextMeshProUGUI t = rt.gameObject.AddComponent<TextMeshProUGUI>();
            if (font != null) t.font = font;
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            // Labels ignore raycasts so they never block clicks on the cell or button under them.
            t.raycastTarget = false;
            t.enableWordWrapping = true;
            return t;
        }
    }
}

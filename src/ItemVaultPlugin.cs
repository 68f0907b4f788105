/*
 * Collects dropped items on the host into one vault per player, syncs the vaults to clients over
 * custom network messages, and lets players move, drop, share or spend the stored items. Harmony
 * patches on pickup start and Command cube creation feed objects into a pending list. Update
 * drains that list in timed batches, giving each item to players in turn per tier, then runs give
 * and drop batches and sends a sync to every vault marked dirty. Clients send actions and their
 * Command queue back, and OnServerAction applies them. Command queues live in per-survivor
 * profiles in a text file, and vault contents are saved and restored through ProperSave when that
 * library is present.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using RoR2.UI;
using UnityEngine.Networking;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.AddressableAssets;
using TMPro;

namespace ItemVault
{
    /// <summary>
    /// Runs as a single plugin component. The static patch methods and GiveToVault reach its state
    /// through Instance, while instance fields hold both the host-side vaults and the client-side
    /// copy shown to the local player.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ItemVaultPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.itemvault";
        public const string PluginName = "ItemVault";
        public const string PluginVersion = "1.5.0";

        /// <summary>
        /// Custom message ids. Action and queue messages go from a client to the host, and vault
        /// sync messages go from the host to a client. RegisterHandlers binds them to
        /// OnServerAction, OnServerQueueSync and OnClientSync.
        /// </summary>
        private const short MsgVaultSync = 18774;
        private const short MsgVaultAction = 18775;
        private const short MsgQueueSync = 18776;
        /// <summary>
        /// Key under which the serialized vault text is stored in ProperSave's modded data and read
        /// back from it after loading.
        /// </summary>
        private const string SaveKey = "gameimprovement.ItemVault";

        /// <summary>
        /// Set in Awake. Every static entry point returns early or declines while it is still null.
        /// </summary>
        internal static ItemVaultPlugin Instance;
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> CollectEquipment;
        internal static ConfigEntry<bool> CollectLunar;
        internal static ConfigEntry<bool> CollectVoid;
        internal static ConfigEntry<bool> CollectCommand;
        internal static ConfigEntry<float> CollectInterval;
        internal static ConfigEntry<int> CollectPerTick;
        internal static ConfigEntry<float> GiveInterval;
        internal static ConfigEntry<int> GivePerTick;
        internal static ConfigEntry<string> CommandQueueConfig;
        internal static ConfigEntry<bool> CommandQueueLoop;
        internal static ConfigEntry<bool> AdminMode;
        internal static ConfigEntry<bool> ProfilesEnabled;
        internal static ConfigEntry<QueueReset> ResetAfterRun;

        /// <summary>
        /// Host-side vaults keyed by user. Once a user object is destroyed its key compares equal
        /// to null in Unity, and GetVault hands that orphaned vault back to a returning player with
        /// the same UserKey.
        /// </summary>
        private readonly Dictionary<NetworkUser, PlayerVault> vaults = new Dictionary<NetworkUser, PlayerVault>();
        /// <summary>
        /// Vault seen by all players. When its dirty flag is set, Update sends a sync to every
        /// player and then clears the flag.
        /// </summary>
        private PlayerVault shared = new PlayerVault();
        /// <summary>
        /// Starts at -100 so the first blocked exit always shows its chat line, because now -
        /// (-100) is greater than 3 from the first second.
        /// </summary>
        private float lastExitBlockedMessage = -100f;
        /// <summary>
        /// Next player index per sort key, so each tier rotates on its own. With two players,
        /// common items go A, B, A, and a legendary arriving in between still starts at A.
        /// </summary>
        private readonly Dictionary<int, int> nextRecipient = new Dictionary<int, int>();

        // Состояние для клиента (хоста в одиночной игре)
        internal readonly List<VaultEntry> clientEntries = new List<VaultEntry>();
        /// <summary>
        /// Client-side copies from the last VaultSyncMessage. They are replaced wholesale on each
        /// sync and cleared by ResetState.
        /// </summary>
        internal readonly List<VaultEntry> clientShared = new List<VaultEntry>();
        internal readonly Dictionary<int, int> clientPositions = new Dictionary<int, int>();
        internal readonly Dictionary<int, int> clientProgress = new Dictionary<int, int>();
        /// <summary>
        /// Only replaced when a sync carries non-empty status text, so the last message stays until
        /// a newer one arrives or the run resets.
        /// </summary>
        internal string clientStatus = "";
        /// <summary>
        /// Local working Command queue. It is filled from the active build or the config string,
        /// edited by the Queue methods, and sent to the host by SendQueue.
        /// </summary>
        internal readonly List<QueueSlot> queue = new List<QueueSlot>();
        internal int clientPlayerNumber;
        internal int clientPlayerCount;
        internal bool clientAdminMode;
        /// <summary>
        /// The host reads its own config entry, while a client trusts the flag from the most recent
        /// sync.
        /// </summary>
        internal bool AdminActive
        {
            get
            {
                return NetworkServer.active ? AdminMode.Value : clientAdminMode;
            }
        }
        internal int clientPendingGive;
        internal int clientPendingDrop;
        /// <summary>
        /// Change counter bumped whenever client-side vault, queue, profile or status data changes.
        /// </summary>
        internal int version;

        /// <summary>
        /// FIFO of pickup objects waiting for collection. It is paired with pendingSet, which
        /// rejects duplicates, and both are always added to and removed from together.
        /// </summary>
        private readonly List<GameObject> pending = new List<GameObject>();
        private readonly HashSet<GameObject> pendingSet = new HashSet<GameObject>();
        /// <summary>
        /// Count per pickup index of droplets this plugin created itself, from vault drops and
        /// single admin spawns. The next pickup of that index to start consumes one count instead
        /// of being collected back. The counts are cleared each stage.
        /// </summary>
        private readonly Dictionary<PickupIndex, int> ignoreDrops = new Dictionary<PickupIndex, int>();
        /// <summary>
        /// Next times when collection and giving may run. They are compared against
        /// Time.unscaledTime, so the pace does not follow the game's time scale.
        /// </summary>
        private float nextCollectTime;
        private float nextGiveTime;

        /// <summary>
        /// Icon lookups shared across runs. A cached null is not trusted and triggers a new lookup.
        /// </summary>
        private static readonly Dictionary<PickupIndex, Sprite> iconCache = new Dictionary<PickupIndex, Sprite>();
        /// <summary>
        /// Reflection handles to private game members, resolved once. GetOptionsFromPickupState is
        /// invoked with a null target, so it is static. The options and source fields let
        /// TryCollect read an existing command cube's choices.
        /// </summary>
        private static readonly System.Reflection.MethodInfo getOptionsFromPickupState =
            AccessTools.Method(typeof(PickupPickerController), "GetOptionsFromPickupState", new[] { typeof(UniquePickup) });
        internal static readonly System.Reflection.FieldInfo submenuObjectField = AccessTools.Field(typeof(PauseScreenController), "submenuObject");
        private static readonly System.Reflection.FieldInfo pickerOptionsField = AccessTools.Field(typeof(PickupPickerController), "options");
        private static readonly System.Reflection.FieldInfo pickerSourceField = AccessTools.Field(typeof(PickupPickerController), "pickupThatGeneratedOptions");
        /// <summary>
        /// Saved vault lines per UserKey, waiting for that player's vault to be created.
        /// RestoreInto removes a block once applied, and SerializeVaults writes any unclaimed
        /// blocks back out.
        /// </summary>
        private readonly Dictionary<string, List<string>> restoredVaults = new Dictionary<string, List<string>>();
        /// <summary>
        /// Pickable pickup list built on the first GetCatalog call and kept for the rest of the
        /// process.
        /// </summary>
        private static List<PickupIndex> catalog;

        // Профили очереди: по профилю на каждого выжившего, внутри — сборки.
        private readonly Dictionary<string, SurvivorProfile> profiles = new Dictionary<string, SurvivorProfile>();
        /// <summary>
        /// Queue text per SourceKey as it stood the first time that source was loaded in the
        /// current run. ResetQueuesAfterRun uses it to restore or clear. An empty key stands for
        /// the shared config queue.
        /// </summary>
        private readonly Dictionary<string, string> runSnapshots = new Dictionary<string, string>();
        /// <summary>
        /// Body name of the first local player's survivor. It is set in OnBodyStartProfiles and is
        /// not cleared between runs.
        /// </summary>
        internal string currentSurvivor;
        private bool survivorPickedThisRun;

        internal bool ProfileActive { get { return ProfilesEnabled.Value && currentSurvivor != null; } }
        /// <summary>
        /// Null when profiles are off, no survivor has been picked, or the picked survivor has no
        /// stored profile.
        /// </summary>
        internal SurvivorProfile CurrentProfile
        {
            get
            {
                SurvivorProfile profile;
                return ProfileActive && profiles.TryGetValue(currentSurvivor, out profile) ? profile : null;
            }
        }
        /// <summary>
        /// Identifies where the working queue came from: "&lt;bodyName&gt;|&lt;build index&gt;" for
        /// a profile build, for example "&lt;bodyName&gt;|2" for the third build, or an empty
        /// string for the shared config queue. ResetQueuesAfterRun splits it at the last '|'.
        /// </summary>
        private string SourceKey
        {
            get { return ProfileActive ? currentSurvivor + "|" + CurrentProfile.active : ""; }
        }

        /// <summary>
        /// Binds every setting, subscribes to run, stage and load events, installs four Harmony
        /// patches and hooks ProperSave. Parsing the queue resolves names through PickupCatalog, so
        /// LoadQueue waits for the game's load event instead of running here.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Enabled = Config.Bind("General", "Enabled", true, "Автоматически собирать выпавшие предметы в хранилище (действует настройка хоста).");
            CollectEquipment = Config.Bind("General", "CollectEquipment", true, "Собирать снаряжение (оранжевые предметы).");
            CollectLunar = Config.Bind("General", "CollectLunar", true, "Собирать лунные предметы.");
            CollectVoid = Config.Bind("General", "CollectVoid", true, "Собирать предметы Пустоты.");
            CollectCommand = Config.Bind("General", "CollectCommand", true, "С Артефактом Команды класть выбор предмета в хранилище вместо куба.");
            CollectInterval = Config.Bind("Performance", "CollectInterval", 0.5f, "Пауза между порциями сбора (секунды).");
            CollectPerTick = Config.Bind("Performance", "CollectPerTick", 5, "Сколько предметов собирать за одну порцию.");
            GiveInterval = Config.Bind("Performance", "GiveInterval", 0.5f, "Пауза между порциями выдачи взятых предметов игроку (секунды).");
            GivePerTick = Config.Bind("Performance", "GivePerTick", 5, "Сколько взятых предметов выдавать игроку за одну порцию.");
            CommandQueueConfig = Config.Bind("CommandQueue", "Queue", "", "Очередь предметов для Артефакта Команды (внутренние имена через запятую, Имя*N — стак).");
            CommandQueueLoop = Config.Bind("CommandQueue", "Loop", false, "Зациклить очередь: после последнего стака начинать сначала.");
            BindProfileConfig();
            AdminMode = Config.Bind("Admin", "AdminMode", false, "Админ-режим для тестов (только хост): спавн любых предметов, телепорт заблокирован. Сам выключается в конце забега.");
            // Run start and end reset all per-run state. Stage start re-registers message handlers
            // and resends the queue.
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onStageStartGlobal += OnStageStart;

            RoR2Application.onLoad += LoadQueue;

            // Patches: a postfix on pickup Start queues every spawned pickup, and a prefix on
            // CreateCommandCube can replace the cube with a vault entry. The pause screen gets an
            // extra button, and a prefix on scene exit blocks leaving while admin mode is on.
            var harmony = new Harmony(PluginGuid);
            harmony.Patch(
                AccessTools.Method(typeof(GenericPickupController), "Start"),
                postfix: new HarmonyMethod(typeof(ItemVaultPlugin), "PickupStartPostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(PickupDropletController), "CreateCommandCube"),
                prefix: new HarmonyMethod(typeof(ItemVaultPlugin), "CommandCubePrefix"));
            harmony.Patch(
                AccessTools.Method(typeof(PauseScreenController), "Awake"),
                postfix: new HarmonyMethod(typeof(ItemVaultPlugin), "PauseAwakePostfix"));
            harmony.Patch(
                AccessTools.Method(typeof(SceneExitController), "Begin"),
                prefix: new HarmonyMethod(typeof(ItemVaultPlugin), "SceneExitBeginPrefix"));

            HookProperSave();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");
        }

        /// <summary>
        /// Clears vaults and client copies, registers handlers, forgets last run's snapshots and
        /// the survivor pick, then loads the working queue. That load also records the first
        /// snapshot for this run.
        /// </summary>
        private void OnRunStart(Run run)
        {
            ResetState();
            RegisterHandlers();
            runSnapshots.Clear();
            survivorPickedThisRun = false;
            LoadActiveQueue();
        }

        /// <summary>
        /// Queues are reset first, while runSnapshots and profiles still describe the finished run.
        /// Saved vault blocks are then dropped, and admin mode is switched off so it never carries
        /// into the next run.
        /// </summary>
        private void OnRunDestroy(Run run)
        {
            ResetQueuesAfterRun();
            ResetState();
            restoredVaults.Clear();
            if (AdminMode.Value)
            {
                AdminMode.Value = false;
            }
        }

        /// <summary>
        /// Host only and takes effect once. Marking the shared vault dirty makes Update sync every
        /// player, so each client receives adminMode set to true.
        /// </summary>
        internal void EnableAdminMode()
        {
            if (!NetworkServer.active || AdminMode.Value)
            {
                return;
            }
            AdminMode.Value = true;
            shared.dirty = true;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage
            {
                baseToken = "<color=#ff6060>ItemVault: хост включил админ-режим. Переход на следующую локацию заблокирован до конца забега.</color>"
            });
        }

        /// <summary>
        /// Clears vaults, pickup queues, ignore counts, rotation indices and client copies. The
        /// Command queue, profiles and restoredVaults are left alone; restoredVaults is cleared
        /// only in OnRunDestroy.
        /// </summary>
        private void ResetState()
        {
            vaults.Clear();
            shared = new PlayerVault();
            clientShared.Clear();
            nextRecipient.Clear();
            ignoreDrops.Clear();
            pending.Clear();
            pendingSet.Clear();
            clientEntries.Clear();
            clientPositions.Clear();
            clientProgress.Clear();
            clientStatus = "";
            version++;
        }

        /// <summary>
        /// Ignore counts from the previous stage can no longer match any droplet, so they are
        /// dropped. Handlers are registered again and the queue is resent, so the host has this
        /// client's queue on the new stage.
        /// </summary>
        private void OnStageStart(Stage stage)
        {
            ignoreDrops.Clear();
            RegisterHandlers();
            SendQueue();
        }

        /// <summary>
        /// Server handlers are registered only while a server is active. The sync handler goes on
        /// whichever client NetworkManager holds, which includes the host's own client.
        /// </summary>
        private void RegisterHandlers()
        {
            if (NetworkServer.active)
            {
                NetworkServer.RegisterHandler(MsgVaultAction, OnServerAction);
                NetworkServer.RegisterHandler(MsgQueueSync, OnServerQueueSync);
            }
            NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
            if (client != null)
            {
                client.RegisterHandler(MsgVaultSync, OnClientSync);
            }
        }

        /// <summary>
        /// Null unless a client exists and is connected. Senders use this to decide whether a
        /// message can go out.
        /// </summary>
        private static NetworkClient Client
        {
            get
            {
                NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
                return client != null && client.isConnected ? client : null;
            }
        }

        internal void SendAction(byte action, int entryId, PickupIndex pickup)
        {
            SendAction(action, entryId, pickup, 1);
        }

        /// <summary>
        /// Modifier keys choose the batch size: Shift gives 10, Ctrl gives 100, and both give 1000,
        /// which is also the upper bound the host clamps to.
        /// </summary>
        internal static int ClickAmount()
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            if (shift && ctrl)
            {
                return 1000;
            }
            if (ctrl)
            {
                return 100;
            }
            return shift ? 10 : 1;
        }

        /// <summary>
        /// Without a connection the action is not sent. A status line is set locally and version is
        /// bumped so the message can be shown. On the host, amount is clamped to 1..1000 before
        /// use.
        /// </summary>
        internal void SendAction(byte action, int entryId, PickupIndex pickup, int amount)
        {
            NetworkClient client = Client;
            if (client == null)
            {
                clientStatus = "Нет соединения с хостом.";
                version++;
                return;
            }
            VaultActionMessage message = new VaultActionMessage();
            message.action = action;
            message.entryId = entryId;
            message.pickup = pickup.value;
            message.amount = amount;
            client.Send(MsgVaultAction, message);
        }

        /// <summary>
        /// Sends the local queue and the Loop setting to the host, copying each slot into a new
        /// QueueSlot. It does nothing outside a run or when not connected.
        /// </summary>
        internal void SendQueue()
        {
            NetworkClient client = Client;
            if (client == null || Run.instance == null)
            {
                return;
            }
            QueueSyncMessage message = new QueueSyncMessage();
            message.loop = CommandQueueLoop.Value;
            foreach (QueueSlot slot in queue)
            {
                QueueSlot queueSlot = new QueueSlot();
                queueSlot.pickup = slot.pickup;
                queueSlot.count = slot.count;
                message.queue.Add(queueSlot);
            }
            client.Send(MsgQueueSync, message);
        }

        /// <summary>
        /// Replaces every client-side copy with the host's data. The queue is adopted only when the
        /// host has received one and it differs from the local queue; it is then saved into the
        /// active build or config, so an unchanged queue does not rewrite storage on every sync.
        /// </summary>
        private void OnClientSync(NetworkMessage netMsg)
        {
            VaultSyncMessage sync = netMsg.ReadMessage<VaultSyncMessage>();
            clientEntries.Clear();
            clientEntries.AddRange(sync.entries);
            clientShared.Clear();
            clientShared.AddRange(sync.shared);
            clientPositions.Clear();
            clientProgress.Clear();
            foreach (KeyValuePair<int, int> position in sync.positions)
            {
                clientPositions[position.Key] = position.Value;
            }
            foreach (KeyValuePair<int, int> progress in sync.progress)
            {
                clientProgress[progress.Key] = progress.Value;
            }
            if (!string.IsNullOrEmpty(sync.status))
            {
                clientStatus = sync.status;
            }
            clientPlayerNumber = sync.playerNumber;
            clientPlayerCount = sync.playerCount;
            clientAdminMode = sync.adminMode;
            clientPendingGive = sync.pendingGive;
            clientPendingDrop = sync.pendingDrop;
            if (sync.queueKnown && !SameQueue(sync.queue))
            {
                queue.Clear();
                queue.AddRange(sync.queue);
                SaveQueue();
            }
            version++;
        }

        /// <summary>
        /// Order matters: the same slots in another order count as a different queue.
        /// </summary>
        private bool SameQueue(List<QueueSlot> other)
        {
            if (other.Count != queue.Count)
            {
                return false;
            }
            for (int i = 0; i < other.Count; i++)
            {
                if (other[i].pickup != queue[i].pickup || other[i].count != queue[i].count)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Linear search over users for the one whose connection sent the message. A connection
        /// that matches no user yields null, and the message is ignored.
        /// </summary>
        private PlayerVault VaultFromConnection(NetworkConnection conn)
        {
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user != null && user.connectionToClient == conn)
                {
                    return GetVault(user);
                }
            }
            return null;
        }

        /// <summary>
        /// Creates vaults lazily. A new vault first looks for an orphaned vault under the same
        /// UserKey and reclaims it. RestoreInto then applies any saved block for this player, which
        /// happens only once per key.
        /// </summary>
        private PlayerVault GetVault(NetworkUser user)
        {
            PlayerVault vault;
            if (!vaults.TryGetValue(user, out vault))
            {
                vault = new PlayerVault();
                string key = UserKey(user);
                foreach (KeyValuePair<NetworkUser, PlayerVault> left in vaults)
                {
                    // A player who left and came back takes up the vault left under his key.
                    if (left.Key == null && left.Value.key == key)
                    {
                        vault = left.Value;
                        vault.dirty = true;
                        vaults.Remove(left.Key);
                        break;
                    }
                }
                vault.owner = user;
                vault.key = key;
                vaults[user] = vault;
                RestoreInto(vault);
            }
            return vault;
        }

        /// <summary>
        /// Replaces the sender's queue and loop flag on the host. Setting queueKnown lets
        /// ApplyQueue run and lets the queue be echoed back in syncs.
        /// </summary>
        private void OnServerQueueSync(NetworkMessage netMsg)
        {
            QueueSyncMessage message = netMsg.ReadMessage<QueueSyncMessage>();
            PlayerVault vault = VaultFromConnection(netMsg.conn);
            if (vault == null)
            {
                return;
            }
            vault.queue.Clear();
            vault.queue.AddRange(message.queue);
            vault.loop = message.loop;
            vault.queueKnown = true;
            vault.dirty = true;
        }

        /// <summary>
        /// Applies one client action to the sender's vault. Each case writes a status line, and the
        /// vault is marked dirty at the end, so Update sends the result back on its next pass.
        /// </summary>
        private void OnServerAction(NetworkMessage netMsg)
        {
            VaultActionMessage message = netMsg.ReadMessage<VaultActionMessage>();
            PlayerVault vault = VaultFromConnection(netMsg.conn);
            if (vault == null || Run.instance == null)
            {
                return;
            }
            // For example, a requested amount of 0 becomes 1 and 5000 becomes 1000.
            int amount = Mathf.Clamp(message.amount, 1, 1000);
            switch (message.action)
            {
                case VaultActionMessage.Take:
                {
                    VaultEntry entry = vault.Find(message.entryId);
                    // Choice entries cannot be taken directly; they must be resolved with Choose
                    // first.
                    if (entry != null && !entry.IsChoice)
                    {
                        vault.status = vault.TakeMany(entry, amount);
                    }
                    break;
                }
                case VaultActionMessage.TakeAll:
                {
                    vault.status = vault.TakeAllItems();
                    break;
                }
                case VaultActionMessage.Choose:
                {
                    VaultEntry entry = vault.Find(message.entryId);
                    PickupIndex choice = new PickupIndex(message.pickup);
                    // The picked pickup must be one of the entry's own options. The count is
                    // capped by the entry, so asking for 10 from an entry holding 3 choices
                    // converts 3, each removed as a choice and added as the chosen item.
                    if (entry != null && entry.IsChoice && Array.IndexOf(entry.options, choice) >= 0)
                    {
                        int count = Math.Min(amount, entry.count);
                        for (int i = 0; i < count; i++)
                        {
                            vault.RemoveOne(entry);
                            vault.Add(choice);
                        }
                        PickupDef def = PickupCatalog.GetPickupDef(choice);
                        vault.status = def != null ? "Выбрано: " + DisplayName(def) + " x" + count : "";
                    }
                    break;
                }
                case VaultActionMessage.CollectMap:
                {
                    // Only enqueues what is on the map. The actual collection happens in Update at
                    // CollectPerTick objects per CollectInterval, which is what the status text
                    // reports.
                    int found = CollectAllOnMap();
                    vault.status = "Найдено на карте: " + found + ". Собираю по " + CollectPerTick.Value + " каждые " + CollectInterval.Value + " с.";
                    break;
                }
                case VaultActionMessage.Spawn:
                {
                    vault.status = AdminSpawn(vault, new PickupIndex(message.pickup), amount);
                    break;
                }
                // Moves one unit at a time: the unit is added to the shared vault before it is
                // removed from the player's entry, and this repeats up to the entry's count.
                case VaultActionMessage.ToShared:
                {
                    VaultEntry entry = vault.Find(message.entryId);
                    if (entry != null)
                    {
                        int count = Math.Min(amount, entry.count);
                        for (int i = 0; i < count; i++)
                        {
                            shared.AddUnit(entry);
                            vault.RemoveOne(entry);
                        }
                        vault.status = "Отправлено в общий инвентарь: " + count;
                    }
                    break;
                }
                case VaultActionMessage.FromShared:
                {
                    // The entry id is looked up in the shared vault, not the sender's.
                    VaultEntry entry = shared.Find(message.entryId);
                    if (entry != null)
                    {
                        int count = Math.Min(amount, entry.count);
                        for (int i = 0; i < count; i++)
                        {
                            vault.AddUnit(entry);
                            shared.RemoveOne(entry);
                        }
                        vault.status = "Забрано из общего инвентаря: " + count;
                    }
                    break;
                }
                // Units leave the vault at once but are thrown later. DropTick spawns them in
                // front of the player a batch at a time.
                case VaultActionMessage.Drop:
                {
                    VaultEntry entry = vault.Find(message.entryId);
                    if (entry != null)
                    {
                        int count = Math.Min(amount, entry.count);
                        for (int i = 0; i < count; i++)
                        {
                            vault.EnqueueDrop(entry.pickup);
                            vault.RemoveOne(entry);
                        }
                        vault.status = "Выбрасывается на землю: " + count;
                    }
                    break;
                }
                // Removes units outright with no drop and no effect in the game.
                case VaultActionMessage.Delete:
                {
                    VaultEntry entry = vault.Find(message.entryId);
                    if (entry != null)
                    {
                        int count = Math.Min(amount, entry.count);
                        for (int i = 0; i < count; i++)
                        {
                            vault.RemoveOne(entry);
                        }
                        vault.status = "Удалено: " + count;
                    }
                    break;
                }
                // Refused when the host has no queue for this player or the queue is empty.
                // Otherwise the status reports ApplyQueue's returned text.
                case VaultActionMessage.ApplyQueue:
                {
                    if (!vault.queueKnown || vault.queue.Count == 0)
                    {
                        vault.status = "Очередь Команды пуста.";
                    }
                    else
                    {
                        vault.status = "Выдано по очереди: " + vault.ApplyQueue();
                    }
                    break;
                }
            }
            vault.dirty = true;
        }

        /// <summary>
        /// Skipped when the owner is gone or has no connection, and the vault then stays dirty.
        /// After sending, the status is cleared so each message goes out once, and the dirty flag
        /// is reset.
        /// </summary>
        private void SendSync(PlayerVault vault, int number, int count)
        {
            NetworkUser user = vault.owner;
            if (user == null || user.connectionToClient == null)
            {
                return;
            }
            VaultSyncMessage message = new VaultSyncMessage();
            message.status = vault.status;
            message.playerNumber = number;
            message.playerCount = count;
            message.adminMode = AdminMode.Value;
            message.pendingGive = vault.pendingGive;
            message.pendingDrop = vault.PendingDrop;
            message.entries = vault.entries;
            message.shared = shared.entries;
            message.queueKnown = vault.queueKnown;
            message.queue = vault.queue;
            message.positions = vault.positions;
            message.progress = vault.progress;
            user.connectionToClient.Send(MsgVaultSync, message);
            vault.status = "";
            vault.dirty = false;
        }

        /// <summary>
        /// Users that have a master, in readOnlyInstancesList order. This order gives the rotation
        /// indices and the player number shown to each client (index + 1).
        /// </summary>
        private static List<NetworkUser> PlayerTable()
        {
            List<NetworkUser> users = new List<NetworkUser>();
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user != null && user.master != null)
                {
                    users.Add(user);
                }
            }
            return users;
        }

        /// <summary>
        /// Picks the player at the stored index for this key and advances the index. With 3 players
        /// and a stored index of 4, 4 % 3 = 1 picks the second player and stores 2. The modulo
        /// keeps old indices valid after players leave.
        /// </summary>
        private PlayerVault NextRecipient(int key)
        {
            List<NetworkUser> users = PlayerTable();
            if (users.Count == 0)
            {
                return null;
            }
            int next = GetOrZero(nextRecipient, key) % users.Count;
            NetworkUser user = users[next];
            nextRecipient[key] = (next + 1) % users.Count;
            return GetVault(user);
        }

        /// <summary>
        /// Ignores null objects and ones already pending.
        /// </summary>
        private void Enqueue(GameObject go)
        {
            if (go != null && pendingSet.Add(go))
            {
                pending.Add(go);
            }
        }

        /// <summary>
        /// Runs only on the host during a run; otherwise pending pickups are dropped. Each frame it
        /// may run a collect batch, then a give and drop batch, then sync every dirty vault.
        /// </summary>
        private void Update()
        {
            if (!NetworkServer.active || Run.instance == null)
            {
                pending.Clear();
                pendingSet.Clear();
                return;
            }
            if (pending.Count > 0 && Time.unscaledTime >= nextCollectTime)
            {
                // Intervals are floored at 0.05 s and budgets at 1. With CollectPerTick 5 and
                // CollectInterval 0.5, at most 10 objects are collected per second.
                nextCollectTime = Time.unscaledTime + Mathf.Max(0.05f, CollectInterval.Value);
                int done = 0;
                int budget = Mathf.Max(1, CollectPerTick.Value);
                // Only successful collections count against the budget. Destroyed or refused
                // objects are dequeued for free, so one batch can inspect more objects than the
                // budget.
                while (pending.Count > 0 && done < budget)
                {
                    GameObject go = pending[0];
                    pending.RemoveAt(0);
                    pendingSet.Remove(go);
                    if (go == null)
                    {
                        continue;
                    }
                    // A refused object is not requeued and stays on the ground for a player to
                    // pick up.
                    if (TryCollect(go))
                    {
                        done++;
                    }
                }
            }
            if (Time.unscaledTime >= nextGiveTime)
            {
                nextGiveTime = Time.unscaledTime + Mathf.Max(0.05f, GiveInterval.Value);
                int giveBudget = Mathf.Max(1, GivePerTick.Value);
                // Give and drop share the same per-tick budget and interval, applied separately to
                // each vault.
                foreach (PlayerVault vault in vaults.Values)
                {
                    if (vault.HasPendingGive)
                    {
                        vault.GiveTick(giveBudget);
                    }
                    if (vault.PendingDrop > 0)
                    {
                        DropTick(vault, giveBudget);
                    }
                }
            }
            // GetVault also creates vaults for newly seen players and restores their saved lines.
            // Every player is synced when the shared vault changed, otherwise only those whose own
            // vault is dirty.
            List<NetworkUser> users = PlayerTable();
            for (int i = 0; i < users.Count; i++)
            {
                PlayerVault vault = GetVault(users[i]);
                if (vault.dirty || shared.dirty)
                {
                    SendSync(vault, i + 1, users.Count);
                }
            }
            // Cleared only after the loop, so every player received the shared change.
            shared.dirty = false;
        }

        // Выбрасывает взятые из хранилища предметы в воздух перед игроком.
        private void DropTick(PlayerVault vault, int budget)
        {
            // Without a living body nothing is thrown, and the pending drops wait for a later
            // tick.
            CharacterBody body = vault.owner != null && vault.owner.master != null ? vault.owner.master.GetBody() : null;
            if (body == null)
            {
                return;
            }
            // Aim is flattened to the horizontal plane. When looking almost straight up or down
            // the flattened length falls to 0.1 or less, and world forward is used instead.
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward;
            foreach (PickupIndex index in vault.TakeDrops(budget))
            {
                // The ignore count is raised before the droplet is created, so the pickup it
                // becomes is left on the ground rather than being collected back into a vault.
                ignoreDrops[index] = GetOrZero(ignoreDrops, index) + 1;
                // Each item gets a horizontal speed of 8 along the aim, turned by a random yaw of
                // up to ±35°, plus 15 upward, which fans a batch out in front of the player.
                Vector3 velocity = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * aim * 8f
                    + Vector3.up * 15f;
                PickupDropletController.CreatePickupDroplet(index, body.corePosition + Vector3.up * 1.5f, velocity);
            }
        }

        /// <summary>
        /// Counts are matched by pickup index only, so whichever pickup of that index starts next
        /// uses one up. It returns true when a count was consumed and the caller should skip
        /// collection.
        /// </summary>
        private bool ConsumeIgnoredDrop(PickupIndex index)
        {
            int count = GetOrZero(ignoreDrops, index);
            if (count <= 0)
            {
                return false;
            }
            if (count == 1)
            {
                ignoreDrops.Remove(index);
            }
            else
            {
                ignoreDrops[index] = count - 1;
            }
            return true;
        }

        /// <summary>
        /// Returning false skips the game's scene exit. This happens only on the host with admin
        /// mode on, and the chat notice is limited to one per 3 seconds.
        /// </summary>
        private static bool SceneExitBeginPrefix()
        {
            if (!NetworkServer.active || Instance == null || !AdminMode.Value)
            {
                return true;
            }
            float now = Time.unscaledTime;
            if (now - Instance.lastExitBlockedMessage > 3f)
            {
                Instance.lastExitBlockedMessage = now;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage
                {
                    baseToken = "<color=#ff6060>ItemVault: админ-режим — переход на следующую локацию заблокирован.</color>"
                });
            }
            return false;
        }

        // Возвращает false, если обработать не удалось — тогда подбирает сам игрок.
        private bool TryCollect(GameObject go)
        {
            // Plain pickups: temporary and rental pickups and filtered categories are refused, and
            // the item goes to the next player in this tier's rotation. The object is destroyed
            // over the network only after the item is added.
            GenericPickupController controller = go.GetComponent<GenericPickupController>();
            if (controller != null)
            {
                UniquePickup pickup = controller.pickup;
                if (!pickup.isValid || pickup.isTempItem || pickup.isRental)
                {
                    return false;
                }
                PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                if (def == null || !ShouldCollect(def))
                {
                    return false;
                }
                PlayerVault receiver = NextRecipient(SortKey(def));
                if (receiver == null)
                {
                    return false;
                }
                receiver.Add(pickup.pickupIndex);
                NetworkServer.Destroy(go);
                return true;
            }
            // Existing command cubes: the source pickup and the options are read from private
            // fields, and the cube is destroyed only if HandleCommandChoice took the pickup over.
            PickupPickerController picker = go.GetComponent<PickupPickerController>();
            if (picker != null)
            {
                UniquePickup? source = (UniquePickup?)pickerSourceField.GetValue(picker);
                PickupPickerController.Option[] opts = (PickupPickerController.Option[])pickerOptionsField.GetValue(picker);
                if (!source.HasValue || !HandleCommandChoice(source.Value, opts))
                {
                    return false;
                }
                NetworkServer.Destroy(go);
                return true;
            }
            return false;
        }

        // Все подходящие предметы и кубы на карте идут в очередь «по N штук за интервал».
        internal int CollectAllOnMap()
        {
            // Returns how many objects were newly queued; objects already pending are not counted
            // again.
            int before = pending.Count;
            foreach (GenericPickupController controller in UnityEngine.Object.FindObjectsOfType<GenericPickupController>())
            {
                Enqueue(controller.gameObject);
            }
            foreach (PickupPickerController picker in UnityEngine.Object.FindObjectsOfType<PickupPickerController>())
            {
                // Only pickers with a source pickup are queued, which leaves out pickers that have
                // no generating pickup.
                if (pickerSourceField.GetValue(picker) != null)
                {
                    Enqueue(picker.gameObject);
                }
            }
            return pending.Count - before;
        }

        // Админский спавн: больше одной штуки — сразу в хранилище, одна — выпадает перед игроком.
        private string AdminSpawn(PlayerVault vault, PickupIndex index, int amount)
        {
            // Checked against the host's setting, so a client cannot spawn items while the host
            // has admin mode off.
            if (!AdminMode.Value)
            {
                return "Админ-режим выключен у хоста.";
            }
            PickupDef def = PickupCatalog.GetPickupDef(index);
            // Several units go straight into the vault, while a single unit drops in front of the
            // player as a droplet and stays on the ground.
            if (amount > 1 && def != null)
            {
                for (int i = 0; i < amount; i++)
                {
                    vault.Add(index);
                }
                return "Добавлено в хранилище: " + DisplayName(def) + " x" + amount;
            }
            CharacterBody body = vault.owner != null && vault.owner.master != null ? vault.owner.master.GetBody() : null;
            if (def == null || body == null)
            {
                return "Нельзя заспавнить: нет персонажа.";
            }
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            // Counted like a drop from the vault, so the pickup stays in front of the player.
            ignoreDrops[index] = GetOrZero(ignoreDrops, index) + 1;
            // A single spawned unit is thrown straight ahead with a speed of 8 forward and 15 up,
            // without the random spread used by DropTick.
            PickupDropletController.CreatePickupDroplet(index, body.corePosition + Vector3.up * 1.5f, aim.normalized * 8f + Vector3.up * 15f);
            return "Заспавнено: " + DisplayName(def);
        }

        /// <summary>
        /// The ignore check runs before the Enabled check, so a plugin-made droplet still uses up
        /// its count while auto-collect is off.
        /// </summary>
        private static void PickupStartPostfix(GenericPickupController __instance)
        {
            if (!NetworkServer.active || Instance == null || Run.instance == null)
            {
                return;
            }
            if (Instance.ConsumeIgnoredDrop(__instance.pickup.pickupIndex))
            {
                return;
            }
            if (!Enabled.Value)
            {
                return;
            }
            Instance.Enqueue(__instance.gameObject);
        }

        /// <summary>
        /// Harmony injects the instance's private createPickupInfo field through the
        /// triple-underscore parameter. Returning false skips creating the cube once the choice has
        /// been stored or resolved.
        /// </summary>
        private static bool CommandCubePrefix(GenericPickupController.CreatePickupInfo ___createPickupInfo)
        {
            if (!NetworkServer.active || Instance == null || Run.instance == null)
            {
                return true;
            }
            UniquePickup pickup = ___createPickupInfo.pickup;
            if (Instance.ConsumeIgnoredDrop(pickup.pickupIndex))
            {
                return true;
            }
            if (!Enabled.Value || !CollectCommand.Value)
            {
                return true;
            }
            // Asks the game's own static option builder for the choices the cube would have
            // offered.
            PickupPickerController.Option[] opts = (PickupPickerController.Option[])getOptionsFromPickupState.Invoke(null, new object[] { pickup });
            return !Instance.HandleCommandChoice(pickup, opts);
        }

        private bool HandleCommandChoice(UniquePickup pickup, PickupPickerController.Option[] opts)
        {
            return HandleCommandChoice(pickup, opts, null);
        }

        /// <summary>
        /// Returns true when the pickup was taken over, either resolved through the vault's queue
        /// or stored as a choice entry. It returns false, leaving the game to proceed, for
        /// temporary or rental pickups, filtered categories, or no available options. Only
        /// available options with a real pickup index count. A given target skips the rotation, and
        /// when NextFromQueue returns a pickup it is given directly instead of storing the choice.
        /// </summary>
        private bool HandleCommandChoice(UniquePickup pickup, PickupPickerController.Option[] opts, PlayerVault target)
        {
            if (!pickup.isValid || pickup.isTempItem || pickup.isRental)
            {
                return false;
            }
            PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (def == null || !ShouldCollect(def))
            {
                return false;
            }
            if (opts == null || opts.Length == 0)
            {
                return false;
            }
            List<PickupIndex> choices = new List<PickupIndex>();
            foreach (PickupPickerController.Option option in opts)
            {
                if (option.available && option.pickup.pickupIndex != PickupIndex.none)
                {
                    choices.Add(option.pickup.pickupIndex);
                }
            }
            if (choices.Count == 0)
            {
                return false;
            }
            PlayerVault vault = target != null ? target : NextRecipient(SortKey(def));
            if (vault == null)
            {
                return false;
            }
            PickupIndex next = vault.NextFromQueue(choices);
            if (next != PickupIndex.none)
            {
                vault.GiveDirect(next);
            }
            else
            {
                vault.AddChoice(pickup.pickupIndex, choices.ToArray());
            }
            return true;
        }

        /// <summary>
        /// Public entry point for granting items into a player's vault on the host. Under the
        /// Command artifact each unit goes through choice handling aimed at this vault, and falls
        /// back to a plain Add when that declines, for example for a filtered category. It returns
        /// false only for bad input or when not hosting.
        /// </summary>
        public static bool GiveToVault(NetworkUser user, PickupIndex pickup, int count)
        {
            if (Instance == null || !NetworkServer.active || user == null || count <= 0 || PickupCatalog.GetPickupDef(pickup) == null)
            {
                return false;
            }
            PlayerVault vault = Instance.GetVault(user);
            // Evaluated once per call, not per unit.
            bool command = CollectCommand.Value && RunArtifactManager.instance != null && RunArtifactManager.instance.IsArtifactEnabled(RoR2Content.Artifacts.Command);
            UniquePickup unique = new UniquePickup(pickup);
            for (int i = 0; i < count; i++)
            {
                if (command)
                {
                    PickupPickerController.Option[] opts = (PickupPickerController.Option[])getOptionsFromPickupState.Invoke(null, new object[] { unique });
                    if (Instance.HandleCommandChoice(unique, opts, vault))
                    {
                        continue;
                    }
                }
                vault.Add(pickup);
            }
            return true;
        }

        /// <summary>
        /// Coin pickups are never collected. The lunar setting is checked first, so lunar equipment
        /// needs both CollectLunar and CollectEquipment. Void item tiers follow CollectVoid. Any
        /// pickup that is neither an item nor an equipment is refused.
        /// </summary>
        private static bool ShouldCollect(PickupDef def)
        {
            if (def.coinValue != 0)
            {
                return false;
            }
            if (def.isLunar && !CollectLunar.Value)
            {
                return false;
            }
            if (def.itemIndex != ItemIndex.None)
            {
                ItemTier tier = def.itemTier;
                bool isVoid = tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss;
                return !isVoid || CollectVoid.Value;
            }
            return def.equipmentIndex != EquipmentIndex.None && CollectEquipment.Value;
        }

        internal static int SlotKey(QueueSlot slot)
        {
            return PickupKey(slot.pickup);
        }

        /// <summary>
        /// A pickup missing from the catalog gets 50, the same section as NoTier items.
        /// </summary>
        internal static int PickupKey(PickupIndex index)
        {
            PickupDef def = PickupCatalog.GetPickupDef(index);
            return def == null ? 50 : SortKey(def);
        }

        /// <summary>
        /// Indices into queue, in queue order, of slots whose pickup falls in the given sort
        /// section.
        /// </summary>
        internal List<int> SlotsForKey(int key)
        {
            List<int> result = new List<int>();
            for (int i = 0; i < queue.Count; i++)
            {
                if (SlotKey(queue[i]) == key)
                {
                    result.Add(i);
                }
            }
            return result;
        }

        internal static int GetOrZero<TKey>(Dictionary<TKey, int> dict, TKey key)
        {
            int value;
            return dict.TryGetValue(key, out value) ? value : 0;
        }

        /// <summary>
        /// Adding a pickup already in the queue grows its slot, so each pickup appears at most
        /// once.
        /// </summary>
        internal void QueueAdd(PickupIndex index, int amount)
        {
            QueueSlot slot = queue.Find(s => s.pickup == index);
            if (slot != null)
            {
                slot.count += amount;
            }
            else
            {
                slot = new QueueSlot();
                slot.pickup = index;
                slot.count = amount;
                queue.Add(slot);
            }
            QueueChanged();
        }

        /// <summary>
        /// The index must be valid. Removing as many units as the slot holds, or more, deletes the
        /// slot entirely.
        /// </summary>
        internal void QueueRemove(int i, int amount)
        {
            QueueSlot slot = queue[i];
            slot.count -= amount;
            if (slot.count <= 0)
            {
                queue.RemoveAt(i);
            }
            QueueChanged();
        }

        internal void QueueClear()
        {
            queue.Clear();
            QueueChanged();
        }

        /// <summary>
        /// Storage is written first, then the host gets the new queue, then version is bumped for
        /// the local display.
        /// </summary>
        internal void QueueChanged()
        {
            SaveQueue();
            SendQueue();
            version++;
        }

        private void SaveQueue()
        {
            StoreActiveQueue(QueueToText(queue));
        }

        /// <summary>
        /// Produces the stored text format. For example, slots A with count 3 and B with count 1
        /// give "A*3,B". Slots whose pickup is missing from the catalog are left out.
        /// </summary>
        internal static string QueueToText(List<QueueSlot> slots)
        {
            List<string> parts = new List<string>();
            foreach (QueueSlot item in slots)
            {
                PickupDef def = PickupCatalog.GetPickupDef(item.pickup);
                if (def != null)
                {
                    parts.Add(item.count > 1 ? def.internalName + "*" + item.count : def.internalName);
                }
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Runs once, after the game has loaded its catalogs. Profiles are read first, and the
        /// shared config queue becomes the working queue until a survivor is picked.
        /// </summary>
        private void LoadQueue()
        {
            LoadProfiles();
            TextToQueue(CommandQueueConfig.Value, queue);
            version++;
        }

        /// <summary>
        /// Parses "name" or "name*N" tokens separated by commas, resolving internal names through
        /// PickupCatalog. For example, " A*2, B*x, A " yields A with count 3 and B with count 1,
        /// because a multiplier that is missing, unreadable or below 1 counts as 1. Empty tokens
        /// and unknown names are skipped.
        /// </summary>
        internal static void TextToQueue(string text, List<QueueSlot> queue)
        {
            queue.Clear();
            foreach (string raw in (text ?? "").Split(','))
            {
                string token = raw.Trim();
                int amount = 1;
                int star = token.IndexOf('*');
                if (star >= 0)
                {
                    if (!int.TryParse(token.Substring(star + 1), out amount) || amount < 1)
                    {
                        amount = 1;
                    }
                    token = token.Substring(0, star);
                }
                if (token.Length == 0)
                {
                    continue;
                }
                PickupIndex index = PickupCatalog.FindPickupIndex(token);
                if (index == PickupIndex.none)
                {
                    continue;
                }
                QueueSlot slot = queue.Find(s => s.pickup == index);
                if (slot != null)
                {
                    slot.count += amount;
                }
                else
                {
                    slot = new QueueSlot();
                    slot.pickup = index;
                    slot.count = amount;
                    queue.Add(slot);
                }
            }
        }

        // Список для выбора: только то, что можно получить штатно (есть в каком-нибудь пуле дропа; для предметов фильтрует каталог).
        internal static List<PickupIndex> GetCatalog()
        {
            // Built once per process. Later changes to the catalogs are not reflected.
            if (catalog != null)
            {
                return catalog;
            }
            List<PickupDef> defs = new List<PickupDef>();
            foreach (PickupDef def in PickupCatalog.allPickups)
            {
                if (def.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                    // Hidden items are excluded, and the rest must pass CatalogVisible. Equipment
                    // is kept only when canDrop is set.
                    if (item != null && !item.hidden && CatalogVisible(item))
                    {
                        defs.Add(def);
                    }
                }
                else if (def.equipmentIndex != EquipmentIndex.None)
                {
                    EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                    if (equipment != null && equipment.canDrop)
                    {
                        defs.Add(def);
                    }
                }
            }
            // Ordered by section key, then by localized name using ordinal comparison. Names are
            // taken in the language active when the list is first built.
            defs.Sort(delegate (PickupDef a, PickupDef b)
            {
                int ka = SortKey(a);
                int kb = SortKey(b);
                return ka != kb ? ka.CompareTo(kb) : string.Compare(DisplayName(a), DisplayName(b), StringComparison.Ordinal);
            });
            catalog = new List<PickupIndex>();
            foreach (PickupDef def in defs)
            {
                catalog.Add(def.pickupIndex);
            }
            return catalog;
        }

        /// <summary>
        /// Section data for tiers outside the known set. Keys are handed out from 60 upward in the
        /// order such tiers are first seen, which keeps them apart from the fixed keys 0–13, 50,
        /// 100 and 101.
        /// </summary>
        private static readonly Dictionary<int, string> runtimeTierNames = new Dictionary<int, string>();
        private static readonly Dictionary<ItemTier, int> customTierKeys = new Dictionary<ItemTier, int>();
        private static int nextCustomTierKey = 60;

        /// <summary>
        /// Maps sort keys to section titles. Keys with no fixed title use the runtime tier name, or
        /// "Прочие" when none is registered.
        /// </summary>
        internal static string SectionName(int sortKey)
        {
            switch (sortKey)
            {
                case 0: return "Обычные";
                case 1: return "Необычные";
                case 2: return "Легендарные";
                case 3: return "Босс";
                case 4: return "Лунные";
                case 5: return "Пустота: обычные";
                case 6: return "Пустота: необычные";
                case 7: return "Пустота: легендарные";
                case 8: return "Пустота: босс";
                case 10: return "Еда";
                case 11: return "Проклятые";
                case 12: return "Страницы для книги";
                case 13: return "Порча";
                case 100: return "Активные предметы";
                case 101: return "Лунные активные предметы";
                default: return runtimeTierNames.TryGetValue(sortKey, out string name) ? name : "Прочие";
            }
        }

        /// <summary>
        /// Equipment is sorted before tier is checked, giving 100, or 101 for lunar equipment. An
        /// unknown tier gets the next free key the first time it is seen: the first such tier gets
        /// 60 and the second 61.
        /// </summary>
        internal static int SortKey(PickupDef def)
        {
            if (def.equipmentIndex != EquipmentIndex.None)
            {
                return def.isLunar ? 101 : 100;
            }
            switch (def.itemTier)
            {
                case ItemTier.Tier1: return 0;
                case ItemTier.Tier2: return 1;
                case ItemTier.Tier3: return 2;
                case ItemTier.Boss: return 3;
                case ItemTier.Lunar: return 4;
                case ItemTier.VoidTier1: return 5;
                case ItemTier.VoidTier2: return 6;
                case ItemTier.VoidTier3: return 7;
                case ItemTier.VoidBoss: return 8;
                case ItemTier.FoodTier: return 10;
                case ItemTier.AssignedAtRuntime: return 11;
                case ItemTier.PodOnly: return 12;
                case ItemTier.Corrupted: return 13;
                case ItemTier.NoTier: return 50;
                default:
                    {
                        // Неизвестный тир: свой раздел из названия тира.
                        ItemTier tier = def.itemTier;
                        if (!customTierKeys.TryGetValue(tier, out int key))
                        {
                            key = nextCustomTierKey++;
                            customTierKeys[tier] = key;
                            runtimeTierNames[key] = CustomTierName(tier);
                        }
                        return key;
                    }
            }
        }

        /// <summary>
        /// Builds a section title from the tier definition's name with "TierDef" and "Def" removed,
        /// so "FooTierDef" becomes "Foo". If nothing is left, the numeric tier value is used
        /// instead.
        /// </summary>
        private static string CustomTierName(ItemTier tier)
        {
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            string name = def != null ? def.name : "";
            name = name.Replace("TierDef", "").Replace("Def", "").Trim();
            return name.Length > 0 ? "Особые: " + name : "Прочие (" + (int)tier + ")";
        }

        /// <summary>
        /// Items in a droppable tier are shown. Untiered items and items in built-in tiers that do
        /// not drop are hidden. Items in other tiers show when their tier definition is droppable
        /// or cannot be found.
        /// </summary>
        private static bool CatalogVisible(ItemDef item)
        {
            if (item.inDroppableTier)
            {
                return true;
            }
            ItemTier tier = item.tier;
            if (tier == ItemTier.NoTier || IsBuiltinTier(tier))
            {
                return false;
            }
            // Пользовательские тиры: видны, если тир выпадает или его описание не найдено.
            ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
            return def == null || def.isDroppable;
        }

        /// <summary>
        /// The same tiers SortKey names explicitly, apart from NoTier.
        /// </summary>
        private static bool IsBuiltinTier(ItemTier tier)
        {
            return tier == ItemTier.Tier1 || tier == ItemTier.Tier2 || tier == ItemTier.Tier3
                || tier == ItemTier.Boss || tier == ItemTier.Lunar
                || tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss
                || tier == ItemTier.FoodTier || tier == ItemTier.AssignedAtRuntime || tier == ItemTier.PodOnly || tier == ItemTier.Corrupted;
        }

        /// <summary>
        /// Localized in whatever language is current when called.
        /// </summary>
        internal static string DisplayName(PickupDef def)
        {
            return Language.GetString(def.nameToken);
        }

        /// <summary>
        /// Prefers the item's or equipment's description token and falls back to the pickup token.
        /// </summary>
        internal static string DescriptionToken(PickupDef def)
        {
            if (def.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item != null)
                {
                    return item.descriptionToken;
                }
            }
            if (def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equipment != null)
                {
                    return equipment.descriptionToken;
                }
            }
            return def.pickupToken;
        }

        /// <summary>
        /// Tries the pickup's sprite and reference first, then the item's, then the equipment's
        /// pickup icon. The result is cached even when null, but a null cache entry is looked up
        /// again next time.
        /// </summary>
        internal static Sprite GetIcon(PickupIndex index)
        {
            Sprite cached;
            if (iconCache.TryGetValue(index, out cached) && cached != null)
            {
                return cached;
            }
            PickupDef def = PickupCatalog.GetPickupDef(index);
            if (def == null)
            {
                return null;
            }
            Sprite icon = def.iconSprite;
            if (icon == null)
            {
                icon = LoadSprite(def.iconSpriteReference);
            }
            if (icon == null && def.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item != null)
                {
                    icon = item.pickupIconSprite != null ? item.pickupIconSprite : LoadSprite(item.pickupIconSpriteReference);
                }
            }
            if (icon == null && def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equipment != null)
                {
                    icon = equipment.pickupIconSprite != null ? equipment.pickupIconSprite : LoadSprite(equipment.pickupIconSpriteReference);
                }
            }
            iconCache[index] = icon;
            return icon;
        }

        /// <summary>
        /// Loads synchronously by blocking on the Addressables handle. Invalid keys or load errors
        /// give null, and errors are logged.
        /// </summary>
        private static Sprite LoadSprite(AssetReferenceT<Sprite> reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid())
            {
                return null;
            }
            try
            {
                return Addressables.LoadAssetAsync<Sprite>(reference.RuntimeKey).WaitForCompletion();
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogWarning("Иконка не загрузилась: " + ex.Message);
                }
                return null;
            }
        }

        /// <summary>
        /// Wrapped so a failure while adding the button is logged instead of propagating out of the
        /// pause screen's Awake.
        /// </summary>
        private static void PauseAwakePostfix(PauseScreenController __instance)
        {
            try
            {
                AddPauseButton(__instance);
            }
            catch (Exception ex)
            {
                if (Instance != null)
                {
                    Instance.Logger.LogError("Не удалось добавить кнопку в меню паузы: " + ex);
                }
            }
        }

        // Дубликат штатной кнопки меню паузы: тот же префаб, стили и анимации, только другой текст и действие.
        internal static GameObject CloneMenuButton(GameObject template, Transform parent, string label, UnityAction onClick)
        {
            // Instantiate copies the template with its layout, style and animation components, and
            // the clone is placed under the same parent.
            GameObject clone = UnityEngine.Object.Instantiate(template, parent);
            foreach (LanguageTextMeshController language in clone.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                // Language controllers are removed right away with DestroyImmediate, before the
                // fixed label is written into every text component.
                UnityEngine.Object.DestroyImmediate(language);
            }
            foreach (TextMeshProUGUI text in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                text.text = label;
            }
            Button button = clone.GetComponent<Button>();
            if (button != null)
            {
                // A fresh event drops the listeners copied from the template, so the clone does
                // not also carry out the template button's action.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(onClick);
            }
            clone.SetActive(true);
            return clone;
        }

        private static void AddPauseButton(PauseScreenController pause)
        {
            GameObject exitButton = pause.exitGameButton;
            if (exitButton == null)
            {
                return;
            }
            // Clicking opens the vault panel for this pause screen.
            GameObject clone = CloneMenuButton(exitButton, exitButton.transform.parent, "Хранилище", delegate
            {
                VaultPanel.Open(pause);
            });
            clone.name = "ItemVaultButton";
            // Taking the exit button's sibling index puts the new button just above it, and exit
            // moves down one place.
            clone.transform.SetSiblingIndex(exitButton.transform.GetSiblingIndex());
        }

        // ---- Подключение к API сохранений ProperSave ---------------------------------------
        private void HookProperSave()
        {
            // ProperSave is found by assembly-qualified name. If it is absent the plugin runs
            // without save support and this returns silently.
            Type saveFile = Type.GetType("ProperSave.SaveFile, ProperSave", false);
            Type loading = Type.GetType("ProperSave.Loading, ProperSave", false);
            if (saveFile == null || loading == null)
            {
                return;
            }
            try
            {
                System.Reflection.EventInfo gatherEvent = saveFile.GetEvent("OnGatherSaveData", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                // Both static events are subscribed through reflection. The load handler is
                // private, so it is passed as a MethodInfo rather than by name.
                gatherEvent.AddEventHandler(null, Delegate.CreateDelegate(gatherEvent.EventHandlerType, this, "OnGatherSaveData"));
                System.Reflection.EventInfo loadedEvent = loading.GetEvent("OnLoadingEnded", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public);
                System.Reflection.MethodInfo handler = typeof(ItemVaultPlugin).GetMethod("OnProperSaveLoaded", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                loadedEvent.AddEventHandler(null, Delegate.CreateDelegate(loadedEvent.EventHandlerType, this, handler));
                Logger.LogInfo("ProperSave найден: хранилища сохраняются вместе с забегом");
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось подключиться к ProperSave: " + ex);
            }
        }

        private void OnGatherSaveData(Dictionary<string, object> data)
        {
            // Only the host writes vault data into the save.
            if (!NetworkServer.active)
            {
                return;
            }
            // Runs only on the host. The text holds every player's vault, also of those away,
            // plus the shared one.
            data[SaveKey] = SerializeVaults();
        }

        private void OnProperSaveLoaded(object saveFile)
        {
            // Only the host restores vaults, and only when a save file object is passed.
            if (!NetworkServer.active || saveFile == null)
            {
                return;
            }
            string text = null;
            try
            {
                // TryGetModdedData is generic, so it is closed over string before being invoked
                // with SaveKey.
                System.Reflection.MethodInfo method = saveFile.GetType().GetMethod("TryGetModdedData");
                if (method != null)
                {
                    System.Reflection.MethodInfo generic = method.MakeGenericMethod(typeof(string));
                    text = (string)generic.Invoke(saveFile, new object[] { SaveKey });
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Не удалось прочитать хранилище из сохранения: " + ex.Message);
            }
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            // Parses the text into restoredVaults and replaces the shared vault with the saved
            // one.
            DeserializeVaults(text);
            // Хранилища всех, кто сейчас в лобби: им отправится синхронизация из Update.
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user != null)
                {
                    // The run start's queue sync has already created the vault, so the restored
                    // lines go into it too; RestoreInto takes each saved block only once.
                    RestoreInto(GetVault(user));
                }
            }
            // Forces every player to be synced with the restored shared vault on the next Update.
            shared.dirty = true;
            Logger.LogInfo("Хранилища восстановлены из сохранения ProperSave");
        }

        /// <summary>
        /// Joins the three parts of the network user id with ':'. The same string is used to
        /// reclaim orphaned vaults and to match saved blocks.
        /// </summary>
        internal static string UserKey(NetworkUser user)
        {
            NetworkUserId id = user.id;
            return id.value + ":" + id.strValue + ":" + id.subId;
        }

        private string SerializeVaults()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (PlayerVault vault in vaults.Values)
            {
                // Layout: "U|<UserKey>" opens a player's block and "S" opens the shared block.
                // Then comes one line per entry: "I|name|count" for items or
                // "C|name|count|opt1,opt2" for choices. Entries whose pickup is missing from the
                // catalog are left out. A player who has left is saved under the key his vault
                // was made with.
                sb.Append("U|").Append(vault.key).Append('\n');
                AppendEntries(sb, vault.entries);
            }
            // Blocks loaded for players who have not come back yet are saved again as read.
            foreach (KeyValuePair<string, List<string>> block in restoredVaults)
            {
                sb.Append("U|").Append(block.Key).Append('\n');
                foreach (string line in block.Value)
                {
                    sb.Append(line).Append('\n');
                }
            }
            // The shared block is always written last, even when empty. For example: "U|<key>",
            // "I|A|2", "C|B|1|C,D", "S", "I|E|1", one per line.
            sb.Append("S\n");
            AppendEntries(sb, shared.entries);
            return sb.ToString();
        }

        /// <summary>
        /// Choice options missing from the catalog are left out of the list. If none remain, the
        /// line ends with an empty option list, and ApplyLines later skips it.
        /// </summary>
        private static void AppendEntries(System.Text.StringBuilder sb, List<VaultEntry> entries)
        {
            foreach (VaultEntry entry in entries)
            {
                PickupDef def = PickupCatalog.GetPickupDef(entry.pickup);
                if (def == null)
                {
                    continue;
                }
                if (!entry.IsChoice)
                {
                    sb.Append("I|").Append(def.internalName).Append('|').Append(entry.count).Append('\n');
                    continue;
                }
                List<string> names = new List<string>();
                foreach (PickupIndex option in entry.options)
                {
                    PickupDef optDef = PickupCatalog.GetPickupDef(option);
                    if (optDef != null)
                    {
                        names.Add(optDef.internalName);
                    }
                }
                sb.Append("C|").Append(def.internalName).Append('|').Append(entry.count).Append('|').Append(string.Join(",", names.ToArray())).Append('\n');
            }
        }

        /// <summary>
        /// Lines before the first header are ignored. A repeated user key replaces that user's
        /// earlier block. Lines after "S" go to the shared vault until the next user header.
        /// </summary>
        private void DeserializeVaults(string text)
        {
            restoredVaults.Clear();
            List<string> current = null;
            List<string> sharedLines = new List<string>();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                if (line.StartsWith("U|"))
                {
                    current = new List<string>();
                    restoredVaults[line.Substring(2)] = current;
                }
                else if (line == "S")
                {
                    current = sharedLines;
                }
                else if (current != null)
                {
                    current.Add(line);
                }
            }
            shared = new PlayerVault();
            ApplyLines(shared, sharedLines);
        }

        /// <summary>
        /// Applies this owner's saved block at most once, since the block is removed from
        /// restoredVaults before it is applied.
        /// </summary>
        private void RestoreInto(PlayerVault vault)
        {
            List<string> lines;
            if (vault.owner == null || !restoredVaults.TryGetValue(UserKey(vault.owner), out lines))
            {
                return;
            }
            restoredVaults.Remove(UserKey(vault.owner));
            ApplyLines(vault, lines);
        }

        /// <summary>
        /// For example, "I|A|3" adds A three times and "C|B|2|C,D" adds two B choice entries
        /// offering C and D. Lines with fewer than three fields, an unknown name, or a count that
        /// is unreadable or not positive are skipped.
        /// </summary>
        private static void ApplyLines(PlayerVault vault, List<string> lines)
        {
            foreach (string line in lines)
            {
                string[] parts = line.Split('|');
                if (parts.Length < 3)
                {
                    continue;
                }
                PickupIndex pickup = PickupCatalog.FindPickupIndex(parts[1]);
                int count;
                if (pickup == PickupIndex.none || !int.TryParse(parts[2], out count) || count <= 0)
                {
                    continue;
                }
                if (parts[0] == "I")
                {
                    for (int i = 0; i < count; i++)
                    {
                        vault.Add(pickup);
                    }
                }
                else if (parts[0] == "C" && parts.Length >= 4)
                {
                    List<PickupIndex> options = new List<PickupIndex>();
                    foreach (string name in parts[3].Split(','))
                    {
                        PickupIndex option = PickupCatalog.FindPickupIndex(name);
                        if (option != PickupIndex.none)
                        {
                            options.Add(option);
                        }
                    }
                    if (options.Count > 0)
                    {
                        PickupIndex[] arr = options.ToArray();
                        for (int i = 0; i < count; i++)
                        {
                            vault.AddChoice(pickup, arr);
                        }
                    }
                }
            }
            // The vault is marked dirty so its new contents are sent out by Update.
            vault.dirty = true;
        }

        // ---- Профили очереди: настройки, выбор выжившего, сборки, журнал забегов -----------

        private static string ProfilesPath
        {
            // A text file next to BepInEx's config files, named after the plugin id.
            get { return Path.Combine(Paths.ConfigPath, PluginGuid + ".profiles.txt"); }
        }

        private void BindProfileConfig()
        {
            // Turning profiles on or off reloads the working queue at once from the matching
            // source.
            ProfilesEnabled = Config.Bind("CommandQueue", "Profiles", true, "Профили очереди: у каждого персонажа свои сборки (очереди). Выключено — одна общая очередь для всех.");
            ResetAfterRun = Config.Bind("CommandQueue", "ResetAfterRun", QueueReset.Off,
                "Что делать с очередью после забега: Off — ничего; Restore — вернуть как было в начале забега; Clear — очистить.");
            ProfilesEnabled.SettingChanged += delegate { LoadActiveQueue(); };
            CharacterBody.onBodyStartGlobal += OnBodyStartProfiles;
        }

        private void OnBodyStartProfiles(CharacterBody body)
        {
            // Профиль задаёт персонаж первого локального игрока, один раз за забег.
            if (survivorPickedThisRun || Run.instance == null || body == null || body.master == null)
            {
                return;
            }
            // Only the first local user's own body counts. Bodies of other players and of monsters
            // are ignored.
            LocalUser localUser = LocalUserManager.GetFirstLocalUser();
            if (localUser == null || localUser.cachedMaster != body.master)
            {
                return;
            }
            // Set before the name check, so a body with no name still uses up this run's pick.
            survivorPickedThisRun = true;
            string name = BodyCatalog.GetBodyName(body.bodyIndex);
            if (string.IsNullOrEmpty(name))
            {
                return;
            }
            SurvivorProfile profile;
            // A survivor seen for the first time gets one build seeded from the shared config
            // queue.
            if (!profiles.TryGetValue(name, out profile))
            {
                profile = new SurvivorProfile();
                QueueBuild baseBuild = new QueueBuild();
                baseBuild.name = "Сборка 1";
                baseBuild.queue = CommandQueueConfig.Value;
                profile.builds.Add(baseBuild);
                profiles[name] = profile;
            }
            // The display name is refreshed on every pick and saved to the file along with the
            // profile.
            profile.displayName = body.GetDisplayName();
            currentSurvivor = name;
            SaveProfiles();
            LoadActiveQueue();
        }

        // Грузит в рабочую очередь активную сборку профиля (или общую в режиме без профилей).
        internal void LoadActiveQueue()
        {
            // The working queue is replaced from the active build, or from the config string in
            // shared mode.
            string text = ProfileActive ? CurrentProfile.Active.queue : CommandQueueConfig.Value;
            TextToQueue(text, queue);
            // Only the first load of each source in a run is recorded, so Restore returns a build
            // to how it was when first used this run, even after switching away and back.
            if (Run.instance != null && !runSnapshots.ContainsKey(SourceKey))
            {
                runSnapshots[SourceKey] = text;
            }
            // Sends the new queue to the host and bumps version for the local display.
            SendQueue();
            version++;
        }

        private void StoreActiveQueue(string text)
        {
            // Writes to the active build and rewrites the profiles file, or to the config entry in
            // shared mode.
            if (ProfileActive)
            {
                CurrentProfile.Active.queue = text;
                SaveProfiles();
            }
            else
            {
                CommandQueueConfig.Value = text;
            }
        }

        /// <summary>
        /// Wraps around in both directions. With 3 builds, active 0 and delta -1, (0 - 1 + 3) % 3 =
        /// 2 selects the last build. This works for a delta of at least minus the build count.
        /// Nothing happens with fewer than two builds.
        /// </summary>
        internal void SelectBuild(int delta)
        {
            SurvivorProfile profile = CurrentProfile;
            if (profile == null || profile.builds.Count < 2)
            {
                return;
            }
            profile.active = (profile.active + delta + profile.builds.Count) % profile.builds.Count;
            SaveProfiles();
            LoadActiveQueue();
        }

        /// <summary>
        /// The new build either copies the active queue text or starts empty, and it becomes the
        /// active build.
        /// </summary>
        internal void AddBuild(bool copy)
        {
            SurvivorProfile profile = CurrentProfile;
            if (profile == null)
            {
                return;
            }
            QueueBuild build = new QueueBuild();
            build.name = NextBuildName(profile);
            build.queue = copy ? profile.Active.queue : "";
            profile.builds.Add(build);
            profile.active = profile.builds.Count - 1;
            SaveProfiles();
            LoadActiveQueue();
        }

        /// <summary>
        /// The last remaining build is emptied rather than removed. After removing one build the
        /// index is clamped: deleting build 2 of 0..2 leaves two builds with active = min(2, 1) =
        /// 1.
        /// </summary>
        internal void DeleteBuild()
        {
            SurvivorProfile profile = CurrentProfile;
            if (profile == null)
            {
                return;
            }
            if (profile.builds.Count == 1)
            {
                profile.builds[0].queue = "";
            }
            else
            {
                profile.builds.RemoveAt(profile.active);
            }
            profile.active = Math.Min(profile.active, profile.builds.Count - 1);
            SaveProfiles();
            LoadActiveQueue();
        }

        /// <summary>
        /// Takes the highest number among names of the form "Сборка N" and adds one. With such
        /// names numbered 1 and 4 and one custom name, the result is number 5. Substring(7) skips
        /// the seven characters of that prefix.
        /// </summary>
        private static string NextBuildName(SurvivorProfile profile)
        {
            int max = 0;
            foreach (QueueBuild build in profile.builds)
            {
                int n;
                if (build.name.StartsWith("Сборка ") && int.TryParse(build.name.Substring(7), out n))
                {
                    max = Math.Max(max, n);
                }
            }
            return "Сборка " + (max + 1);
        }

        // Конец забега: по настройке ResetAfterRun очищаем или возвращаем очереди каждого использованного выжившего.
        private void ResetQueuesAfterRun()
        {
            // Off leaves queues as they are. Restore writes back each snapshot, and Clear writes
            // an empty queue to every source used this run.
            QueueReset reset = ResetAfterRun.Value;
            if (reset != QueueReset.Off && runSnapshots.Count > 0)
            {
                foreach (KeyValuePair<string, string> snapshot in runSnapshots)
                {
                    string restoreTo = reset == QueueReset.Restore ? snapshot.Value : "";
                    // The empty key stands for the shared config queue.
                    if (snapshot.Key.Length == 0)
                    {
                        CommandQueueConfig.Value = restoreTo;
                        continue;
                    }
                    // The profile name and build index are split at the last '|'. The write is
                    // skipped when the profile no longer exists or the index is past the end of
                    // its builds.
                    int separator = snapshot.Key.LastIndexOf('|');
                    int index;
                    SurvivorProfile snapshotProfile;
                    if (profiles.TryGetValue(snapshot.Key.Substring(0, separator), out snapshotProfile) && int.TryParse(snapshot.Key.Substring(separator + 1), out index) && index < snapshotProfile.builds.Count)
                    {
                        snapshotProfile.builds[index].queue = restoreTo;
                    }
                }
                SaveProfiles();
                // The working queue is reloaded from its current source so it matches what was
                // just written.
                TextToQueue(ProfileActive ? CurrentProfile.Active.queue : CommandQueueConfig.Value, queue);
                version++;
            }
            // Snapshots and the survivor pick are cleared even when nothing was reset.
            runSnapshots.Clear();
            survivorPickedThisRun = false;
        }

        /// <summary>
        /// Reads "A|&lt;body&gt;|&lt;active&gt;" lines holding the active index and
        /// "B|&lt;body&gt;|&lt;build name&gt;|&lt;queue&gt;" lines holding the builds. Fields past
        /// the fourth are ignored. Profiles exist only if they have at least one build line. Active
        /// indices are applied after all lines are read and clamped to the builds present. On an
        /// error the profiles read so far are kept and the error is logged.
        /// </summary>
        private void LoadProfiles()
        {
            profiles.Clear();
            try
            {
                if (!File.Exists(ProfilesPath))
                {
                    return;
                }
                Dictionary<string, int> activeBuilds = new Dictionary<string, int>();
                foreach (string line in File.ReadAllLines(ProfilesPath, System.Text.Encoding.UTF8))
                {
                    string[] fields = line.Split('|');
                    int active;
                    if (fields.Length >= 3 && fields[0] == "A")
                    {
                        if (int.TryParse(fields[2], out active))
                        {
                            activeBuilds[fields[1]] = active;
                        }
                    }
                    else if (fields.Length >= 4 && fields[0] == "B")
                    {
                        SurvivorProfile profile;
                        if (!profiles.TryGetValue(fields[1], out profile))
                        {
                            profile = new SurvivorProfile();
                            profiles[fields[1]] = profile;
                        }
                        QueueBuild build = new QueueBuild();
                        build.name = fields[2];
                        build.queue = fields[3];
                        profile.builds.Add(build);
                    }
                }
                foreach (KeyValuePair<string, int> kv in activeBuilds)
                {
                    SurvivorProfile profile;
                    if (profiles.TryGetValue(kv.Key, out profile))
                    {
                        profile.active = Math.Max(0, Math.Min(kv.Value, profile.builds.Count - 1));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось прочитать профили очереди: " + ex.Message);
            }
        }

        /// <summary>
        /// Rewrites the whole file each time, with one active line per profile followed by its
        /// build lines. Errors are logged, not thrown.
        /// </summary>
        private void SaveProfiles()
        {
            try
            {
                List<string> lines = new List<string>();
                foreach (KeyValuePair<string, SurvivorProfile> kv in profiles)
                {
                    lines.Add("A|" + kv.Key + "|" + kv.Value.active);
                    foreach (QueueBuild build in kv.Value.builds)
                    {
                        lines.Add("B|" + kv.Key + "|" + build.name + "|" + build.queue);
                    }
                }
                File.WriteAllLines(ProfilesPath, lines.ToArray(), System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Logger.LogError("Не удалось сохранить профили очереди: " + ex.Message);
            }
        }

        /// <summary>
        /// For example "&lt;survivor&gt;: &lt;build&gt; (2 из 3)" with a profile. Without a profile
        /// it shows the shared label, with a note when profiles are on but no survivor is picked
        /// yet.
        /// </summary>
        internal string ProfileTitle()
        {
            SurvivorProfile profile = CurrentProfile;
            if (profile == null)
            {
                return ProfilesEnabled.Value ? "общая (персонаж ещё не выбран)" : "общая";
            }
            string name = string.IsNullOrEmpty(profile.displayName) ? currentSurvivor : profile.displayName;
            return name + ": " + profile.Active.name + " (" + (profile.active + 1) + " из " + profile.builds.Count + ")";
        }
    }
}

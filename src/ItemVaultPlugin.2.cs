using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace ItemVault
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public class ItemVaultPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.dranodex.itemvault";
        public const string PluginName = "ItemVault";
        public const string PluginVersion = "1.2.0";
        private const short MsgVaultSync = 18774;
        private const short MsgVaultAction = 18775;
        private const short MsgQueueSync = 18776;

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

        internal int clientPlayerNumber;
        internal int clientPlayerCount;
        internal bool clientAdminMode;
        internal bool AdminActive => NetworkServer.active ? AdminMode.Value : clientAdminMode;
        internal int clientPendingGive;
        internal int clientPendingDrop;
        internal int version;

        private readonly Dictionary<NetworkUser, PlayerVault> vaults = new Dictionary<NetworkUser, PlayerVault>();
        private PlayerVault shared = new PlayerVault();
        private float lastExitBlockedMessage = -100f;
        private static readonly Dictionary<PickupIndex, Sprite> iconCache = new Dictionary<PickupIndex, Sprite>();
        private static readonly MethodInfo getOptionsFromPickupState = AccessTools.Method(typeof(PickupPickerController), "GetOptionsFromPickupState", new[] { typeof(UniquePickup) });
        internal static readonly FieldInfo submenuObjectField = AccessTools.Field(typeof(PauseScreenController), "submenuObject");
        private static readonly FieldInfo pickerOptionsField = AccessTools.Field(typeof(PickupPickerController), "options");
        private static readonly FieldInfo pickerSourceField = AccessTools.Field(typeof(PickupPickerController), "pickupThatGeneratedOptions");
        private readonly Dictionary<int, int> nextRecipient = new Dictionary<int, int>();
        internal readonly List<VaultEntry> clientEntries = new List<VaultEntry>();
        internal readonly List<VaultEntry> clientShared = new List<VaultEntry>();
        internal readonly Dictionary<int, int> clientPositions = new Dictionary<int, int>();
        internal readonly Dictionary<int, int> clientProgress = new Dictionary<int, int>();
        internal string clientStatus = "";
        internal readonly List<QueueSlot> queue = new List<QueueSlot>();
        private static readonly Dictionary<int, string> runtimeTierNames = new Dictionary<int, string>();
        private static List<PickupIndex> catalog;
        private readonly List<GameObject> pending = new List<GameObject>();
        private readonly HashSet<GameObject> pendingSet = new HashSet<GameObject>();
        private readonly Dictionary<PickupIndex, int> ignoreDrops = new Dictionary<PickupIndex, int>();
        private float nextCollectTime;
        private float nextGiveTime;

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
            CommandQueueConfig = Config.Bind("CommandQueue", "Queue", "",
                "Очередь предметов для Артефакта Команды (внутренние имена через запятую, Имя*N — стак).");
            CommandQueueLoop = Config.Bind("CommandQueue", "Loop", false, "Зациклить очередь: после последнего стака начинать сначала.");
            AdminMode = Config.Bind("Admin", "AdminMode", false, "Админ-режим для тестов (только хост): спавн любых предметов, телепорт заблокирован. Сам выключается в конце забега.");
            // Run start and end both reset all vault state, so items never carry over from one run
            // into the next.
            Run.onRunStartGlobal += OnRunStart;
            Run.onRunDestroyGlobal += OnRunDestroy;
            Stage.onStageStartGlobal += OnStageStart;
            // The saved queue is parsed only after the game finishes loading, because
            // PickupCatalog.FindPickupIndex needs the catalogs to be filled first.
            RoR2Application.onLoad += LoadQueue;
            var harmony = new Harmony(PluginGuid);
            harmony.Patch(AccessTools.Method(typeof(GenericPickupController), "Start"),
                postfix: new HarmonyMethod(typeof(ItemVaultPlugin), nameof(PickupStartPostfix)));
            harmony.Patch(AccessTools.Method(typeof(PickupDropletController), "CreateCommandCube"),
                prefix: new HarmonyMethod(typeof(ItemVaultPlugin), nameof(CommandCubePrefix)));
            harmony.Patch(AccessTools.Method(typeof(PauseScreenController), "Awake"),
                postfix: new HarmonyMethod(typeof(ItemVaultPlugin), nameof(PauseAwakePostfix)));
            harmony.Patch(AccessTools.Method(typeof(SceneExitController), "Begin"),
                prefix: new HarmonyMethod(typeof(ItemVaultPlugin), nameof(SceneExitBeginPrefix)));
            Logger.LogInfo("ItemVault 1.2.0 loaded");
        }

        // ------------------------------------------------------------------
        // run lifecycle / network handlers
        // ------------------------------------------------------------------

        private void OnRunStart(Run run)
        {
            ResetState();
            RegisterHandlers();
        }

        private void OnRunDestroy(Run run)
        {
            ResetState();
            // Admin mode lasts only for one run: ending the run switches it off and writes false
            // back to the config, so the next run starts without the exit block.
            if (AdminMode.Value)
            {
                AdminMode.Value = false;
            }
        }

        internal void EnableAdminMode()
        {
            if (!NetworkServer.active || AdminMode.Value)
            {
                return;
            }
            AdminMode.Value = true;
            // Marking the shared vault dirty makes Update send a sync to every player, so all
            // clients learn about the new admin flag.
            shared.dirty = true;
            Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ff6060>ItemVault: хост включил админ-режим. Переход на следующую локацию заблокирован до конца забега.</color>" });
        }

        private void ResetState()
        {
            vaults.Clear();
            // The shared vault is replaced with a new object, not cleared, so its dirty flag and
            // entries both start fresh.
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
            // Bumping version tells the panel that client-side data changed and must be redrawn.
            version++;
        }

        private void OnStageStart(Stage stage)
        {
            // Drops marked to be ignored are cleared at each stage start, so a count left over
            // from a droplet that never landed cannot make a later real drop of the same pickup be
            // skipped.
            ignoreDrops.Clear();
            // Handlers are registered again on every stage, because the server or client object
            // may have been recreated since the run started; registering again replaces the
            // earlier handler for the same id.
            RegisterHandlers();
            // Each stage the local queue is sent again, so the host has it even if this client
            // connected after the run began.
            SendQueue();
        }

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

        private static NetworkClient Client
        {
            get
            {
                NetworkClient client = NetworkManager.singleton != null ? NetworkManager.singleton.client : null;
                // Returns null unless the client is connected, so callers never send on a dead
                // connection.
                return client != null && client.isConnected ? client : null;
            }
        }

        internal void SendAction(byte action, int entryId, PickupIndex pickup)
        {
            SendAction(action, entryId, pickup, 1);
        }

        internal static int ClickAmount()
        {
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            // Holding both modifiers gives 1000. That is the same cap the server clamps to, so one
            // click can never go over it.
            if (shift && ctrl) return 1000;
            if (ctrl) return 100;
            if (shift) return 10;
            return 1;
        }

        internal void SendAction(byte action, int entryId, PickupIndex pickup, int amount)
        {
            NetworkClient client = Client;
            if (client == null)
            {
                // Without a connection the action is dropped, and only the local status is set.
                // Raising version makes the panel show the message.
                clientStatus = "Нет соединения с хостом.";
                version++;
                return;
            }
            client.Send(MsgVaultAction, new VaultActionMessage { action = action, entryId = entryId, pickup = pickup.value, amount = amount });
        }

        internal void SendQueue()
        {
            NetworkClient client = Client;
            if (client == null || Run.instance == null)
            {
                return;
            }
            var msg = new QueueSyncMessage { loop = CommandQueueLoop.Value };
            foreach (QueueSlot slot in queue)
            {
                // Each slot is copied, so later edits to the local queue do not change a message
                // that is still being serialized.
                msg.queue.Add(new QueueSlot { pickup = slot.pickup, count = slot.count });
            }
            client.Send(MsgQueueSync, msg);
        }

        private void OnClientSync(NetworkMessage netMsg)
        {
            VaultSyncMessage sync = netMsg.ReadMessage<VaultSyncMessage>();
            clientEntries.Clear();
            clientEntries.AddRange(sync.entries);
            clientShared.Clear();
            clientShared.AddRange(sync.shared);
            clientPositions.Clear();
            clientProgress.Clear();
            foreach (KeyValuePair<int, int> pair in sync.positions)
            {
                clientPositions[pair.Key] = pair.Value;
            }
            foreach (KeyValuePair<int, int> pair in sync.progress)
            {
                clientProgress[pair.Key] = pair.Value;
            }
            // An empty status does not replace the last message, so a message stays on screen
            // across later syncs that carry no news.
            if (!string.IsNullOrEmpty(sync.status))
            {
                clientStatus = sync.status;
            }
            clientPlayerNumber = sync.playerNumber;
            clientPlayerCount = sync.playerCount;
            clientAdminMode = sync.adminMode;
            clientPendingGive = sync.pendingGive;
            clientPendingDrop = sync.pendingDrop;
            // The host's copy of the queue takes over only when it differs, so the config is not
            // rewritten on every sync. When queueKnown is false, the host has not heard this
            // client's queue yet and the local one is kept.
            if (sync.queueKnown && !SameQueue(sync.queue))
            {
                queue.Clear();
                queue.AddRange(sync.queue);
                SaveQueue();
            }
            version++;
        }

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
        /// Finds the sender's vault by matching the connection against each NetworkUser, and
        /// creates a vault if needed. Returns null when no user owns the connection.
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

        private PlayerVault GetVault(NetworkUser user)
        {
            if (!vaults.TryGetValue(user, out PlayerVault vault))
            {
                // Vaults are made lazily, and the owner is recorded so later syncs and drops can
                // reach the right player.
                vault = new PlayerVault { owner = user };
                vaults[user] = vault;
            }
            return vault;
        }

        private void OnServerQueueSync(NetworkMessage netMsg)
        {
            QueueSyncMessage msg = netMsg.ReadMessage<QueueSyncMessage>();
            PlayerVault vault = VaultFromConnection(netMsg.conn);
            if (vault == null)
            {
                return;
            }
            vault.queue.Clear();
            vault.queue.AddRange(msg.queue);
            vault.loop = msg.loop;
            // queueKnown separates an empty queue the client sent on purpose from a queue the
            // server has never received.
            vault.queueKnown = true;
            vault.dirty = true;
        }

        private void OnServerAction(NetworkMessage netMsg)
        {
            VaultActionMessage msg = netMsg.ReadMessage<VaultActionMessage>();
            PlayerVault vault = VaultFromConnection(netMsg.conn);
            if (vault == null || Run.instance == null)
            {
                return;
            }
            // Every amount is clamped to 1..1000 before use, so zero, negative or very large
            // requests still act on at least one unit and at most 1000.
            int amount = Mathf.Clamp(msg.amount, 1, 1000);
            switch (msg.action)
            {
                case 1:
                    {
                        VaultEntry entry = vault.Find(msg.entryId);
                        // Take ignores choice entries; those must be resolved first through action
                        // 3.
                        if (entry != null && !entry.IsChoice)
                        {
                            vault.status = vault.TakeMany(entry, amount);
                        }
                        break;
                    }
                case 2:
                    vault.status = vault.TakeAllItems();
                    break;
                case 3:
                    {
                        VaultEntry entry = vault.Find(msg.entryId);
                        var picked = new PickupIndex(msg.pickup);
                        // The chosen pickup must be one of the options stored on this entry, so a
                        // client cannot turn a choice into an item it was not offered.
                        if (entry != null && entry.IsChoice && Array.IndexOf(entry.options, picked) >= 0)
                        {
                            // Each unit of a stacked choice is turned into the same picked item.
                            // For example, a stack of 3 with amount 10 gives take = 3.
                            int take = Math.Min(amount, entry.count);
                            for (int i = 0; i < take; i++)
                            {
                                vault.RemoveOne(entry);
                                vault.Add(picked);
                            }
                            PickupDef def = PickupCatalog.GetPickupDef(picked);
                            vault.status = def != null ? "Выбрано: " + DisplayName(def) + " x" + take : "";
                        }
                        break;
                    }
                case 4:
                    {
                        int found = CollectAllOnMap();
                        vault.status = "Найдено на карте: " + found + ". Собираю по " + CollectPerTick.Value + " каждые " + CollectInterval.Value + " с.";
                        break;
                    }
                case 5:
                    vault.status = AdminSpawn(vault, new PickupIndex(msg.pickup), amount);
                    break;
                case 6:
                    {
                        VaultEntry entry = vault.Find(msg.entryId);
                        if (entry != null)
                        {
                            int move = Math.Min(amount, entry.count);
                            for (int i = 0; i < move; i++)
                            {
                                // The whole entry, choice options included, is copied to the
                                // shared vault before the unit is removed, so nothing is lost
                                // between the two steps.
                                shared.AddUnit(entry);
                                vault.RemoveOne(entry);
                            }
                            vault.status = "Отправлено в общий инвентарь: " + move;
                        }
                        break;
                    }
                case 7:
                    {
                        VaultEntry entry = shared.Find(msg.entryId);
                        if (entry != null)
                        {
                            int move = Math.Min(amount, entry.count);
                            for (int i = 0; i < move; i++)
                            {
                                vault.AddUnit(entry);
                                shared.RemoveOne(entry);
                            }
                            vault.status = "Забрано из общего инвентаря: " + move;
                        }
                        break;
                    }
                case 9:
                    {
                        VaultEntry entry = vault.Find(msg.entryId);
                        if (entry != null)
                        {
                            int move = Math.Min(amount, entry.count);
                            for (int i = 0; i < move; i++)
                            {
                                // Drops are queued and thrown later by DropTick, a few per give
                                // interval, not all at once.
                                vault.EnqueueDrop(entry.pickup);
                                vault.RemoveOne(entry);
                            }
                            vault.status = "Выбрасывается на землю: " + move;
                        }
                        break;
                    }
                case 10:
                    {
                        VaultEntry entry = vault.Find(msg.entryId);
                        if (entry != null)
                        {
                            int move = Math.Min(amount, entry.count);
                            for (int i = 0; i < move; i++)
                            {
                                vault.RemoveOne(entry);
                            }
                            vault.status = "Удалено: " + move;
                        }
                        break;
                    }
                case 8:
                    // When the host has never received this player's queue, it is reported as
                    // empty, even if the client has one saved.
                    vault.status = !vault.queueKnown || vault.queue.Count == 0 ? "Очередь Команды пуста." : "Выдано по очереди: " + vault.ApplyQueue();
                    break;
            }
            // Every action marks the vault dirty, unknown action codes included, so the client
            // always gets a sync back with the result.
            vault.dirty = true;
        }

        private void SendSync(PlayerVault vault, int number, int count)
        {
            NetworkUser user = vault.owner;
            if (user == null || user.connectionToClient == null)
            {
                return;
            }
            user.connectionToClient.Send(MsgVaultSync, new VaultSyncMessage
            {
                status = vault.status,
                playerNumber = number,
                playerCount = count,
                adminMode = AdminMode.Value,
                pendingGive = vault.pendingGive,
                pendingDrop = vault.PendingDrop,
                entries = vault.entries,
                shared = shared.entries,
                queueKnown = vault.queueKnown,
                queue = vault.queue,
                positions = vault.positions,
                progress = vault.progress
            });
            // Status is sent once and then cleared, so the next sync does not repeat it. Clients
            // keep showing it because empty status is ignored.
            vault.status = "";
            vault.dirty = false;
        }

        /// <summary>
        /// Only users with a master count as players. The order of this list sets the player
        /// numbers and the round-robin order.
        /// </summary>
        private static List<NetworkUser> PlayerTable()
        {
            var list = new List<NetworkUser>();
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user != null && user.master != null)
                {
                    list.Add(user);
                }
            }
            return list;
        }

        private PlayerVault NextRecipient(int key)
        {
            List<NetworkUser> players = PlayerTable();
            if (players.Count == 0)
            {
                return null;
            }
            // The stored index is taken modulo the current count, so players joining or leaving
            // never push it out of range. For example, with index 3 and 2 players it gives player
            // 1.
            int index = GetOrZero(nextRecipient, key) % players.Count;
            NetworkUser user = players[index];
            // Each sort key keeps its own pointer, so items are handed out in turn within each
            // tier. Two players get alternate white items, and alternate green items on their own.
            nextRecipient[key] = (index + 1) % players.Count;
            return GetVault(user);
        }

        // ------------------------------------------------------------------
        // collection
        // ------------------------------------------------------------------

        private void Enqueue(GameObject go)
        {
            // The HashSet blocks duplicate queue entries when a pickup is found by both the Start
            // hook and a map scan.
            if (go != null && pendingSet.Add(go))
            {
                pending.Add(go);
            }
        }

        private void Update()
        {
            // Only the host collects; on clients or outside a run the queue is emptied, so no
            // stale objects are kept.
            if (!NetworkServer.active || Run.instance == null)
            {
                pending.Clear();
                pendingSet.Clear();
                return;
            }
            if (pending.Count > 0 && Time.unscaledTime >= nextCollectTime)
            {
                // Intervals have a floor of 0.05 s, and per-tick counts a floor of 1, so a zero or
                // negative config value cannot stall or flood the loop.
                nextCollectTime = Time.unscaledTime + Mathf.Max(0.05f, CollectInterval.Value);
                int done = 0;
                int limit = Mathf.Max(1, CollectPerTick.Value);
                while (pending.Count > 0 && done < limit)
                {
                    GameObject go = pending[0];
                    pending.RemoveAt(0);
                    pendingSet.Remove(go);
                    // A queued object can be destroyed before its turn, for example when a player
                    // picks it up. Unity's null check catches this, and the slot does not use up
                    // budget.
                    if (go == null)
                    {
                        continue;
                    }
                    if (TryCollect(go))
                    {
                        // Only successful collections count against the limit, so skipped pickups
                        // do not slow down real ones.
                        done++;
                    }
                }
            }
            if (Time.unscaledTime >= nextGiveTime)
            {
                nextGiveTime = Time.unscaledTime + Mathf.Max(0.05f, GiveInterval.Value);
                int budget = Mathf.Max(1, GivePerTick.Value);
                // The same budget is used separately for giving and for dropping in each vault.
                foreach (PlayerVault vault in vaults.Values)
                {
                    if (vault.HasPendingGive)
                    {
                        vault.GiveTick(budget);
                    }
                    if (vault.PendingDrop > 0)
                    {
                        DropTick(vault, budget);
                    }
                }
            }
            List<NetworkUser> players = PlayerTable();
            for (int i = 0; i < players.Count; i++)
            {
                PlayerVault vault = GetVault(players[i]);
                // When the shared vault changed, every player gets a sync because each message
                // carries the shared list. The flag is cleared only after the loop so that all of
                // them receive it.
                if (vault.dirty || shared.dirty)
                {
                    SendSync(vault, i + 1, players.Count);
                }
            }
            shared.dirty = false;
        }

        private void DropTick(PlayerVault vault, int budget)
        {
            CharacterBody body = vault.owner != null && vault.owner.master != null ? vault.owner.master.GetBody() : null;
            // With no living body nothing is thrown, and the drops stay queued until the player
            // respawns.
            if (body == null)
            {
                return;
            }
            Vector3 aim = body.inputBank != null ? body.inputBank.aimDirection : body.transform.forward;
            aim.y = 0f;
            // The aim is flattened to the ground plane. When it is nearly vertical there is no
            // direction left, so it falls back to world forward.
            aim = aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward;
            foreach (PickupIndex index in vault.TakeDrops(budget))
            {
                // Each thrown droplet adds one to the ignore count for its pickup, so the pickup
                // it lands as is not collected straight back into a vault.
                ignoreDrops[index] = GetOrZero(ignoreDrops, index) + 1;
                Vector3 velocity = Quaternion.Euler(0f, UnityEngine.Random.Range(-35f, 35f), 0f) * aim * 8f + Vector3.up * 15f;
                PickupDropletController.CreatePickupDroplet(index, body.corePosition + Vector3.up * 1.5f, velocity);
            }
        }

        /// <summary>
        /// Uses up one ignore credit for this pickup when there is one. Returns true only when a
        /// credit existed.
        /// </summary>
        private bool ConsumeIgnoredDrop(PickupIndex index)
        {
            int left = GetOrZero(ignoreDrops, index);
            if (left <= 0)
            {
                return false;
            }
            if (left == 1)
            {
                ignoreDrops.Remove(index);
            }
            else
            {
                ignoreDrops[index] = left - 1;
            }
            return true;
        }

        private static bool SceneExitBeginPrefix()
        {
            // Returning true lets the game's own stage exit run; only the host in admin mode
            // blocks it.
            if (!NetworkServer.active || Instance == null || !AdminMode.Value)
            {
                return true;
            }
            // The chat notice is sent at most once every 3 seconds, because Begin can be called
            // over and over while players stand in an exit.
            if (Time.unscaledTime - Instance.lastExitBlockedMessage > 3f)
            {
                Instance.lastExitBlockedMessage = Time.unscaledTime;
                Chat.SendBroadcastChat(new Chat.SimpleChatMessage { baseToken = "<color=#ff6060>ItemVault: админ-режим — переход на следующую локацию заблокирован.</color>" });
            }
            return false;
        }

        private bool TryCollect(GameObject go)
        {
            GenericPickupController controller = go.GetComponent<GenericPickupController>();
            if (controller != null)
            {
                UniquePickup pickup = controller.pickup;
                // Temporary and rental pickups are left on the ground.
                if (!pickup.isValid || pickup.isTempItem || pickup.isRental)
                {
                    return false;
                }
                PickupDef def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
                if (def == null || !ShouldCollect(def))
                {
                    return false;
                }
                PlayerVault vault = NextRecipient(SortKey(def));
                if (vault == null)
                {
                    return false;
                }
                vault.Add(pickup.pickupIndex);
                NetworkServer.Destroy(go);
                return true;
            }
            PickupPickerController picker = go.GetComponent<PickupPickerController>();
            if (picker != null)
            {
                // The private source field is read by reflection. When it is null, the picker did
                // not come from a pickup and is not collected.
                var source = (UniquePickup?)pickerSourceField.GetValue(picker);
                PickupPickerController.Option[] options = (PickupPickerController.Option[])pickerOptionsField.GetValue(picker);
                // The Command picker is destroyed only when its choice was stored; otherwise it
                // stays in the world so the player can still use it.
                if (source == null || !HandleCommandChoice(source.Value, options))
                {
                    return false;
                }
                NetworkServer.Destroy(go);
                return true;
            }
            return false;
        }

        internal int CollectAllOnMap()
        {
            // Returns only the number of objects newly queued; objects already waiting are not
            // counted again.
            int before = pending.Count;
            foreach (GenericPickupController controller in FindObjectsOfType<GenericPickupController>())
            {
                Enqueue(controller.gameObject);
            }
            foreach (PickupPickerController picker in FindObjectsOfType<PickupPickerController>())
            {
                // Only pickers that were made from a pickup are queued; other pickers have no
                // source and are left alone.
                if (pickerSourceField.GetValue(picker) != null)
                {
                    Enqueue(picker.gameObject);
                }
            }
            return pending.Count - before;
        }

        private string AdminSpawn(PlayerVault vault, PickupIndex index, int amount)
        {
            // The admin flag is checked again on the server, so a client that still thinks admin
            // mode is on cannot spawn items.
            if (!AdminMode.Value)
            {
                return "Админ-режим выключен у хоста.";
            }
            PickupDef def = PickupCatalog.GetPickupDef(index);
            // A stack of more than one goes straight into the vault. A single item is spawned as a
            // droplet in front of the player.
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
            PickupDropletController.CreatePickupDroplet(index, body.corePosition + Vector3.up * 1.5f, aim.normalized * 8f + Vector3.up * 15f);
            return "Заспавнено: " + DisplayName(def);
        }

        private static void PickupStartPostfix(GenericPickupController __instance)
        {
            if (!NetworkServer.active || Instance == null || Run.instance == null)
            {
                return;
            }
            // A ConsumeIgnoredDrop call here uses up the credit even when collecting is off, so a
            // credit never outlives its own droplet.
            if (Instance.ConsumeIgnoredDrop(__instance.pickup.pickupIndex) || !Enabled.Value)
            {
                return;
            }
            Instance.Enqueue(__instance.gameObject);
        }

        /// <summary>
        /// Returning false skips the game's cube creation, because the choice has been stored in a
        /// vault instead.
        /// </summary>
        private static bool CommandCubePrefix(GenericPickupController.CreatePickupInfo ___createPickupInfo)
        {
            if (!NetworkServer.active || Instance == null || Run.instance == null)
            {
                return true;
            }
            UniquePickup pickup = ___createPickupInfo.pickup;
            if (Instance.ConsumeIgnoredDrop(pickup.pickupIndex) || !Enabled.Value || !CollectCommand.Value)
            {
                return true;
            }
            // The game's own private method builds the option list, so the stored choices match
            // what the cube would have offered.
            var opts = (PickupPickerController.Option[])getOptionsFromPickupState.Invoke(null, new object[] { pickup });
            return !Instance.HandleCommandChoice(pickup, opts);
        }

        // ------------------------------------------------------------------
        // command artifact choices
        // ------------------------------------------------------------------

        private bool HandleCommandChoice(UniquePickup pickup, PickupPickerController.Option[] opts)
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
            var indices = new List<PickupIndex>();
            foreach (PickupPickerController.Option o in opts)
            {
                if (o.available && o.pickup.pickupIndex != PickupIndex.none)
                {
                    indices.Add(o.pickup.pickupIndex);
                }
            }
            if (indices.Count == 0)
            {
                return false;
            }
            PlayerVault vault = NextRecipient(SortKey(def));
            if (vault == null)
            {
                return false;
            }
            // A queued item that is among the offered options is given at once, skipping the
            // stored choice.
            PickupIndex queued = vault.NextFromQueue(indices);
            if (queued != PickupIndex.none)
            {
                vault.GiveDirect(queued);
            }
            else
            {
                vault.AddChoice(pickup.pickupIndex, indices.ToArray());
            }
            return true;
        }

        private static bool ShouldCollect(PickupDef def)
        {
            // Anything with a coin value is never collected.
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
                bool voidTier = tier == ItemTier.VoidTier1 || tier == ItemTier.VoidTier2 || tier == ItemTier.VoidTier3 || tier == ItemTier.VoidBoss;
                // Void items are checked through the item tier, because lunar items were already
                // handled just above.
                return !voidTier || CollectVoid.Value;
            }
            // Pickups that are neither an item nor equipment are never collected.
            return def.equipmentIndex != EquipmentIndex.None && CollectEquipment.Value;
        }

        // ------------------------------------------------------------------
        // command queue
        // ------------------------------------------------------------------

        internal static int SlotKey(QueueSlot slot)
        {
            return PickupKey(slot.pickup);
        }

        internal static int PickupKey(PickupIndex index)
        {
            PickupDef def = PickupCatalog.GetPickupDef(index);
            // 50 is the same key SortKey gives NoTier, so unknown pickups are grouped with
            // untiered items.
            return def != null ? SortKey(def) : 50;
        }

        internal List<int> SlotsForKey(int key)
        {
            var list = new List<int>();
            for (int i = 0; i < queue.Count; i++)
            {
                if (SlotKey(queue[i]) == key)
                {
                    list.Add(i);
                }
            }
            return list;
        }

        internal static int GetOrZero<TKey>(Dictionary<TKey, int> dict, TKey key)
        {
            return dict.TryGetValue(key, out int value) ? value : 0;
        }

        internal void QueueAdd(PickupIndex index, int amount)
        {
            // Adding a pickup already in the queue grows its existing slot, so each pickup appears
            // in the queue only once.
            QueueSlot existing = queue.Find(s => s.pickup == index);
            if (existing != null)
            {
                existing.count += amount;
            }
            else
            {
                queue.Add(new QueueSlot { pickup = index, count = amount });
            }
            QueueChanged();
        }

        internal void QueueRemove(int i, int amount)
        {
            QueueSlot slot = queue[i];
            slot.count -= amount;
            // When a slot's count reaches zero or below, the slot is removed, so the queue never
            // holds empty slots.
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

        internal void QueueChanged()
        {
            // Every edit is saved to config, sent to the host and marked for redraw, so the three
            // never drift apart.
            SaveQueue();
            SendQueue();
            version++;
        }

        private void SaveQueue()
        {
            var parts = new List<string>();
            foreach (QueueSlot slot in queue)
            {
                PickupDef def = PickupCatalog.GetPickupDef(slot.pickup);
                if (def != null)
                {
                    // Stored as internalName, or internalName*count when the count is above 1. For
                    // example, 3 of one item becomes "Name*3".
                    parts.Add(slot.count > 1 ? def.internalName + "*" + slot.count : def.internalName);
                }
            }
            CommandQueueConfig.Value = string.Join(",", parts.ToArray());
        }

        private void LoadQueue()
        {
            queue.Clear();
            foreach (string raw in CommandQueueConfig.Value.Split(','))
            {
                string name = raw.Trim();
                int count = 1;
                int star = name.IndexOf('*');
                if (star >= 0)
                {
                    // A missing, non-numeric or non-positive count after '*' falls back to 1.
                    if (!int.TryParse(name.Substring(star + 1), out count) || count < 1)
                    {
                        count = 1;
                    }
                    name = name.Substring(0, star);
                }
                if (name.Length == 0)
                {
                    continue;
                }
                PickupIndex index = PickupCatalog.FindPickupIndex(name);
                // Names that are not in the catalog are skipped without a message.
                if (index == PickupIndex.none)
                {
                    continue;
                }
                // Repeated names are merged. For example, "A,A*2" loads as one slot with count 3.
                QueueSlot existing = queue.Find(s => s.pickup == index);
                if (existing != null)
                {
                    existing.count += count;
                }
                else
                {
                    queue.Add(new QueueSlot { pickup = index, count = count });
                }
            }
            version++;
        }

        // ------------------------------------------------------------------
        // shared catalog and pickup info helpers
        // ------------------------------------------------------------------

        internal static List<PickupIndex> GetCatalog()
        {
            // Built once and kept for the whole process. The catalogs are assumed to stay fixed
            // after loading.
            if (catalog != null)
            {
                return catalog;
            }
            var defs = new List<PickupDef>();
            foreach (PickupDef def in PickupCatalog.allPickups)
            {
                if (def.itemIndex != ItemIndex.None)
                {
                    ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                    if (item != null && item.inDroppableTier && !item.hidden)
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
            // Sorted by section key first, then by localized name, so the list follows the current
            // language.
            defs.Sort((a, b) =>
            {
                int key = SortKey(a).CompareTo(SortKey(b));
                return key != 0 ? key : string.Compare(DisplayName(a), DisplayName(b), StringComparison.Ordinal);
            });
            catalog = new List<PickupIndex>();
            foreach (PickupDef def in defs)
            {
                catalog.Add(def.pickupIndex);
            }
            return catalog;
        }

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
                default:
                    return runtimeTierNames.TryGetValue(sortKey, out string name) ? name : "Прочие";
            }
        }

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
                case ItemTier.Goobo: return 10;
                case ItemTier.Woobo: return 11;
                case ItemTier.BossTemplate: return 12;
                case ItemTier.AssignedAtRuntime: return 13;
                case ItemTier.NoTier: return 50;
                default:
                    // Tiers the game does not list get keys 60..99, taken from the tier value
                    // minus 1000 and clamped. For example, tier 1003 gives key 63. Out-of-range
                    // tiers share key 60 or 99.
                    int key = 60 + Mathf.Clamp((int)def.itemTier - 1000, 0, 39);
                    if (!runtimeTierNames.ContainsKey(key))
                    {
                        ItemTierDef tierDef = ItemTierCatalog.GetItemTierDef(def.itemTier);
                        string tierName = tierDef != null ? tierDef.name : "";
                        tierName = tierName.Replace("TierDef", "").Replace("Def", "").Trim();
                        // The section name is stored the first time its key is seen, so
                        // SectionName can show it later. Two tiers clamped to the same key share
                        // the first name.
                        runtimeTierNames[key] = tierName.Length > 0 ? "Особые: " + tierName : "Прочие (" + (int)def.itemTier + ")";
                    }
                    return key;
            }
        }

        internal static string DisplayName(PickupDef def)
        {
            return Language.GetString(def.nameToken);
        }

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

        internal static Sprite GetIcon(PickupIndex index)
        {
            // A cached null is looked up again, so an icon that failed to load is tried once more
            // on the next call.
            if (iconCache.TryGetValue(index, out Sprite cached) && cached != null)
            {
                return cached;
            }
            PickupDef def = PickupCatalog.GetPickupDef(index);
            if (def == null)
            {
                return null;
            }
            Sprite result = def.iconSprite;
            if (result == null)
            {
                // Loading falls back in order: the pickup's sprite, its addressable reference,
                // then the item or equipment icon.
                result = LoadSprite(def.iconSpriteReference);
            }
            if (result == null && def.itemIndex != ItemIndex.None)
            {
                ItemDef item = ItemCatalog.GetItemDef(def.itemIndex);
                if (item != null)
                {
                    result = item.pickupIconSprite != null ? item.pickupIconSprite : LoadSprite(item.pickupIconSpriteReference);
                }
            }
            if (result == null && def.equipmentIndex != EquipmentIndex.None)
            {
                EquipmentDef equipment = EquipmentCatalog.GetEquipmentDef(def.equipmentIndex);
                if (equipment != null)
                {
                    result = equipment.pickupIconSprite != null ? equipment.pickupIconSprite : LoadSprite(equipment.pickupIconSpriteReference);
                }
            }
            iconCache[index] = result;
            return result;
        }

        private static Sprite LoadSprite(AssetReferenceT<Sprite> reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid())
            {
                return null;
            }
            try
            {
                // WaitForCompletion blocks the main thread until the sprite has loaded. Caching
                // keeps this to once per pickup.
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

        // ------------------------------------------------------------------
        // pause menu button
        // ------------------------------------------------------------------

        private static void PauseAwakePostfix(PauseScreenController __instance)
        {
            // A failure here is logged, not thrown, so the pause menu still opens.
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

        internal static GameObject CloneMenuButton(GameObject template, Transform parent, string label, UnityAction onClick)
        {
            GameObject clone = UnityEngine.Object.Instantiate(template, parent);
            foreach (LanguageTextMeshController language in clone.GetComponentsInChildren<LanguageTextMeshController>(true))
            {
                // The game's language controllers are removed, or they would overwrite the custom
                // label with the template's text.
                UnityEngine.Object.DestroyImmediate(language);
            }
            foreach (TextMeshProUGUI tmp in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                tmp.text = label;
            }
            var button = clone.GetComponent<Button>();
            if (button != null)
            {
                // A fresh click event is created so the clone does not keep the exit button's
                // listeners as well.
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
            GameObject button = CloneMenuButton(exitButton, exitButton.transform.parent, "Хранилище", () => VaultPanel.Open(pause));
            button.name = "ItemVaultButton";
            // The new button takes the exit button's sibling index, which places it just above
            // Exit in the menu.
            button.transform.SetSiblingIndex(exitButton.transform.GetSiblingIndex());
        }
    }
}

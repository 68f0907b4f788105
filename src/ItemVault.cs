/*
 * Keeps a per-player store of pickups and hands them out in batches. Plain entries merge by exact
 * pickup, and chest-choice entries merge by source key and option set. Taking an item puts it into
 * a give queue that GiveTick drains within a budget, and drops wait in a separate queue that
 * TakeDrops drains. A user-ordered queue of pickups with counts resolves choice entries: in normal
 * mode it uses up its slots, and in loop mode it cycles through them using the positions and
 * progress kept per key. Every change sets dirty, and the three message classes write and read
 * vault state, client actions and the queue in fixed field orders that Serialize and Deserialize
 * must keep identical.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace ItemVault
{
    /// <summary>
    /// One stack in a vault: pickup and count. When options is non-null, the entry is a choice:
    /// pickup is the source, options are the candidates, and count is how many choices are still
    /// unresolved.
    /// </summary>
    internal class VaultEntry
    {
        public int id;
        public PickupIndex pickup;
        public int count;
        public PickupIndex[] options;

        public bool IsChoice
        {
            get { return options != null; }
        }
    }

    /// <summary>
    /// A pickup with a repeat count, used both for batched gives and for the user's choice queue.
    /// </summary>
    internal class QueueSlot
    {
        public PickupIndex pickup;
        public int count;
    }

    internal class PlayerVault
    {
        public readonly List<VaultEntry> entries = new List<VaultEntry>();
        /// <summary>
        /// Only ever increases, so an id stays unique within this vault even after its entry is
        /// removed.
        /// </summary>
        private int nextId = 1;
        public readonly List<QueueSlot> queue = new List<QueueSlot>();
        /// <summary>
        /// Keyed by the SortKey of a choice's first option. The value indexes the slot list
        /// returned by SlotsForKey, not the queue itself.
        /// </summary>
        public readonly Dictionary<int, int> positions = new Dictionary<int, int>();
        /// <summary>
        /// In loop mode, how many times the slot under the cursor has already been handed out for
        /// that key.
        /// </summary>
        public readonly Dictionary<int, int> progress = new Dictionary<int, int>();
        /// <summary>
        /// Starts true so the first state counts as changed. Every mutation sets it, and nothing in
        /// this class clears it.
        /// </summary>
        public bool dirty = true;
        public string status = "";
        public NetworkUser owner;
        public string key;
        public bool queueKnown;
        public bool loop;
        /// <summary>
        /// Total units still in giveQueue. EnqueueGive and GiveTick keep it in step.
        /// </summary>
        public int pendingGive;
        private readonly List<QueueSlot> giveQueue = new List<QueueSlot>();

        // Выдача предметов откладывается и идёт пачками в GiveTick.
        public void EnqueueGive(PickupIndex index)
        {
            // Only the last slot is compared, so gives of A, A, B, A become slots A×2, B×1, A×1,
            // which keeps their order.
            QueueSlot last = giveQueue.Count > 0 ? giveQueue[giveQueue.Count - 1] : null;
            if (last != null && last.pickup == index)
            {
                last.count++;
            }
            else
            {
                QueueSlot slot = new QueueSlot();
                slot.pickup = index;
                slot.count = 1;
                giveQueue.Add(slot);
            }
            pendingGive++;
            dirty = true;
        }

        /// <summary>
        /// Hands out up to budget units from the front of giveQueue. Example: budget 5 with A×3,
        /// B×4 gives all of A and removes that slot, then gives 2 of B and leaves B×2, with
        /// pendingGive down by 5. With no inventory nothing changes and the queue waits.
        /// </summary>
        public void GiveTick(int budget)
        {
            Inventory inv = Inventory;
            if (inv == null)
            {
                return;
            }

            while (budget > 0 && giveQueue.Count > 0)
            {
                QueueSlot slot = giveQueue[0];
                int take = Math.Min(budget, slot.count);

                PickupDef def = PickupCatalog.GetPickupDef(slot.pickup);
                if (def != null && def.itemIndex != ItemIndex.None)
                {
                    inv.GiveItemPermanent(def.itemIndex, take);
                }

                // Units whose pickup is not an item are still subtracted and dropped, so they
                // cannot block the queue.
                slot.count -= take;
                if (slot.count <= 0)
                {
                    giveQueue.RemoveAt(0);
                }

                budget -= take;
                pendingGive -= take;
            }

            dirty = true;
        }

        public bool HasPendingGive
        {
            get { return giveQueue.Count > 0; }
        }

        public int PendingDrop
        {
            get { return dropQueue.Count; }
        }

        private readonly List<PickupIndex> dropQueue = new List<PickupIndex>();

        public void EnqueueDrop(PickupIndex index)
        {
            dropQueue.Add(index);
            dirty = true;
        }

        /// <summary>
        /// Removes and returns up to budget pickups from the front, in order. A budget larger than
        /// the queue returns everything; a budget of zero returns an empty list and leaves dirty
        /// alone.
        /// </summary>
        public List<PickupIndex> TakeDrops(int budget)
        {
            int take = Math.Min(budget, dropQueue.Count);
            List<PickupIndex> res = dropQueue.GetRange(0, take);
            dropQueue.RemoveRange(0, take);
            if (take > 0)
            {
                dirty = true;
            }
            return res;
        }

        /// <summary>
        /// Plain entries with the same pickup share one stack. Choice entries are skipped even if
        /// their source matches. Returns the entry so GiveDirect can take from it right away.
        /// </summary>
        public VaultEntry Add(PickupIndex index)
        {
            dirty = true;
            foreach (VaultEntry e in entries)
            {
                if (!e.IsChoice && e.pickup == index)
                {
                    e.count++;
                    return e;
                }
            }
            VaultEntry entry = new VaultEntry();
            entry.id = nextId++;
            entry.pickup = index;
            entry.count = 1;
            entries.Add(entry);
            return entry;
        }

        // Выбор сундука. Дубликаты с тем же ключом источника и набором опций объединяются.
        public void AddChoice(PickupIndex source, PickupIndex[] options)
        {
            dirty = true;
            // Choices are compared by PickupKey of the source rather than by exact pickup, so
            // different sources with the same key can merge.
            int key = ItemVaultPlugin.PickupKey(source);
            foreach (VaultEntry e in entries)
            {
                if (e.IsChoice && ItemVaultPlugin.PickupKey(e.pickup) == key
                    && SameOptions(e.options, options))
                {
                    e.count++;
                    return;
                }
            }
            VaultEntry entry = new VaultEntry();
            entry.id = nextId++;
            entry.pickup = source;
            entry.count = 1;
            entry.options = options;
            entries.Add(entry);
        }

        /// <summary>
        /// Compares without regard to order: the lengths must match and every pickup in b must be
        /// in a. Only membership is checked, so {X, X, Y} matches {X, Y, Y}.
        /// </summary>
        private static bool SameOptions(PickupIndex[] a, PickupIndex[] b)
        {
            if (a.Length != b.Length)
            {
                return false;
            }
            HashSet<PickupIndex> set = new HashSet<PickupIndex>(a);
            foreach (PickupIndex index in b)
            {
                if (!set.Contains(index))
                {
                    return false;
                }
            }
            return true;
        }

        // Одна вещь обратно в бокс — для общего хранилища.
        public void AddUnit(VaultEntry like)
        {
            // Returns one unit of the same kind, so it merges with a matching stack exactly as a
            // fresh pickup would.
            if (like.IsChoice)
            {
                AddChoice(like.pickup, like.options);
            }
            else
            {
                Add(like.pickup);
            }
        }

        // Применить очередь сразу ко всем выборам в боксе.
        public int ApplyQueue()
        {
            int applied = 0;
            foreach (VaultEntry entry in entries.ToArray())
            {
                if (!entry.IsChoice)
                {
                    continue;
                }
                List<PickupIndex> options = new List<PickupIndex>(entry.options);
                while (entry.count > 0)
                {
                    PickupIndex chosen = NextFromQueue(options);
                    if (chosen == PickupIndex.none)
                    {
                        break;
                    }
                    RemoveOne(entry);
                    GiveDirect(chosen);
                    applied++;
                }
            }
            return applied;
        }

        public VaultEntry Find(int id)
        {
            return entries.Find(e => e.id == id);
        }

        public string TakeMany(VaultEntry entry, int amount)
        {
            PickupDef def = PickupCatalog.GetPickupDef(entry.pickup);
            // A single unit, or a pickup that is not an item, goes through Take once, which also
            // covers the equipment swap.
            if (def == null || def.itemIndex == ItemIndex.None || amount <= 1)
            {
                return Take(entry);
            }
            // Example: amount 10 with count 3 takes 3 and reports "x3". The loop stops at the
            // first message without the success prefix and returns that message.
            int take = Math.Min(amount, entry.count);
            for (int i = 0; i < take; i++)
            {
                string res = Take(entry);
                if (!res.StartsWith("Взято"))
                {
                    return res;
                }
            }
            return "Взято: " + ItemVaultPlugin.DisplayName(def) + " x" + take;
        }

        /// <summary>
        /// At zero the entry leaves the list, so Find no longer returns it, but the caller's
        /// reference still shows count 0.
        /// </summary>
        public void RemoveOne(VaultEntry entry)
        {
            entry.count--;
            if (entry.count <= 0)
            {
                entries.Remove(entry);
            }
            dirty = true;
        }

        public Inventory Inventory
        {
            get
            {
                // Null when there is no owner or it has no master; Take and GiveTick then leave
                // everything as it is.
                if (owner == null || owner.master == null)
                {
                    return null;
                }
                return owner.master.inventory;
            }
        }

        public string Take(VaultEntry entry)
        {
            Inventory inv = Inventory;
            if (inv == null)
            {
                return "Персонаж не найден.";
            }
            // When the catalog has no def, or the pickup is neither an item nor equipment, an
            // empty string comes back and the entry is left unchanged.
            PickupDef def = PickupCatalog.GetPickupDef(entry.pickup);
            if (def == null)
            {
                return "";
            }
            if (def.itemIndex != ItemIndex.None)
            {
                // Не сразу: пачка в свой момент, иначе на всех клиентах
                // лавина одинаковых сообщений в один фрейм.
                EnqueueGive(entry.pickup);
                RemoveOne(entry);
                return "Взято: " + ItemVaultPlugin.DisplayName(def);
            }
            if (def.equipmentIndex != EquipmentIndex.None)
            {
                // The current equipment is read before it is replaced, so it can be returned to
                // the vault as a plain entry after the swap.
                EquipmentIndex prev = inv.currentEquipmentIndex;
                inv.SetEquipmentIndex(def.equipmentIndex);
                RemoveOne(entry);
                if (prev != EquipmentIndex.None)
                {
                    Add(PickupCatalog.FindPickupIndex(prev));
                }
                return "Снаряжение: " + ItemVaultPlugin.DisplayName(def);
            }
            return "";
        }

        /// <summary>
        /// Skips choices and equipment. Returns the first non-success message from Take, for
        /// example when the character is missing; in that case any units already queued stay
        /// queued.
        /// </summary>
        public string TakeAllItems()
        {
            int taken = 0;
            foreach (VaultEntry entry in entries.ToArray())
            {
                if (entry.IsChoice)
                {
                    continue;
                }
                PickupDef def = PickupCatalog.GetPickupDef(entry.pickup);
                if (def == null || def.itemIndex == ItemIndex.None)
                {
                    continue;
                }
                while (entry.count > 0)
                {
                    string res = Take(entry);
                    if (!res.StartsWith("Взято"))
                    {
                        return res;
                    }
                    taken++;
                }
            }
            return "Взято предметов: " + taken;
        }

        // Добавить в бокс и сразу забрать.
        public void GiveDirect(PickupIndex index)
        {
            Take(Add(index));
        }

        // Индексы слотов очереди, относящихся к данному ключу.
        public List<int> SlotsForKey(int key)
        {
            List<int> res = new List<int>();
            for (int i = 0; i < queue.Count; i++)
            {
                if (ItemVaultPlugin.SlotKey(queue[i]) == key)
                {
                    res.Add(i);
                }
            }
            return res;
        }

        // Следующая вещь по очереди среди слотов того же ключа. В режиме лупа
        // позиция и остаток хранятся по ключу, и следующий ход продолжает там же;
        // иначе слоты расходуются.
        public PickupIndex NextFromQueue(List<PickupIndex> options)
        {
            // The key of the first option selects which queue slots apply to this whole option
            // set.
            PickupDef first = PickupCatalog.GetPickupDef(options[0]);
            if (first == null)
            {
                return PickupIndex.none;
            }
            int key = ItemVaultPlugin.SortKey(first);
            List<int> slots = SlotsForKey(key);
            int len = slots.Count;
            if (len == 0)
            {
                return PickupIndex.none;
            }

            // Taken modulo len so a stored cursor stays in range after the slot list has shrunk.
            int pos = ItemVaultPlugin.GetOrZero(positions, key) % len;
            // Луп: каждый слот выдаётся count раз подряд, затем курсор
            // переходит к следующему.
            int start = loop ? pos : 0;
            // Loop example: slots for a key are A×2, B×1, starting at cursor 0 with progress 0.
            // Call one returns A and sets progress to 1. Call two reaches 2, which is not less
            // than A's count, so it returns A and moves the cursor to 1. Call three returns B, and
            // the cursor wraps back to 0.
            for (int n = 0; n < len; n++)
            {
                int i = (start + n) % len;
                QueueSlot slot = queue[slots[i]];
                // Slots whose pickup is not among the offered options are passed over, and the
                // next slot is tried.
                if (!options.Contains(slot.pickup))
                {
                    continue;
                }
                if (loop)
                {
                    // Stored progress applies only to the slot under the cursor; if the search
                    // moved past it, counting restarts for the slot that was found.
                    int p = i == pos ? ItemVaultPlugin.GetOrZero(progress, key) : 0;
                    p++;
                    if (p >= slot.count)
                    {
                        p = 0;
                        i = (i + 1) % len;
                    }
                    positions[key] = i;
                    progress[key] = p;
                }
                else
                {
                    // Normal mode always starts from the first fitting slot and uses up its count.
                    // The slot is removed at zero, and the function returns at once, so the
                    // shifted indices are never used.
                    slot.count--;
                    if (slot.count <= 0)
                    {
                        queue.RemoveAt(slots[i]);
                    }
                }
                dirty = true;
                return slot.pickup;
            }
            return PickupIndex.none;
        }
    }

    /// <summary>
    /// A snapshot of one player's vault, plus the shared list and counters, for a client. Serialize
    /// and Deserialize must walk the fields in the same order.
    /// </summary>
    internal class VaultSyncMessage : MessageBase
    {
        public string status = "";
        public int playerNumber;
        public int playerCount;
        public List<VaultEntry> entries = new List<VaultEntry>();
        public List<VaultEntry> shared = new List<VaultEntry>();
        public List<QueueSlot> queue = new List<QueueSlot>();
        public Dictionary<int, int> positions = new Dictionary<int, int>();
        public Dictionary<int, int> progress = new Dictionary<int, int>();
        public bool adminMode;
        public int pendingGive;
        public int pendingDrop;
        public bool queueKnown;

        private static void WriteEntries(NetworkWriter writer, List<VaultEntry> list)
        {
            // Per entry: id, pickup value, count, then the options length or -1 followed by the
            // options. The -1 tells a plain entry apart from a choice with an empty option set.
            writer.Write(list.Count);
            foreach (VaultEntry entry in list)
            {
                writer.Write(entry.id);
                writer.Write(entry.pickup.value);
                writer.Write(entry.count);
                writer.Write(entry.options != null ? entry.options.Length : -1);
                if (entry.options != null)
                {
                    foreach (PickupIndex opt in entry.options)
                    {
                        writer.Write(opt.value);
                    }
                }
            }
        }

        private static List<VaultEntry> ReadEntries(NetworkReader reader)
        {
            int count = reader.ReadInt32();
            List<VaultEntry> res = new List<VaultEntry>();
            for (int i = 0; i < count; i++)
            {
                VaultEntry entry = new VaultEntry();
                entry.id = reader.ReadInt32();
                entry.pickup = new PickupIndex(reader.ReadInt32());
                entry.count = reader.ReadInt32();
                int opts = reader.ReadInt32();
                // A negative length rebuilds a plain entry with null options; zero or more
                // rebuilds a choice.
                if (opts >= 0)
                {
                    List<PickupIndex> options = new List<PickupIndex>();
                    for (int j = 0; j < opts; j++)
                    {
                        options.Add(new PickupIndex(reader.ReadInt32()));
                    }
                    entry.options = options.ToArray();
                }
                res.Add(entry);
            }
            return res;
        }

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(status ?? "");
            writer.Write(playerNumber);
            writer.Write(playerCount);
            writer.Write(adminMode);
            writer.Write(pendingGive);
            writer.Write(pendingDrop);
            WriteEntries(writer, entries);
            WriteEntries(writer, shared);
            writer.Write(queueKnown);
            writer.Write(queue.Count);
            foreach (QueueSlot slot in queue)
            {
                writer.Write(slot.pickup.value);
                writer.Write(slot.count);
            }
            // Progress has no section of its own on the wire: it is written beside each position
            // key, so progress stored under a key with no position is not sent.
            writer.Write(positions.Count);
            foreach (KeyValuePair<int, int> pos in positions)
            {
                writer.Write(pos.Key);
                writer.Write(pos.Value);
                writer.Write(ItemVaultPlugin.GetOrZero(progress, pos.Key));
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            status = reader.ReadString();
            playerNumber = reader.ReadInt32();
            playerCount = reader.ReadInt32();
            adminMode = reader.ReadBoolean();
            pendingGive = reader.ReadInt32();
            pendingDrop = reader.ReadInt32();
            entries = ReadEntries(reader);
            shared = ReadEntries(reader);
            queueKnown = reader.ReadBoolean();
            int count = reader.ReadInt32();
            queue = new List<QueueSlot>();
            for (int i = 0; i < count; i++)
            {
                QueueSlot slot = new QueueSlot();
                slot.pickup = new PickupIndex(reader.ReadInt32());
                slot.count = reader.ReadInt32();
                queue.Add(slot);
            }
            // Reads key, position and progress in the same triples that Serialize writes, adding
            // them into the existing dictionaries.
            count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                int key = reader.ReadInt32();
                positions[key] = reader.ReadInt32();
                progress[key] = reader.ReadInt32();
            }
        }
    }

    /// <summary>
    /// A request from a client. action holds one of the constants below, entryId matches
    /// VaultEntry.id, pickup is a raw PickupIndex value, and amount defaults to 1, which TakeMany
    /// treats as a single take.
    /// </summary>
    internal class VaultActionMessage : MessageBase
    {
        public const byte Take = 1;
        public const byte TakeAll = 2;
        public const byte Choose = 3;
        public const byte CollectMap = 4;
        public const byte Spawn = 5;
        public const byte ToShared = 6;
        public const byte FromShared = 7;
        public const byte ApplyQueue = 8;
        public const byte Drop = 9;
        public const byte Delete = 10;

        public byte action;
        public int entryId;
        public int pickup;
        public int amount = 1;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(action);
            writer.Write(entryId);
            writer.Write(pickup);
            writer.Write(amount);
        }

        public override void Deserialize(NetworkReader reader)
        {
            action = reader.ReadByte();
            entryId = reader.ReadInt32();
            pickup = reader.ReadInt32();
            amount = reader.ReadInt32();
        }
    }

    /// <summary>
    /// Carries the user's queue and loop flag. On the wire: loop, slot count, then pickup value and
    /// count for each slot.
    /// </summary>
    internal class QueueSyncMessage : MessageBase
    {
        public List<QueueSlot> queue = new List<QueueSlot>();
        public bool loop;

        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(loop);
            writer.Write(queue.Count);
            foreach (QueueSlot slot in queue)
            {
                writer.Write(slot.pickup.value);
                writer.Write(slot.count);
            }
        }

        public override void Deserialize(NetworkReader reader)
        {
            loop = reader.ReadBoolean();
            int count = reader.ReadInt32();
            // A new list is built on each read, so slots from an earlier message never carry over.
            queue = new List<QueueSlot>();
            for (int i = 0; i < count; i++)
            {
                QueueSlot slot = new QueueSlot();
                slot.pickup = new PickupIndex(reader.ReadInt32());
                slot.count = reader.ReadInt32();
                queue.Add(slot);
            }
        }
    }
}

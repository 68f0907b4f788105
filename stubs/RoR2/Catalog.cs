// Stand-in for the game's content catalogs (RoR2): a small fixed set of items in each tier the plugin
// names, equipment, a coin pickup, tier defs, bodies and language strings.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace RoR2
{
    public struct PickupIndex : IEquatable<PickupIndex>
    {
        public static readonly PickupIndex none = new PickupIndex(-1);
        public readonly int value;

        public PickupIndex(int value)
        {
            this.value = value;
        }

        public bool Equals(PickupIndex other) { return value == other.value; }
        public override bool Equals(object obj) { return obj is PickupIndex && Equals((PickupIndex)obj); }
        public override int GetHashCode() { return value; }
        public static bool operator ==(PickupIndex a, PickupIndex b) { return a.value == b.value; }
        public static bool operator !=(PickupIndex a, PickupIndex b) { return a.value != b.value; }
    }

    public enum ItemIndex { None = -1 }

    public enum EquipmentIndex { None = -1 }

    public enum BodyIndex { None = -1 }

    public enum ItemTier { Tier1, Tier2, Tier3, Lunar, Boss, NoTier, VoidTier1, VoidTier2, VoidTier3, VoidBoss, FoodTier, AssignedAtRuntime, PodOnly, Corrupted }

    public struct UniquePickup
    {
        public PickupIndex pickupIndex;
        public bool isTempItem;
        public bool isRental;

        public UniquePickup(PickupIndex pickupIndex)
        {
            this.pickupIndex = pickupIndex;
            isTempItem = false;
            isRental = false;
        }

        public bool isValid
        {
            get { return PickupCatalog.GetPickupDef(pickupIndex) != null; }
        }
    }

    public class PickupDef
    {
        public PickupIndex pickupIndex;
        public string internalName;
        public string nameToken;
        public string pickupToken;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public ItemTier itemTier = ItemTier.NoTier;
        public bool isLunar;
        public uint coinValue;
        public Color baseColor = Color.white;
        public Color darkColor = Color.white;
        public Sprite iconSprite;
        public AssetReferenceT<Sprite> iconSpriteReference;
    }

    public class ItemDef : ScriptableObject
    {
        public ItemTier tier;
        public bool hidden;
        public string descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;

        public bool inDroppableTier
        {
            get
            {
                ItemTierDef def = ItemTierCatalog.GetItemTierDef(tier);
                return def != null && def.isDroppable;
            }
        }
    }

    public class EquipmentDef : ScriptableObject
    {
        public bool canDrop = true;
        public string descriptionToken;
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
    }

    public class ItemTierDef : ScriptableObject
    {
        public bool isDroppable;
    }

    public static class ItemCatalog
    {
        internal static readonly List<ItemDef> items = new List<ItemDef>();

        public static ItemDef GetItemDef(ItemIndex index)
        {
            Content.Load();
            return index >= 0 && (int)index < items.Count ? items[(int)index] : null;
        }
    }

    public static class EquipmentCatalog
    {
        internal static readonly List<EquipmentDef> equipment = new List<EquipmentDef>();

        public static EquipmentDef GetEquipmentDef(EquipmentIndex index)
        {
            Content.Load();
            return index >= 0 && (int)index < equipment.Count ? equipment[(int)index] : null;
        }
    }

    public static class ItemTierCatalog
    {
        internal static readonly Dictionary<ItemTier, ItemTierDef> tiers = new Dictionary<ItemTier, ItemTierDef>();

        public static ItemTierDef GetItemTierDef(ItemTier tier)
        {
            Content.Load();
            ItemTierDef def;
            return tiers.TryGetValue(tier, out def) ? def : null;
        }
    }

    public static class PickupCatalog
    {
        internal static readonly List<PickupDef> pickups = new List<PickupDef>();

        public static IEnumerable<PickupDef> allPickups
        {
            get
            {
                Content.Load();
                return pickups;
            }
        }

        public static PickupDef GetPickupDef(PickupIndex index)
        {
            Content.Load();
            return index.value >= 0 && index.value < pickups.Count ? pickups[index.value] : null;
        }

        public static PickupIndex FindPickupIndex(string internalName)
        {
            PickupDef def = allPickups.FirstOrDefault(p => p.internalName == internalName);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }

        public static PickupIndex FindPickupIndex(EquipmentIndex index)
        {
            PickupDef def = allPickups.FirstOrDefault(p => p.equipmentIndex == index && index != EquipmentIndex.None);
            return def != null ? def.pickupIndex : PickupIndex.none;
        }
    }

    public static class BodyCatalog
    {
        /// <summary>
        /// Only these three bodies exist in this stub, whereas the game's body catalog holds every
        /// body prefab.
        /// </summary>
        internal static readonly string[] names = { "CommandoBody", "HuntressBody", "EngiBody" };

        public static string GetBodyName(BodyIndex index)
        {
            return index >= 0 && (int)index < names.Length ? names[(int)index] : null;
        }

        /// <summary>Stand-in only: the body index of a body name, or None.</summary>
        public static BodyIndex FindBodyIndex(string name)
        {
            return (BodyIndex)Array.IndexOf(names, name);
        }
    }

    public static class Language
    {
        internal static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        public static string GetString(string token)
        {
            Content.Load();
            string text;
            return token != null && strings.TryGetValue(token, out text) ? text : token;
        }
    }

    /// <summary>The content the game registers at load.</summary>
    internal static class Content
    {
        private static bool loaded;
        public const ItemTier StarTier = (ItemTier)20;

        /// <summary>
        /// Every catalog lookup calls this, and so does Session.Boot. The first call fills the
        /// catalogs, so they answer even before Boot, whereas the game fills its catalogs once
        /// during its own loading.
        /// </summary>
        internal static void Load()
        {
            if (loaded)
            {
                return;
            }
            loaded = true;
            Tier(ItemTier.Tier1, "Tier1Def", true);
            Tier(ItemTier.Tier2, "Tier2Def", true);
            Tier(ItemTier.Tier3, "Tier3Def", true);
            Tier(ItemTier.Boss, "BossTierDef", true);
            Tier(ItemTier.Lunar, "LunarTierDef", true);
            Tier(ItemTier.VoidTier1, "VoidTier1Def", true);
            Tier(ItemTier.VoidTier2, "VoidTier2Def", true);
            Tier(ItemTier.VoidTier3, "VoidTier3Def", true);
            Tier(ItemTier.VoidBoss, "VoidBossDef", true);
            Tier(ItemTier.FoodTier, "FoodTierDef", false);
            Tier(StarTier, "StarTierDef", true);
            Item("Syringe", "Soldier Syringe", ItemTier.Tier1, 's', false);
            Item("Hoof", "Goat Hoof", ItemTier.Tier1, 'r', false);
            Item("Feather", "Hopoo Feather", ItemTier.Tier2, 'n', false);
            Item("Ukulele", "Ukulele", ItemTier.Tier2, 's', false);
            Item("Behemoth", "Brilliant Behemoth", ItemTier.Tier3, 'r', false);
            Item("Knurl", "Titanic Knurl", ItemTier.Boss, 's', false);
            Item("Glass", "Shaped Glass", ItemTier.Lunar, 's', false);
            Item("VoidBear", "Safer Spaces", ItemTier.VoidTier1, 'n', false);
            Item("VoidClover", "Benthic Bloom", ItemTier.VoidTier2, 'n', false);
            Item("VoidMissile", "Plasma Shrimp", ItemTier.VoidTier3, 'n', false);
            Item("VoidBoss", "Newly Hatched Zoea", ItemTier.VoidBoss, 'n', false);
            Item("Stew", "Hearty Stew", ItemTier.FoodTier, 'n', false);
            Item("StatBoost", "Hidden Stats", ItemTier.NoTier, 'n', true);
            Item("StarShard", "Star Shard", StarTier, 'x', false);
            Equipment("Missile", "Disposable Missile Launcher", false, 's');
            Equipment("Fruit", "Foreign Fruit", false, 'r');
            Equipment("Meteor", "Glowing Meteorite", true, 'n');
            Pickup("LunarCoin", "Lunar Coin").coinValue = 1;
            Language.strings["PAUSE_TITLE"] = "Paused";
            Language.strings["PAUSE_RESUME"] = "Resume";
            Language.strings["PAUSE_QUIT_TO_MENU"] = "Quit to Menu";
        }

        private static void Tier(ItemTier tier, string name, bool droppable)
        {
            ItemTierDef def = new ItemTierDef();
            def.name = name;
            def.isDroppable = droppable;
            ItemTierCatalog.tiers[tier] = def;
        }

        private static PickupDef Pickup(string name, string display)
        {
            PickupDef def = new PickupDef();
            def.pickupIndex = new PickupIndex(PickupCatalog.pickups.Count);
            def.internalName = name;
            def.nameToken = name.ToUpperInvariant() + "_NAME";
            def.pickupToken = name.ToUpperInvariant() + "_PICKUP";
            Language.strings[def.nameToken] = display;
            Language.strings[def.pickupToken] = display + ": a pickup.";
            PickupCatalog.pickups.Add(def);
            return def;
        }

        // Icon kinds: 's' a direct sprite, 'r' only an Addressables reference, 'x' a reference to a
        // missing asset, 'n' none.
        private static void Item(string name, string display, ItemTier tier, char icon, bool hidden)
        {
            PickupDef def = Pickup(name, display);
            ItemDef item = new ItemDef();
            item.name = name;
            item.tier = tier;
            item.hidden = hidden;
            item.descriptionToken = name.ToUpperInvariant() + "_DESC";
            Language.strings[item.descriptionToken] = display + " does its work.";
            ItemCatalog.items.Add(item);
            def.itemIndex = (ItemIndex)(ItemCatalog.items.Count - 1);
            def.itemTier = tier;
            def.isLunar = tier == ItemTier.Lunar;
            def.baseColor = TierColor(tier);
            def.darkColor = def.baseColor;
            item.pickupIconSprite = IconSprite(name, icon);
            item.pickupIconSpriteReference = IconReference(name, icon);
        }

        private static void Equipment(string name, string display, bool lunar, char icon)
        {
            PickupDef def = Pickup(name, display);
            EquipmentDef equipment = new EquipmentDef();
            equipment.name = name;
            equipment.descriptionToken = name.ToUpperInvariant() + "_DESC";
            Language.strings[equipment.descriptionToken] = display + " is used.";
            EquipmentCatalog.equipment.Add(equipment);
            def.equipmentIndex = (EquipmentIndex)(EquipmentCatalog.equipment.Count - 1);
            def.isLunar = lunar;
            def.baseColor = lunar ? new Color(0.3f, 0.6f, 1f) : new Color(1f, 0.5f, 0f);
            def.darkColor = def.baseColor;
            equipment.pickupIconSprite = IconSprite(name, icon);
            equipment.pickupIconSpriteReference = IconReference(name, icon);
        }

        private static Sprite IconSprite(string name, char icon)
        {
            if (icon != 's')
            {
                return null;
            }
            Sprite sprite = new Sprite();
            sprite.name = name + "Icon";
            return sprite;
        }

        private static AssetReferenceT<Sprite> IconReference(string name, char icon)
        {
            if (icon == 'r')
            {
                Sprite sprite = new Sprite();
                sprite.name = name + "Icon";
                Addressables.assets["icons/" + name] = sprite;
            }
            return icon == 'r' || icon == 'x' ? new AssetReferenceT<Sprite>("icons/" + name) : null;
        }

        private static Color TierColor(ItemTier tier)
        {
            switch (tier)
            {
                case ItemTier.Tier1: return Color.white;
                case ItemTier.Tier2: return new Color(0.3f, 0.9f, 0.3f);
                case ItemTier.Tier3: return new Color(0.9f, 0.2f, 0.2f);
                case ItemTier.Boss: return new Color(0.9f, 0.9f, 0.2f);
                case ItemTier.Lunar: return new Color(0.3f, 0.6f, 1f);
                default: return new Color(0.7f, 0.3f, 0.9f);
            }
        }
    }
}
